/*
 * Reads and applies task changes for one user, filtering every query by that user's id. SyncAsync
 * stages deletes, then upserts, on the shared context, commits them in one SaveChangesAsync and
 * answers with the refreshed list from GetTasksAsync. Entities map to CloudTaskItem with CreatedAt
 * and UpdatedAt copied into the Utc fields.
 */
using Dravarel.Todo.Application.CloudSync.Models;
using Dravarel.Todo.Application.Data;
using Dravarel.Todo.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dravarel.Todo.Application.CloudSync.Services;

public class CloudTaskSyncService
{
    private readonly TodoDbContext _dbContext;

    public CloudTaskSyncService(TodoDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<List<CloudTaskItem>> GetTasksAsync(
        Guid userId,
        CancellationToken cancellationToken)
    {
        // Newest first by creation time; the list is materialised before mapping, so MapToItem
        // runs in memory.
        var tasks = await _dbContext.Tasks
            .AsNoTracking()
            .Where(t => t.UserId == userId)
            .OrderByDescending(t => t.CreatedAt)
            .ToListAsync(cancellationToken);

        return tasks.Select(MapToItem).ToList();
    }

    public async Task<SyncResponse> SyncAsync(
        Guid userId,
        SyncRequest request,
        CancellationToken cancellationToken)
    {
        // A null body is treated as an empty request, so the call just returns the current tasks.
        request ??= new SyncRequest();

        if (request.Deletes.Count > 0)
        {
            // Duplicate ids collapse; ids that are unknown or belong to another user match nothing
            // and are skipped without error.
            var deleteIds = request.Deletes.Distinct().ToList();
            var tasksToDelete = await _dbContext.Tasks
                .Where(t => t.UserId == userId && deleteIds.Contains(t.Id))
                .ToListAsync(cancellationToken);

            if (tasksToDelete.Count > 0)
            {
                _dbContext.Tasks.RemoveRange(tasksToDelete);
            }
        }

        if (request.Upserts.Count > 0)
        {
            foreach (var upsert in request.Upserts)
            {
                // Blank or whitespace titles are skipped without an error, so such an upsert has
                // no effect.
                if (string.IsNullOrWhiteSpace(upsert.Title))
                {
                    continue;
                }

                // A parent that is not one of the caller's tasks is dropped, so no task is linked
                // under another user's task.
                var parentTaskId = upsert.ParentTaskId.HasValue &&
                    await _dbContext.Tasks.AnyAsync(
                        t => t.UserId == userId && t.Id == upsert.ParentTaskId.Value,
                        cancellationToken)
                    ? upsert.ParentTaskId
                    : null;

                // The parent check queries the database, so a parent must already be saved; a task
                // added earlier in the same batch is not yet visible there and its id would be
                // dropped.
                if (upsert.Id.HasValue)
                {
                    var existing = await _dbContext.Tasks.FirstOrDefaultAsync(
                        t => t.UserId == userId && t.Id == upsert.Id.Value,
                        cancellationToken);

                    // Only a task owned by the caller is updated in place; for example an upsert
                    // with Id 7 where task 7 belongs to someone else falls through and inserts a
                    // new task, ignoring 7.
                    if (existing is not null)
                    {
                        existing.Title = upsert.Title.Trim();
                        existing.Priority = upsert.Priority;
                        existing.IsCompleted = upsert.IsCompleted;
                        existing.ParentTaskId = parentTaskId;
                        existing.UpdatedAt = DateTime.UtcNow;
                        continue;
                    }
                }

                _dbContext.Tasks.Add(new TaskEntity
                {
                    UserId = userId,
                    Title = upsert.Title.Trim(),
                    Priority = upsert.Priority,
                    IsCompleted = upsert.IsCompleted,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow,
                    ParentTaskId = parentTaskId
                });
            }
        }

        // Nothing is written before this call, so a cancellation or failure earlier leaves the
        // database unchanged.
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new SyncResponse
        {
            ServerTimeUtc = DateTime.UtcNow,
            Tasks = await GetTasksAsync(userId, cancellationToken)
        };
    }

    private static CloudTaskItem MapToItem(TaskEntity task) =>
        new()
        {
            Id = task.Id,
            Title = task.Title,
            Priority = task.Priority,
            IsCompleted = task.IsCompleted,
            CreatedAtUtc = task.CreatedAt,
            UpdatedAtUtc = task.UpdatedAt,
            ParentTaskId = task.ParentTaskId
        };
}
