using Dravarel.Todo.Core.Entities;
using Dravarel.Todo.Application.Models;

namespace Dravarel.Todo.Application.Interfaces
{
    /// <summary>
    /// 任务服务接口
    /// <para>承载任务相关的领域业务。</para>
    /// </summary>
    public interface ITaskService : IDynamicApiService
    {
        /// <summary>
        /// 获取所有任务
        /// </summary>
        /// <returns>任务列表</returns>
        Task<List<TaskDto>> GetAllTasksAsync();

        /// <summary>
        /// 根据 ID 获取任务
        /// </summary>
        /// <param name="id">任务 ID</param>
        /// <returns>任务 DTO，如果不存在则返回 null</returns>
        Task<TaskDto?> GetTaskByIdAsync(int id);

        /// <summary>
        /// 获取未完成的任务
        /// </summary>
        /// <returns>未完成任务列表</returns>
        Task<List<TaskDto>> GetActiveTasksAsync();

        /// <summary>
        /// 获取已完成的任务
        /// </summary>
        /// <returns>已完成任务列表</returns>
        Task<List<TaskDto>> GetCompletedTasksAsync();

        /// <summary>
        /// 创建任务
        /// </summary>
        /// <param name="dto">创建任务请求</param>
        /// <returns>创建的任务 DTO</returns>
        Task<TaskDto> CreateTaskAsync(CreateTaskDto dto);

        /// <summary>
        /// 更新任务
        /// </summary>
        /// <param name="dto">更新任务请求</param>
        /// <returns>更新后的任务 DTO</returns>
        Task<TaskDto> UpdateTaskAsync(UpdateTaskDto dto);

        /// <summary>
        /// 切换任务完成状态
        /// </summary>
        /// <param name="id">任务 ID</param>
        /// <returns>更新后的任务 DTO</returns>
        Task<TaskDto> ToggleCompleteAsync(int id);

        /// <summary>
        /// 删除任务
        /// </summary>
        /// <param name="id">任务 ID</param>
        Task DeleteTaskAsync(int id);

        /// <summary>
        /// 获取子任务（指定父任务的所有子任务）
        /// </summary>
        /// <param name="parentTaskId">父任务 ID</param>
        /// <returns>子任务列表</returns>
        Task<List<TaskDto>> GetSubTasksAsync(int parentTaskId);
    }
}
