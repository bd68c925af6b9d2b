/*
 * Top-level window whose only content is a MainView built from the settings and web server it was
 * given. The parameterless constructor, for the designer, uses default settings and a no-op server
 * instead.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.WebView.Desktop;
using Dravarel.Todo.Avalonia.Models;
using Dravarel.Todo.Avalonia.Services;

namespace Dravarel.Todo.Avalonia.Views;

public partial class MainWindow : Window
{
    private readonly AppSettings _appSettings;
    private readonly IEmbeddedWebServerService _webServer;

    public MainWindow()
    {
        InitializeComponent();
        // Design/xaml preview constructor.
        _appSettings = new AppSettings();
        _webServer = new NoopEmbeddedWebServerService(_appSettings.WebServer.HostUrl);
        Content = new MainView(_appSettings, _webServer);
    }

    public MainWindow(AppSettings appSettings, IEmbeddedWebServerService webServer)
    {
        InitializeComponent();
        _appSettings = appSettings;
        _webServer = webServer;

        // The settings and server are only stored here and passed to MainView, which does all the
        // web view work.
        Content = new MainView(_appSettings, _webServer);
    }
}
