/*
 * Wires the SQLite-backed context and TaskService into dependency injection.
 */
using Dravarel.Todo.Application.Data;
using Dravarel.Todo.Application.Interfaces;
using Dravarel.Todo.Application.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dravarel.Todo.Application;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// 注册 SQLite 数据库上下文与业务服务
    /// </summary>
    public static IServiceCollection AddApplicationServices(this IServiceCollection services, string connectionString)
    {
        // AddDbContext registers the context as scoped, so TaskService, which is also scoped,
        // shares one context within each scope.
        services.AddDbContext<TodoDbContext>(options => options.UseSqlite(connectionString));
        services.AddScoped<ITaskService, TaskService>();
        return services;
    }
}
