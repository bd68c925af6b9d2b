/*
 * Tests HotKeySettingsService against a real file under a throwaway data folder. Without a file it
 * returns the AppSettings defaults and writes nothing, a saved config is read back, and a corrupt
 * file falls back to the defaults. UseFreshDataFolder is shared with AppTests so the app never
 * touches the user's real settings.
 */
using Dravarel.Todo.Avalonia.Models;
using Dravarel.Todo.Avalonia.Services;

namespace Dravarel.Todo.Tests;

public class HotKeySettingsServiceTests
{
    /// <summary>
    /// Points the local application data folder (XDG_DATA_HOME on Linux) at a new temporary folder,
    /// which must exist for GetFolderPath to return it.
    /// </summary>
    internal static string UseFreshDataFolder()
    {
        var folder = Directory.CreateTempSubdirectory("dravarel-tests").FullName;
        // This is a process-wide change, and it holds only because tests run one at a time, as set
        // in RunningServer.cs.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        // The path where the service keeps its file. The tests check whether it exists.
        return Path.Combine(folder, "Dravarel.Todo", "hotkey.json");
    }

    /// <summary>
    /// Defaults that differ from the values later saved, so a test can tell defaults from a loaded
    /// file.
    /// </summary>
    private static AppSettings Settings() =>
        new() { HotKey = { DefaultModifiers = "Control,Shift", DefaultKey = "T", DefaultIsEnabled = false } };

    [Fact]
    public void WithoutFile_GetConfigGivesAppSettingsDefaults_AndWritesNothing()
    {
        var path = UseFreshDataFolder();

        var config = new HotKeySettingsService(Settings()).GetConfig();

        Assert.Equal(("Control,Shift", "T", false), (config.Modifiers, config.Key, config.IsEnabled));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void SavedConfig_IsReadBackByANewService_AndByTheSavingOne()
    {
        UseFreshDataFolder();
        var config = new HotKeySettingsService(Settings()).GetConfig();
        config.Key = "K";
        config.IsEnabled = true;
        var saving = new HotKeySettingsService(Settings());
        // GetConfig is called before SaveConfig so the saving instance has already loaded a
        // config. Assert.Same below shows that it then hands back the saved object rather than
        // re-reading the file.
        saving.GetConfig();
        saving.SaveConfig(config);

        var loaded = new HotKeySettingsService(Settings()).GetConfig();

        Assert.Equal(("Control,Shift", "K", true), (loaded.Modifiers, loaded.Key, loaded.IsEnabled));
        Assert.Same(config, saving.GetConfig());
    }

    [Fact]
    public void UnreadableFile_FallsBackToDefaults()
    {
        var path = UseFreshDataFolder();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Invalid JSON must not make GetConfig throw.
        File.WriteAllText(path, "{ not json");

        var config = new HotKeySettingsService(Settings()).GetConfig();

        Assert.Equal(("Control,Shift", "T", false), (config.Modifiers, config.Key, config.IsEnabled));
    }
}
