using Microsoft.AspNetCore.Builder;

namespace Dravarel.Todo.Application.DynamicApi;

public static class DynamicApiExtensions
{
    /// <summary>
    /// 注册动态 API 中间件，将 /api/{service}/... 请求分派到 IDynamicApiService 服务
    /// </summary>
    public static IApplicationBuilder UseDynamicApi(this IApplicationBuilder app) =>
        app.UseMiddleware<DynamicApiMiddleware>();
}
