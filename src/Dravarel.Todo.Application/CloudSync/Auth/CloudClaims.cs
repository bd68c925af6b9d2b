/*
 * Custom claim type names the session handler writes and the extension methods read back.
 */
namespace Dravarel.Todo.Application.CloudSync.Auth;

public static class CloudClaims
{
    public const string Permission = "perm";
    public const string StepUp = "step_up";
}
