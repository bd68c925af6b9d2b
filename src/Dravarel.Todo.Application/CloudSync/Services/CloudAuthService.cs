/*
 * Handles cloud account bootstrap, login and step-up against the database, checking credentials
 * with the injected password hasher. Login writes a session row whose id becomes the access token,
 * and step-up later stamps a short second-factor expiry onto that same row. Users with role local
 * can never log in, and bootstrap works only while every stored user is local.
 */
using Dravarel.Todo.Application.Data;
using Dravarel.Todo.Core.Entities;
using Dravarel.Todo.Application.CloudSync.Auth;
using Dravarel.Todo.Application.CloudSync.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Dravarel.Todo.Application.CloudSync.Services;

public class CloudAuthService
{
    private readonly TodoDbContext _dbContext;
    private readonly IPasswordHasher<UserEntity> _passwordHasher;
    private readonly IRolePermissionMapper _rolePermissionMapper;

    public CloudAuthService(
        TodoDbContext dbContext,
        IPasswordHasher<UserEntity> passwordHasher,
        IRolePermissionMapper rolePermissionMapper)
    {
        _dbContext = dbContext;
        _passwordHasher = passwordHasher;
        _rolePermissionMapper = rolePermissionMapper;
    }

    public async Task<bool> BootstrapAdminAsync(string userName, string password, CancellationToken cancellationToken)
    {
        // The name is trimmed before both lookup and storage, so " admin " and "admin" refer to
        // the same account; the password is used exactly as given.
        var normalizedUserName = (userName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedUserName) || string.IsNullOrWhiteSpace(password))
        {
            return false;
        }

        // An empty table also passes, since AnyAsync is then false; once any non-local user
        // exists, bootstrap is refused for as long as that user remains.
        if (await _dbContext.Users.AsNoTracking().AnyAsync(u => u.Role != "local", cancellationToken))
        {
            return false;
        }

        if (await _dbContext.Users.AsNoTracking().AnyAsync(u => u.UserName == normalizedUserName, cancellationToken))
        {
            return false;
        }

        var user = new UserEntity
        {
            Id = Guid.NewGuid(),
            UserName = normalizedUserName,
            Role = "admin",
        };
        user.PasswordHash = _passwordHasher.HashPassword(user, password);

        _dbContext.Users.Add(user);
        // The admin gets a policy row with AllowPersist set and AllowSync left unassigned; both
        // rows are written by the one SaveChangesAsync call below.
        _dbContext.SecurityPolicies.Add(new SecurityPolicyEntity
        {
            Id = Guid.NewGuid(),
            UserId = user.Id,
            AllowPersist = true,
        });

        await _dbContext.SaveChangesAsync(cancellationToken);
        return true;
    }

    public async Task<LoginResponse?> LoginAsync(string userName, string password, TimeSpan sessionTtl, CancellationToken cancellationToken)
    {
        var normalizedUserName = (userName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedUserName) || string.IsNullOrWhiteSpace(password))
        {
            return null;
        }

        var user = await _dbContext.Users
            .FirstOrDefaultAsync(u => u.UserName == normalizedUserName, cancellationToken);
        if (user == null || user.Role == "local")
        {
            return null;
        }

        var verification = _passwordHasher.VerifyHashedPassword(user, user.PasswordHash, password);
        // Only Failed is rejected, so SuccessRehashNeeded also logs in, and the stored hash is
        // left unchanged.
        if (verification == PasswordVerificationResult.Failed)
        {
            return null;
        }

        var now = DateTime.UtcNow;
        var expiresAt = now.Add(sessionTtl);
        var session = new UserSessionEntity
        {
            Id = Guid.NewGuid(),
            UserId = user.Id,
            CreatedAtUtc = now,
            ExpiresAtUtc = expiresAt,
        };

        _dbContext.UserSessions.Add(session);

        // A user without a policy row gets one on login; it is saved together with the session in
        // the single SaveChangesAsync below.
        var policyExists = await _dbContext.SecurityPolicies.AsNoTracking().AnyAsync(p => p.UserId == user.Id, cancellationToken);
        if (!policyExists)
        {
            _dbContext.SecurityPolicies.Add(new SecurityPolicyEntity
            {
                Id = Guid.NewGuid(),
                UserId = user.Id,
                AllowPersist = true,
            });
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The access token is the session id as text; with the login endpoint's seven-day ttl,
        // ExpiresAtUtc is the login moment plus seven days.
        return new LoginResponse
        {
            AccessToken = session.Id.ToString(),
            ExpiresAtUtc = expiresAt,
            UserId = user.Id,
            Role = user.Role,
            Permissions = _rolePermissionMapper.GetPermissions(user.Role).ToList(),
        };
    }

    public async Task<DateTime?> StepUpAsync(Guid sessionId, string password, TimeSpan stepUpTtl, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(password))
        {
            return null;
        }

        var now = DateTime.UtcNow;
        var session = await _dbContext.UserSessions.FirstOrDefaultAsync(s => s.Id == sessionId, cancellationToken);
        // A session whose expiry equals the current time already counts as expired; the same now
        // is reused below for the step-up expiry.
        if (session == null || session.ExpiresAtUtc <= now)
        {
            return null;
        }

        var user = await _dbContext.Users.FirstOrDefaultAsync(u => u.Id == session.UserId, cancellationToken);
        if (user == null)
        {
            return null;
        }

        var verification = _passwordHasher.VerifyHashedPassword(user, user.PasswordHash, password);
        if (verification == PasswordVerificationResult.Failed)
        {
            return null;
        }

        // The session was loaded with tracking, so assigning the field is enough for
        // SaveChangesAsync to update the row; with a five-minute ttl the step-up ends five minutes
        // after this call, whatever the session's own expiry.
        var stepUpExpiresAt = now.Add(stepUpTtl);
        session.StepUpExpiresAtUtc = stepUpExpiresAt;

        await _dbContext.SaveChangesAsync(cancellationToken);
        return stepUpExpiresAt;
    }
}
