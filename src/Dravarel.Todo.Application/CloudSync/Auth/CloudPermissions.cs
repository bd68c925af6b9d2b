/*
 * Permission names granted per role and issued as perm claims; HasPermission compares them to
 * these values without regard to case.
 */
namespace Dravarel.Todo.Application.CloudSync.Auth;

public static class CloudPermissions
{
    public const string TasksRead = "tasks:read";
    public const string TasksWrite = "tasks:write";
    public const string SyncWrite = "sync:write";
    public const string PolicyRead = "policy:read";
    public const string PolicyWrite = "policy:write";
    public const string UsersManage = "users:manage";
}
