/*
 * Shapes of task data at the service boundary. TaskDto is the read model, copied field by field
 * from the entity, while the create and update shapes carry only what a caller may set.
 */
using Dravarel.Todo.Core.Entities;

namespace Dravarel.Todo.Application.Models;

public class TaskDto
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public TaskPriority Priority { get; set; }
    public bool IsCompleted { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public int? ParentTaskId { get; set; }
}

/// <summary>
/// There is no IsCompleted and there are no dates here, because CreateTaskAsync stamps both dates
/// itself and does not set completion.
/// </summary>
public class CreateTaskDto
{
    public string Title { get; set; } = string.Empty;
    public TaskPriority Priority { get; set; }
    public int? ParentTaskId { get; set; }
}

/// <summary>
/// Carries the Id of the task to update, since UpdateTaskAsync takes only the DTO.
/// </summary>
public class UpdateTaskDto
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public TaskPriority Priority { get; set; }
    public bool IsCompleted { get; set; }
    public int? ParentTaskId { get; set; }
}
