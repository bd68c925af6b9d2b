/*
 * Implements task create, read, update and delete straight against the Tasks table through one
 * injected context. Reads go through QueryAsync or a no-tracking lookup and return detached DTOs.
 * Writes load a tracked entity with FindAsync, change it, call SaveChangesAsync and then map the
 * entity. Blank titles surface as ArgumentException and unknown ids as KeyNotFoundException.
 */
using Dravarel.Todo.Application.Data;
using Dravarel.Todo.Application.Interfaces;
using Dravarel.Todo.Application.Models;
using Dravarel.Todo.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dravarel.Todo.Application.Services;

/// <summary>
/// 本地任务服务：不区分用户，直接操作任务表。
/// </summary>
public class TaskService : ITaskService
{
    private readonly TodoDbContext _dbContext;

    public TaskService(TodoDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public Task<List<TaskDto>> GetAllTasksAsync() => QueryAsync(_dbContext.Tasks);

    public async Task<TaskDto?> GetTaskByIdAsync(int id)
    {
        // AsNoTracking is used because the entity is only mapped, so the context keeps no copy of
        // it.
        var task = await _dbContext.Tasks.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id);
        return task is null ? null : MapToDto(task);
    }

    public Task<List<TaskDto>> GetActiveTasksAsync() => QueryAsync(_dbContext.Tasks.Where(t => !t.IsCompleted));

    public Task<List<TaskDto>> GetCompletedTasksAsync() => QueryAsync(_dbContext.Tasks.Where(t => t.IsCompleted));

    public Task<List<TaskDto>> GetSubTasksAsync(int parentTaskId) =>
        QueryAsync(_dbContext.Tasks.Where(t => t.ParentTaskId == parentTaskId));

    public async Task<TaskDto> CreateTaskAsync(CreateTaskDto dto)
    {
        // One timestamp serves both fields, so a new task starts with CreatedAt equal to
        // UpdatedAt.
        var now = DateTime.UtcNow;
        // RequireTitle runs first in the initializer, so a null dto throws ArgumentException
        // before dto! is read. UserId is never set here, so the row keeps a null owner.
        var task = new TaskEntity
        {
            Title = RequireTitle(dto?.Title),
            Priority = dto!.Priority,
            ParentTaskId = dto.ParentTaskId,
            CreatedAt = now,
            UpdatedAt = now
        };

        _dbContext.Tasks.Add(task);
        await _dbContext.SaveChangesAsync();
        // The task is mapped after SaveChangesAsync so the DTO carries the Id that SQLite has just
        // assigned.
        return MapToDto(task);
    }

    public async Task<TaskDto> UpdateTaskAsync(UpdateTaskDto dto)
    {
        // The title is checked before the lookup, so a blank title gives ArgumentException even
        // for an id that does not exist.
        var title = RequireTitle(dto?.Title);
        // The entity is tracked, so these assignments are what SaveChangesAsync writes. CreatedAt
        // is left untouched.
        var task = await FindAsync(dto!.Id);
        task.Title = title;
        task.Priority = dto.Priority;
        task.IsCompleted = dto.IsCompleted;
        task.ParentTaskId = dto.ParentTaskId;
        task.UpdatedAt = DateTime.UtcNow;

        await _dbContext.SaveChangesAsync();
        return MapToDto(task);
    }

    public async Task<TaskDto> ToggleCompleteAsync(int id)
    {
        var task = await FindAsync(id);
        // Flips whatever value is stored, so two calls bring the task back to its first state.
        task.IsCompleted = !task.IsCompleted;
        task.UpdatedAt = DateTime.UtcNow;

        await _dbContext.SaveChangesAsync();
        return MapToDto(task);
    }

    public async Task DeleteTaskAsync(int id)
    {
        // A missing id throws from FindAsync before Remove is reached, so the caller gets
        // KeyNotFoundException rather than a silent no-op.
        _dbContext.Tasks.Remove(await FindAsync(id));
        await _dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// 标题去除首尾空白；为空时抛出 ArgumentException（映射为 400）。
    /// </summary>
    private static string RequireTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            throw new ArgumentException("任务标题不能为空");
        }

        // Trimming happens after the check, so "  buy milk " is stored as "buy milk".
        return title.Trim();
    }

    /// <summary>
    /// 找不到任务时抛出 KeyNotFoundException（映射为 404）。
    /// </summary>
    private async Task<TaskEntity> FindAsync(int id) =>
        await _dbContext.Tasks.FirstOrDefaultAsync(t => t.Id == id)
        ?? throw new KeyNotFoundException($"任务 {id} 不存在");

    private static async Task<List<TaskDto>> QueryAsync(IQueryable<TaskEntity> query)
    {
        // No-tracking and the sort are added to whatever filter the caller built, so every list
        // method returns tasks in ascending Id order. Mapping happens in memory after ToListAsync.
        var tasks = await query.AsNoTracking().OrderBy(t => t.Id).ToListAsync();
        return tasks.Select(MapToDto).ToList();
    }

    private static TaskDto MapToDto(TaskEntity task) =>
        new()
        {
            Id = task.Id,
            Title = task.Title,
            Priority = task.Priority,
            IsCompleted = task.IsCompleted,
            CreatedAt = task.CreatedAt,
            UpdatedAt = task.UpdatedAt,
            ParentTaskId = task.ParentTaskId
        };
}
