/*
 * Hosts the web front end. It points the web view at a URL chosen from settings and platform.
 * After each completed navigation it injects the API base URL, but only when a real server is
 * attached, followed by a mauiInterop bridge object. If setup throws, the whole content is
 * replaced by an error message.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Dravarel.Todo.Avalonia.Models;
using Dravarel.Todo.Avalonia.Services;

namespace Dravarel.Todo.Avalonia.Views;

public partial class MainView : UserControl
{
    private readonly AppSettings _appSettings;
    private readonly IEmbeddedWebServerService _webServer;

    /// <summary>
    /// This constructor never calls SetupWebView, so the web view gets no URL.
    /// </summary>
    public MainView()
    {
        InitializeComponent();
        // Design/xaml preview constructor.
        _appSettings = new AppSettings();
        _webServer = new NoopEmbeddedWebServerService(_appSettings.WebServer.HostUrl);
    }

    public MainView(AppSettings appSettings, IEmbeddedWebServerService webServer)
    {
        InitializeComponent();
        _appSettings = appSettings;
        _webServer = webServer;
        SetupWebView();
    }

    private void SetupWebView()
    {
        try
        {
            var webUrl = ResolveWebUrl();
            MainWebView.Url = webUrl;

            // Runs after every completed navigation, so a reload gets the scripts again. Failures
            // are caught here, because nothing awaits this handler.
            MainWebView.NavigationCompleted += async (_, _) =>
            {
                try
                {
                    // Expose API base URL before any frontend script reads it.
                    if (_webServer is not NoopEmbeddedWebServerService)
                    {
                        // Trailing slashes are trimmed from HostUrl so the result never contains
                        // "//api".
                        var apiBaseUrl = _appSettings.WebServer.HostUrl.TrimEnd('/') + "/api";
                        await MainWebView.ExecuteScriptAsync($"window.__API_BASE_URL__ = '{apiBaseUrl}';");
                    }

                    // The bridge turns openHotKeySettings and updateHotKeyConfig calls into window
                    // CustomEvents of the same names. A 'hotKeyConfigChanged' event is passed to
                    // onHotKeyConfigUpdated only if the page has set that callback.
                    await MainWebView.ExecuteScriptAsync("""
                        window.mauiInterop = {
                            onHotKeyConfigUpdated: null,
                            openHotKeySettings: function(config) {
                                const event = new CustomEvent('openHotKeySettings', { detail: config });
                                window.dispatchEvent(event);
                            },
                            updateHotKeyConfig: function(modifiers, key, isEnabled) {
                                const event = new CustomEvent('updateHotKeyConfig', {
                                    detail: { modifiers, key, isEnabled }
                                });
                                window.dispatchEvent(event);
                            }
                        };

                        window.addEventListener('hotKeyConfigChanged', function(e) {
                            if (window.mauiInterop.onHotKeyConfigUpdated) {
                                window.mauiInterop.onHotKeyConfigUpdated(e.detail);
                            }
                        });
                    """);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[{nameof(MainView)}] WebView script injection failed: {ex.Message}");
                }
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[{nameof(MainView)}] WebView initialization failed: {ex}");
            // Replacing Content removes the web view entirely.
            Content = new TextBlock
            {
                Text = "WebView 初始化失败。请检查运行环境依赖（Windows 需要 WebView2 Runtime；Linux 需要 WebKitGTK）。",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
        }
    }

    /// <summary>
    /// Android and the non-static setting both use ForEndUrl; the static setting uses HostUrl. An
    /// empty or malformed URL makes new Uri throw, and SetupWebView's catch then shows the error
    /// text.
    /// </summary>
    private Uri ResolveWebUrl()
    {
        // Android WebView 不应假定 localhost 指向宿主进程；优先走前端配置的对外服务端点。
        if (OperatingSystem.IsAndroid())
        {
            return new Uri(_appSettings.WebServer.ForEndUrl);
        }

        // 默认使用静态托管地址。
        if (_appSettings.WebServer.IsUsingStatic)
        {
            return new Uri(_appSettings.WebServer.HostUrl);
        }

        return new Uri(_appSettings.WebServer.ForEndUrl);
    }
}
