/*
 * Maps a user's role string to the permission names that the session handler turns into perm
 * claims.
 */
namespace Dravarel.Todo.Application.CloudSync.Auth;

public interface IRolePermissionMapper
{
    IReadOnlyList<string> GetPermissions(string role);
}

public class DefaultRolePermissionMapper : IRolePermissionMapper
{
    /// <summary>
    /// Roles match exactly and case-sensitively, so any unlisted role, for example "Admin", falls
    /// to the default set. The default grants task read and write, sync and policy read. "nosync"
    /// is the default without sync:write, "readonly" only reads, and only "admin" gets policy:write
    /// and users:manage.
    /// </summary>
    public IReadOnlyList<string> GetPermissions(string role) =>
        role switch
        {
            "admin" =>
            [
                CloudPermissions.TasksRead,
                CloudPermissions.TasksWrite,
                CloudPermissions.SyncWrite,
                CloudPermissions.PolicyRead,
                CloudPermissions.PolicyWrite,
                CloudPermissions.UsersManage
            ],
            "readonly" =>
            [
                CloudPermissions.TasksRead,
                CloudPermissions.PolicyRead
            ],
            "nosync" =>
            [
                CloudPermissions.TasksRead,
                CloudPermissions.TasksWrite,
                CloudPermissions.PolicyRead
            ],
            _ =>
            [
                CloudPermissions.TasksRead,
                CloudPermissions.TasksWrite,
                CloudPermissions.SyncWrite,
                CloudPermissions.PolicyRead
            ]
        };
}
