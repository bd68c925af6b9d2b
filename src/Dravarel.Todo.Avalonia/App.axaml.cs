/*
 * Boots the desktop host. Initialize loads settings from an appsettings.json beside the executable
 * and fills in a default local database connection string, so every later step sees complete
 * settings. On a classic desktop lifetime it starts the embedded web server and waits for it, then
 * builds the tray icon, the global hotkey and, on Windows, an Esc key handler, and finally the
 * main window whose web view talks to that server. Closing the window only hides it; the process
 * ends only through the tray's exit command, and the Exit handler then releases everything in a
 * fixed order. A single-view lifetime gets only a MainView sharing a server that this class does
 * not start.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.WebView.Desktop;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravarel.Todo.Avalonia.Models;
using Dravarel.Todo.Avalonia.Services;
using Dravarel.Todo.Avalonia.Services.Platforms;
using Dravarel.Todo.Avalonia.ViewModels;
using Dravarel.Todo.Avalonia.Views;

namespace Dravarel.Todo.Avalonia;

public class App : global::Avalonia.Application
{
    /// <summary>
    /// Assigned by LoadSettings during Initialize, which runs before
    /// OnFrameworkInitializationCompleted reads it, so it is never null by then.
    /// </summary>
    private AppSettings _appSettings = null!;
    private IEmbeddedWebServerService? _webServer;
    private IHotKeySettingsService? _hotKeySettingsService;
    private IGlobalHotKeyService? _hotKeyService;
    /// <summary>
    /// Cached hotkey settings; RegisterHotkey subscribes to its PropertyChanged, and
    /// OnHotKeyConfigPropertyChanged reads this field rather than the event sender.
    /// </summary>
    private HotKeyConfig? _hotKeyConfig;
    private WindowsKeyboardHandler? _keyboardHandler;
    private MainWindow? _mainWindow;
    /// <summary>
    /// Set only by ExitApplication; while false the Closing handler turns a window close into a
    /// hide.
    /// </summary>
    private bool _isExitRequested;
    /// <summary>
    /// Records whether a hotkey is live, so the Exit handler unregisters only what was registered.
    /// </summary>
    private bool _isHotkeyRegistered;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        LoadSettings();
    }

    public override void RegisterServices()
    {
        base.RegisterServices();
        // Runs during Avalonia setup, before OnFrameworkInitializationCompleted builds any
        // MainView and its web view.
        AvaloniaWebView.AvaloniaWebViewBuilder.Initialize();
    }

    /// <summary>
    /// Any failure ends in defaults: a missing file leaves the field null until the ??= below, a
    /// file holding JSON null deserializes to null and becomes a new AppSettings, and an exception
    /// is logged and then falls through to the same ??=.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            var configPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (File.Exists(configPath))
            {
                var json = File.ReadAllText(configPath);
                _appSettings = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[{nameof(App)}] Failed to load settings: {ex.Message}");
        }

        _appSettings ??= new AppSettings();
        EnsureDefaultConnectionString(_appSettings);
    }

    private static void EnsureDefaultConnectionString(AppSettings appSettings)
    {
        if (string.IsNullOrWhiteSpace(appSettings.WebServer.ConnectionString))
        {
            var dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Dravarel.Todo");
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }

            var dbPath = Path.Combine(dataDir, "Dravarel.Todo.db");
            appSettings.WebServer.ConnectionString = $"Data Source={dbPath};Cache=Shared";
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Uses whatever factory Program.Main registered through SetFactory.
            _webServer = EmbeddedWebServerServiceFactory.Create(_appSettings);
            // Started on the thread pool and waited for, so the server is listening before the web
            // view navigates to it. A start failure is only logged, and the page may then load with
            // no server behind it.
            Task.Run(async () =>
            {
                try
                {
                    await _webServer.StartAsync();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[{nameof(App)}] Web server start failed: {ex}");
                }
            }).Wait();

            // The config is read now, but RegisterHotkey is called only from the window's Opened
            // handler.
            _hotKeySettingsService = new HotKeySettingsService(_appSettings);
            _hotKeyConfig = _hotKeySettingsService.GetConfig();
            _hotKeyService = GlobalHotKeyServiceFactory.Create();

            // 初始化 Windows 键盘处理器（检测 Esc 键）
            if (OperatingSystem.IsWindows())
            {
                _keyboardHandler = new WindowsKeyboardHandler();
                _keyboardHandler.EscKeyPressed += (_, _) =>
                {
                    // Post runs the window change on the UI thread, whichever thread raises the
                    // event. A hidden window is left alone, so Esc does not bring it back as a
                    // minimized window.
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (_mainWindow?.IsVisible == true)
                        {
                            _mainWindow.WindowState = WindowState.Minimized;
                        }
                    });
                };
            }

            // The exit callback captures the desktop lifetime so the tray can call ExitApplication
            // with it later.
            var trayViewModel = new AppTrayViewModel(
                AppMetadata.GetTrayTooltipText(),
                () => ShowMainWindow(),
                () => ExitApplication(desktop));

            InitializeTrayIcon(trayViewModel);

            _mainWindow = new MainWindow(_appSettings, _webServer)
            {
                Width = 450,
                Height = 640,
                Title = AppMetadata.GetWindowTitle(),
            };

            _mainWindow.Opened += (_, _) =>
            {
                RegisterHotkey();
                // 启动键盘处理器（窗口已显示）
                _keyboardHandler?.Start();
            };

            // Cancelling keeps the window and its web view alive in the tray. ShowMainWindow can
            // then bring back the same instance.
            _mainWindow.Closing += (_, e) =>
            {
                if (!_isExitRequested)
                {
                    e.Cancel = true;
                    _mainWindow.Hide();
                }
            };

            desktop.MainWindow = _mainWindow;
            // Teardown order: keyboard handler, then hotkey, then web server, which is waited for so
            // that it is released before the process ends.
            desktop.Exit += (_, e) =>
            {
                // 停止并释放键盘处理器
                _keyboardHandler?.Dispose();
                _keyboardHandler = null;

                // Unregister only when something was registered, then dispose the service if it
                // supports it.
                if (_isHotkeyRegistered)
                {
                    _hotKeyService?.UnregisterHotKey();
                    _isHotkeyRegistered = false;
                }
                if (_hotKeyService is IDisposable disposable)
                {
                    disposable.Dispose();
                }

                if (_webServer != null)
                {
                    // Blocks until the server has stopped, because the handler cannot await.
                    Task.Run(_webServer.StopAsync).Wait();
                }
            };
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleView)
        {
            // Created but not started here, unlike the desktop branch.
            _webServer = EmbeddedWebServerServiceFactory.Create(_appSettings);
            singleView.MainView = new MainView(_appSettings, _webServer);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The flag must be set before Shutdown, or the Closing handler would cancel the close that
    /// Shutdown triggers.
    /// </summary>
    private void ExitApplication(IClassicDesktopStyleApplicationLifetime desktop)
    {
        _isExitRequested = true;
        desktop.Shutdown();
    }

    /// <summary>
    /// Does nothing before the window exists. Otherwise it shows the window if hidden, restores it
    /// if minimized, then activates it, so the tray click and the hotkey always end with the window
    /// in front.
    /// </summary>
    private void ShowMainWindow()
    {
        if (_mainWindow is null)
        {
            return;
        }

        if (_mainWindow.IsVisible is false)
        {
            _mainWindow.Show();
        }

        if (_mainWindow.WindowState == WindowState.Minimized)
        {
            _mainWindow.WindowState = WindowState.Normal;
        }

        _mainWindow.Activate();
    }

    private void RegisterHotkey()
    {
        if (_hotKeyService is null || _hotKeySettingsService is null)
        {
            return;
        }

        // Falls back to reading the settings again if the cache is empty, and caches the result.
        var config = _hotKeyConfig ?? _hotKeySettingsService.GetConfig();
        _hotKeyConfig = config;

        // If hotkeys are unsupported or disabled, nothing is registered, but the handler is still
        // attached below so enabling the hotkey later takes effect through UpdateHotKey.
        if (_hotKeyService.IsSupported && config.IsEnabled)
        {
            _hotKeyService.RegisterHotKey(config.Modifiers, config.Key, () =>
            {
                // The hotkey callback is posted to the UI thread before it touches the window.
                Dispatcher.UIThread.Post(ShowMainWindow);
            });
            _isHotkeyRegistered = true;
        }

        // Removing the handler before adding it keeps repeated calls from attaching it twice.
        config.PropertyChanged -= OnHotKeyConfigPropertyChanged;
        config.PropertyChanged += OnHotKeyConfigPropertyChanged;
    }

    private void OnHotKeyConfigPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_hotKeyService is null || _hotKeySettingsService is null || _hotKeyConfig is null)
        {
            return;
        }

        // Changes to any other property are neither saved nor applied.
        if (e.PropertyName is not (nameof(HotKeyConfig.Modifiers) or nameof(HotKeyConfig.Key) or nameof(HotKeyConfig.IsEnabled)))
        {
            return;
        }

        // Saved before it is applied, so the stored config matches even when the hotkey gets
        // switched off.
        _hotKeySettingsService.SaveConfig(_hotKeyConfig);

        if (_hotKeyConfig.IsEnabled && _hotKeyService.IsSupported)
        {
            _hotKeyService.UpdateHotKey(_hotKeyConfig.Modifiers, _hotKeyConfig.Key);
            _isHotkeyRegistered = true;
        }
        else
        {
            _hotKeyService.UnregisterHotKey();
            _isHotkeyRegistered = false;
        }
    }

    /// <summary>
    /// 初始化系统托盘图标（使用 Avalonia 内建支持 API: https://docs.avaloniaui.net/docs/how-to/use-tray-icon-in-avalonia）
    /// </summary>
    private void InitializeTrayIcon(AppTrayViewModel trayViewModel)
    {
        // A failure is logged and the app keeps running without a tray icon.
        try
        {
            var icon = new WindowIcon(global::Avalonia.Platform.AssetLoader.Open(
                new Uri("avares://Dravarel.Todo.Avalonia/Assets/avalonia-logo.ico")));

            // Clicking the icon runs the same command as the first menu item.
            var trayIcon = new TrayIcon
            {
                Icon = icon,
                ToolTipText = trayViewModel.TrayTooltipText,
                Command = trayViewModel.ShowMainWindowCommand
            };

            var trayMenu = new NativeMenu();
            trayMenu.Items.Add(new NativeMenuItem
            {
                Header = "显示主窗口",
                Command = trayViewModel.ShowMainWindowCommand
            });
            trayMenu.Items.Add(new NativeMenuItemSeparator());
            trayMenu.Items.Add(new NativeMenuItem
            {
                Header = "退出",
                Command = trayViewModel.ExitApplicationCommand
            });

            trayIcon.Menu = trayMenu;
            var trayIcons = new TrayIcons { trayIcon };
            TrayIcon.SetIcons(this, trayIcons);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[{nameof(App)}] Tray icon initialization failed: {ex}");
        }
    }
}
