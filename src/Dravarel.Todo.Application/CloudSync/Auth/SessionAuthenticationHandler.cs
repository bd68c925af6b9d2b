/*
 * Authenticates requests whose Authorization header carries a session id as a bearer token. It
 * loads the session with its user, rejects unknown or expired sessions, then builds a principal
 * whose claims carry the session id, user id, name, role, one perm claim per permission and, while
 * active, a step-up flag. Permissions come from the role mapper, with sync:write removed when the
 * user's stored policy turns sync off.
 */
using Dravarel.Todo.Application.Data;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using System.Text.Encodings.Web;

namespace Dravarel.Todo.Application.CloudSync.Auth;

public static class SessionAuthenticationDefaults
{
    public const string Scheme = "CloudSession";
}

public class SessionAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly TodoDbContext _dbContext;
    private readonly IRolePermissionMapper _rolePermissionMapper;

    public SessionAuthenticationHandler(
        Microsoft.Extensions.Options.IOptionsMonitor<AuthenticationSchemeOptions> options,
        Microsoft.Extensions.Logging.ILoggerFactory logger,
        UrlEncoder encoder,
        TodoDbContext dbContext,
        IRolePermissionMapper rolePermissionMapper)
        : base(options, logger, encoder)
    {
        _dbContext = dbContext;
        _rolePermissionMapper = rolePermissionMapper;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var authHeader = Request.Headers.Authorization.ToString();
        // A missing or non-Bearer header gives NoResult rather than Fail, leaving the request
        // anonymous so other schemes or the challenge can handle it.
        if (string.IsNullOrWhiteSpace(authHeader))
        {
            return AuthenticateResult.NoResult();
        }

        if (!authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return AuthenticateResult.NoResult();
        }

        var rawToken = authHeader["Bearer ".Length..].Trim();
        // The token is the session row's Guid itself; anything after "Bearer " that does not parse
        // is a failure, not an anonymous request.
        if (!Guid.TryParse(rawToken, out var sessionId))
        {
            return AuthenticateResult.Fail("Invalid bearer token format.");
        }

        var now = DateTime.UtcNow;
        var session = await _dbContext.UserSessions
            .AsNoTracking()
            .Include(s => s.User)
            .FirstOrDefaultAsync(s => s.Id == sessionId, Context.RequestAborted);

        if (session?.User is null)
        {
            return AuthenticateResult.Fail("Session not found.");
        }

        // Uses <=, so a session whose expiry equals the current instant already counts as expired.
        if (session.ExpiresAtUtc <= now)
        {
            return AuthenticateResult.Fail("Session expired.");
        }

        var user = session.User;

        var permissions = _rolePermissionMapper.GetPermissions(user.Role).ToList();
        var allowSync = await _dbContext.SecurityPolicies
            .AsNoTracking()
            .Where(p => p.UserId == user.Id)
            .Select(p => (bool?)p.AllowSync)
            .FirstOrDefaultAsync(Context.RequestAborted);

        // No policy row yields null, which keeps sync:write; only a stored false removes it.
        if (allowSync.HasValue && !allowSync.Value)
        {
            permissions.RemoveAll(p => string.Equals(p, CloudPermissions.SyncWrite, StringComparison.OrdinalIgnoreCase));
        }

        var claims = new List<Claim>
        {
            new(ClaimTypes.Sid, session.Id.ToString()),
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new(ClaimTypes.Name, user.UserName),
            new(ClaimTypes.Role, user.Role)
        };

        foreach (var permission in permissions)
        {
            claims.Add(new Claim(CloudClaims.Permission, permission));
        }

        // Step-up is granted only while its own expiry is strictly in the future; HasStepUp looks
        // for this "true" value.
        if (session.StepUpExpiresAtUtc.HasValue && session.StepUpExpiresAtUtc.Value > now)
        {
            claims.Add(new Claim(CloudClaims.StepUp, "true"));
        }

        var identity = new ClaimsIdentity(claims, Scheme.Name);
        var principal = new ClaimsPrincipal(identity);
        var ticket = new AuthenticationTicket(principal, Scheme.Name);

        return AuthenticateResult.Success(ticket);
    }
}
