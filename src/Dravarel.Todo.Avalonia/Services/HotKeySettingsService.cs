using System;
using System.IO;
using System.Text.Json;
using Dravarel.Todo.Avalonia.Models;

namespace Dravarel.Todo.Avalonia.Services;

public sealed class HotKeySettingsService : IHotKeySettingsService
{
    private const string SettingsFileName = "hotkey.json";
    private readonly AppSettings _appSettings;
    /// <summary>
    /// The first result, or the last config saved, is returned on every call, so callers share one
    /// instance. ResetToDefault relies on this.
    /// </summary>
    private HotKeyConfig? _cached;

    public HotKeySettingsService(AppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public HotKeyConfig GetConfig()
    {
        if (_cached is not null)
        {
            return _cached;
        }

        var settingsPath = GetSettingsPath();
        
        // Defaults are cached but not written, so the file only appears after the first SaveConfig
        // or ResetToDefault.
        if (!File.Exists(settingsPath))
        {
            // 使用应用设置作为默认值
            _cached = GetDefaultConfig();
            return _cached;
        }

        try
        {
            var json = File.ReadAllText(settingsPath);
            // The JSON literal null yields null and falls back to the defaults. Properties are
            // matched by their C# names, such as "Modifiers". A property missing from the file
            // keeps the HotKeyConfig initializer, not the AppSettings default.
            _cached = JsonSerializer.Deserialize<HotKeyConfig>(json) ?? GetDefaultConfig();
            return _cached;
        }
        catch
        {
            // 使用应用设置作为默认值
            _cached = GetDefaultConfig();
            // Any read or parse error is swallowed, and the defaults stay cached for the rest of
            // the process.
            return _cached;
        }
    }

    public void SaveConfig(HotKeyConfig config)
    {
        var settingsPath = GetSettingsPath();
        EnsureSettingsDirectory(settingsPath);
        
        // Default options, so the file holds "Modifiers", "Key" and "IsEnabled", matching what
        // GetConfig reads back.
        var json = JsonSerializer.Serialize(config);
        File.WriteAllText(settingsPath, json);
        
        // 更新缓存
        _cached = config;
    }

    public void ResetToDefault()
    {
        // 获取默认配置
        var defaultConfig = GetDefaultConfig();
        
        // 获取当前配置对象（保持同一引用）
        var currentConfig = GetConfig();
        
        // 更新当前配置为默认值
        currentConfig.Modifiers = defaultConfig.Modifiers;
        // Each assignment raises PropertyChanged only if the value really changes.
        currentConfig.Key = defaultConfig.Key;
        currentConfig.IsEnabled = defaultConfig.IsEnabled;
        
        // 保存并更新缓存（同一对象）
        SaveConfig(currentConfig);
    }

    private HotKeyConfig GetDefaultConfig()
    {
        return new HotKeyConfig
        {
            Modifiers = _appSettings.HotKey.DefaultModifiers,
            Key = _appSettings.HotKey.DefaultKey,
            IsEnabled = _appSettings.HotKey.DefaultIsEnabled
        };
    }

    private static string GetSettingsPath()
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(Path.Combine(folder, "Dravarel.Todo"), SettingsFileName);
    }

    private static void EnsureSettingsDirectory(string settingsPath)
    {
        var dir = Path.GetDirectoryName(settingsPath);
        if (string.IsNullOrWhiteSpace(dir))
        {
            return;
        }
        // Creating a directory that already exists does nothing, so this is called before every
        // save.
        Directory.CreateDirectory(dir!);
    }
}
