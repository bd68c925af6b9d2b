namespace Dravarel.Todo.Core.Entities;

/// <summary>
/// A to-do item. Local tasks have no UserId; cloud-synced ones carry their owner's.
/// </summary>
public class TaskEntity
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public TaskPriority Priority { get; set; }
    public bool IsCompleted { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public int? ParentTaskId { get; set; }
    public Guid? UserId { get; set; }
}
