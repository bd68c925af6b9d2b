// Stand-in for the web view package the app was written against (namespaces AvaloniaWebView and
// Avalonia.WebView.Desktop), which NuGet does not serve. Only the members the app calls are here;
// the work is handed on to Avalonia.Controls.WebView's NativeWebView (WebKitGTK on Linux).
using Avalonia;
using Avalonia.Controls;

namespace AvaloniaWebView
{
    /// <summary>
    /// Hosts a NativeWebView: Url is its Source, ExecuteScriptAsync its InvokeScript.
    /// </summary>
    public class WebView : Decorator
    {
        private readonly NativeWebView _nativeWebView = new();

        public WebView()
        {
            Child = _nativeWebView;
            _nativeWebView.NavigationCompleted += (_, e) => NavigationCompleted?.Invoke(this, e);
        }

        public event EventHandler<WebViewNavigationCompletedEventArgs>? NavigationCompleted;

        public Uri? Url
        {
            get => _nativeWebView.Source;
            set => _nativeWebView.Source = value!;
        }

        public Task<string?> ExecuteScriptAsync(string script) => _nativeWebView.InvokeScript(script);
    }

    /// <summary>
    /// NativeWebView needs no global set-up, so there is nothing to initialize.
    /// </summary>
    public static class AvaloniaWebViewBuilder
    {
        public static void Initialize()
        {
        }
    }
}

namespace Avalonia.WebView.Desktop
{
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// NativeWebView picks its platform backend itself, so the builder is returned unchanged.
        /// </summary>
        public static AppBuilder UseDesktopWebView(this AppBuilder builder) => builder;
    }
}
