/*
 * Policy read and update bodies; the update carries only the two flags, while
 * RequireSecondFactorFor is filled in by SecurityPolicyService.
 */
namespace Dravarel.Todo.Application.CloudSync.Models;

public class SecurityPolicyDto
{
    public bool AllowPersist { get; set; }
    public bool AllowSync { get; set; }
    public List<string> RequireSecondFactorFor { get; set; } = [];
}

public class UpdateSecurityPolicyRequest
{
    public bool AllowPersist { get; set; }
    public bool AllowSync { get; set; }
}
