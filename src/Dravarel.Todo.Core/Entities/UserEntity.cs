/*
 * Account row in Users, made of a login name, a password hash and a role name from which
 * permissions are derived.
 */
namespace Dravarel.Todo.Core.Entities;

public class UserEntity
{
    public Guid Id { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
}
