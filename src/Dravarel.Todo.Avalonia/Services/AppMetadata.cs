/*
 * Builds the app's display strings from the constant name and the executing assembly's version.
 * The version is cut to Major.Minor.Build, the title appends " v" and that version when there is
 * one, and the tray text is the title capped at 63 characters.
 */
using System.Reflection;

namespace Dravarel.Todo.Avalonia.Services;

public static class AppMetadata
{
    private const string AppNameText = "待办事项";

    public static string AppName => AppNameText;

    /// <summary>
    /// 返回纯版本号字符串，如 "1.5.9"，失败时返回 null。
    /// 取程序集版本的前 3 段（需修改 Avalonia 项目文件中的版本号来手动更新）。
    /// 主页等需带 "v" 前缀时在上层自行拼接。
    /// </summary>
    public static string? GetDisplayVersion()
    {
        var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
        // The fourth (Revision) part is dropped.
        return currentVersion is null ? null : $"{currentVersion.Major}.{currentVersion.Minor}.{currentVersion.Build}";
    }

    /// <summary>与托盘 Tooltip 一致的文案。</summary>
    public static string GetDisplayTitle()
    {
        var version = GetDisplayVersion();
        return string.IsNullOrWhiteSpace(version) ? AppName : $"{AppName} v{version}";
    }

    /// <summary>主窗口标题栏文本，形如「待办事项」或「待办事项 v1.0.0」。</summary>
    public static string GetWindowTitle()
    {
        var version = GetDisplayVersion();
        return string.IsNullOrWhiteSpace(version) ? AppNameText : $"{AppNameText} v{version}";
    }

    /// <summary>
    /// 系统托盘悬浮提示文案（托盘 Tooltip 长度上限为 64 个字符，
    /// 超出会导致托盘初始化异常）。
    /// </summary>
    public static string GetTrayTooltipText()
    {
        var tooltip = GetDisplayTitle();
        const int maxLength = 63;
        // A 70-character title comes back as its first 63 characters; anything of 63 or fewer is
        // returned unchanged.
        return tooltip.Length > maxLength ? tooltip[..maxLength] : tooltip;
    }
}
