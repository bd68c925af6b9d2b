/*
 * Per-user switches for persisting and syncing, mapped to the SecurityPolicies table.
 */
namespace Dravarel.Todo.Core.Entities;

public class SecurityPolicyEntity
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public bool AllowPersist { get; set; }
    public bool AllowSync { get; set; }
}
