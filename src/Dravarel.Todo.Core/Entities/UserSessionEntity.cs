namespace Dravarel.Todo.Core.Entities;

/// <summary>
/// A login session; its Id is the bearer token.
/// </summary>
public class UserSessionEntity
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public UserEntity? User { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime? StepUpExpiresAtUtc { get; set; }
}
