/*
 * Wire shapes for task sync: a SyncRequest lists tasks to create or update and ids to delete, and
 * the response returns the caller's full task list with the server time.
 */
using Dravarel.Todo.Core.Entities;

namespace Dravarel.Todo.Application.CloudSync.Models;

public class CloudTaskItem
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public TaskPriority Priority { get; set; }
    public bool IsCompleted { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public int? ParentTaskId { get; set; }
}

public class SyncRequest
{
    public List<CloudTaskUpsert> Upserts { get; set; } = [];
    public List<int> Deletes { get; set; } = [];
}

public class CloudTaskUpsert
{
    /// <summary>
    /// A null Id, or one that matches no task the caller owns, makes CloudTaskSyncService insert a
    /// new task with a fresh id.
    /// </summary>
    public int? Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public TaskPriority Priority { get; set; } = TaskPriority.Medium;
    public bool IsCompleted { get; set; }
    public int? ParentTaskId { get; set; }
}

public class SyncResponse
{
    public DateTime ServerTimeUtc { get; set; }
    public List<CloudTaskItem> Tasks { get; set; } = [];
}
