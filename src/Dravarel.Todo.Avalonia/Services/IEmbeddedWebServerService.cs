using System.Threading.Tasks;

namespace Dravarel.Todo.Avalonia.Services;

/// <summary>
/// 内嵌 Web 服务器服务
/// </summary>
public interface IEmbeddedWebServerService
{
    bool IsRunning { get; }

    string BaseUrl { get; }

    Task StartAsync();

    Task StopAsync();
}
