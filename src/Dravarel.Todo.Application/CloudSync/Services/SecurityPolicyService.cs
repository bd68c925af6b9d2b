/*
 * Reads and writes the per-user security policy row that the session handler also consults when
 * deciding whether to keep sync:write. Reads fall back to defaults when no row exists, and an
 * update creates the row on first write.
 */
using Dravarel.Todo.Application.CloudSync.Auth;
using Dravarel.Todo.Application.CloudSync.Models;
using Dravarel.Todo.Application.Data;
using Dravarel.Todo.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dravarel.Todo.Application.CloudSync.Services;

public class SecurityPolicyService
{
    private readonly TodoDbContext _dbContext;

    public SecurityPolicyService(TodoDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<SecurityPolicyDto> GetPolicyAsync(
        Guid userId,
        CancellationToken cancellationToken)
    {
        var policy = await _dbContext.SecurityPolicies
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.UserId == userId, cancellationToken);

        // No stored row means both flags default to true; RequireSecondFactorFor is a fixed list,
        // not read from storage.
        return new SecurityPolicyDto
        {
            AllowPersist = policy?.AllowPersist ?? true,
            AllowSync = policy?.AllowSync ?? true,
            RequireSecondFactorFor =
            [
                CloudPermissions.SyncWrite,
                CloudPermissions.PolicyWrite
            ]
        };
    }

    public async Task<SecurityPolicyDto> UpdatePolicyAsync(
        Guid userId,
        bool allowPersist,
        bool allowSync,
        CancellationToken cancellationToken)
    {
        var policy = await _dbContext.SecurityPolicies
            .FirstOrDefaultAsync(p => p.UserId == userId, cancellationToken);

        // The query is tracked, so the else branch can change the row in place for
        // SaveChangesAsync to persist.
        if (policy is null)
        {
            policy = new SecurityPolicyEntity
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                AllowPersist = allowPersist,
                AllowSync = allowSync
            };
            _dbContext.SecurityPolicies.Add(policy);
        }
        else
        {
            policy.AllowPersist = allowPersist;
            policy.AllowSync = allowSync;
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
        // Rereads through GetPolicyAsync so the reply shows the stored values plus the fixed
        // second-factor list.
        return await GetPolicyAsync(userId, cancellationToken);
    }
}
