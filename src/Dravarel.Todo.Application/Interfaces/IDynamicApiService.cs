namespace Dravarel.Todo.Application.Interfaces
{
    /// <summary>
    /// 动态 API 服务标记接口
    /// <para>DynamicApiMiddleware 扫描继承此接口的服务接口，并按名称映射到 /api/{service}/...。</para>
    /// </summary>
    public interface IDynamicApiService
    {
    }
}
