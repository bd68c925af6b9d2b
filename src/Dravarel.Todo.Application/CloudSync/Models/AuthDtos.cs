/*
 * Request and response bodies for login, admin bootstrap and step-up; string fields default to
 * empty rather than null and Permissions to an empty list, so an omitted field reads as empty.
 */
namespace Dravarel.Todo.Application.CloudSync.Models;

public class LoginRequest
{
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class LoginResponse
{
    public string AccessToken { get; set; } = string.Empty;
    public DateTime ExpiresAtUtc { get; set; }
    public Guid UserId { get; set; }
    public string Role { get; set; } = string.Empty;
    public List<string> Permissions { get; set; } = [];
}

public class BootstrapAdminRequest
{
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class StepUpRequest
{
    public string Password { get; set; } = string.Empty;
}

public class StepUpResponse
{
    public DateTime StepUpExpiresAtUtc { get; set; }
}
