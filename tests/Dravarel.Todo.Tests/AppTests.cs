/*
 * Runs the whole Avalonia app headless on its own thread and checks the tray behaviour end to end.
 * Closing the main window only hides it, the tray icon and its first menu item show it again, and
 * the last menu item ends the application. Failures inside the UI loop are stored in a shared
 * variable and checked on the test thread after Join.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using Dravarel.Todo.Avalonia;
using Dravarel.Todo.Avalonia.Services;

namespace Dravarel.Todo.Tests;

public class AppTests
{
    /// <summary>
    /// Runs App as Program.Main does, on the headless platform in place of X11, on a thread of its
    /// own that becomes the UI thread. The checks run inside the main loop once it has started.
    /// </summary>
    [Fact]
    public void ClosingHidesToTray_TrayShowsTheWindow_TrayExitEndsTheLifetime()
    {
        // Hot-key settings are loaded at startup, so the app is given an empty data folder instead
        // of the real user's.
        HotKeySettingsServiceTests.UseFreshDataFolder();
        Exception? failure = null;
        var exited = false;

        var uiThread = new Thread(() =>
        {
            try
            {
                AppBuilder.Configure<App>()
                    .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true })
                    .StartWithClassicDesktopLifetime([], lifetime =>
                    {
                        // Exit sets the flag that the test thread asserts. Drive is posted at
                        // Background priority from Startup, so it runs after work already queued
                        // on the UI thread.
                        lifetime.Exit += (_, _) => exited = true;
                        ((ClassicDesktopStyleApplicationLifetime)lifetime).Startup += (_, _) =>
                            Dispatcher.UIThread.Post(() => Drive(lifetime), DispatcherPriority.Background);
                    });
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        uiThread.Start();

        // Join has a timeout, so if the exit command fails to stop the loop the test fails after
        // 60 seconds instead of hanging.
        Assert.True(uiThread.Join(TimeSpan.FromSeconds(60)), "the tray exit command did not end the lifetime");
        Assert.Null(failure);
        Assert.True(exited);

        void Drive(IClassicDesktopStyleApplicationLifetime lifetime)
        {
            try
            {
                var window = lifetime.MainWindow!;
                Assert.Equal(AppMetadata.GetWindowTitle(), window.Title);
                Assert.Equal((450d, 640d), (window.Width, window.Height));
                Assert.True(window.IsVisible);

                var trayIcon = TrayIcon.GetIcons(global::Avalonia.Application.Current!)!.Single();
                var menu = trayIcon.Menu!.Items.OfType<NativeMenuItem>().ToList();

                // Closing turns into hiding: the window stays in lifetime.Windows.
                window.Close();
                Assert.False(window.IsVisible);
                Assert.Contains(window, lifetime.Windows);

                trayIcon.Command!.Execute(null);
                Assert.True(window.IsVisible);

                window.Close();
                menu.First().Command!.Execute(null);
                Assert.True(window.IsVisible);

                // Ends the lifetime, which lets StartWithClassicDesktopLifetime return and the
                // thread finish.
                menu.Last().Command!.Execute(null);
            }
            catch (Exception ex)
            {
                failure = ex;
                // On failure the app is shut down so the thread ends and the stored exception
                // reaches Assert.Null.
                lifetime.TryShutdown();
            }
        }
    }
}
