using System;
using Avalonia;
using Avalonia.WebView.Desktop;
using Dravarel.Todo.Avalonia.Services;

namespace Dravarel.Todo.Avalonia;

sealed class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        EmbeddedWebServerServiceFactory.SetFactory(settings => new EmbeddedWebServerService(settings));
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .UseDesktopWebView() // 允许嵌入 Avalonia.WebView 控件
            .LogToTrace();
}
