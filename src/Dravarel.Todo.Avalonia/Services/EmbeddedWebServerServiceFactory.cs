/*
 * Process-wide hook for choosing the web-server implementation. SetFactory stores a creator,
 * rejects null, and a later call replaces an earlier one. Create calls the stored creator with the
 * settings. Without one it returns NoopEmbeddedWebServerService, which reports HostUrl as BaseUrl,
 * never runs, and completes start and stop at once.
 */
using System;
using Dravarel.Todo.Avalonia.Models;

namespace Dravarel.Todo.Avalonia.Services;

public static class EmbeddedWebServerServiceFactory
{
    private static Func<AppSettings, IEmbeddedWebServerService>? _factory;

    public static void SetFactory(Func<AppSettings, IEmbeddedWebServerService> factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    public static IEmbeddedWebServerService Create(AppSettings appSettings)
    {
        if (_factory is not null)
        {
            return _factory(appSettings);
        }

        return new NoopEmbeddedWebServerService(appSettings.WebServer.HostUrl);
    }
}

public sealed class NoopEmbeddedWebServerService : IEmbeddedWebServerService
{
    public NoopEmbeddedWebServerService(string baseUrl)
    {
        BaseUrl = baseUrl;
    }

    public bool IsRunning => false;
    public string BaseUrl { get; }

    public System.Threading.Tasks.Task StartAsync() => System.Threading.Tasks.Task.CompletedTask;

    public System.Threading.Tasks.Task StopAsync() => System.Threading.Tasks.Task.CompletedTask;
}
