/*
 * Reads and persists the user's HotKeyConfig.
 */
using Dravarel.Todo.Avalonia.Models;

namespace Dravarel.Todo.Avalonia.Services;

/// <summary>
/// 热键配置的读取与保存
/// </summary>
public interface IHotKeySettingsService
{
    HotKeyConfig GetConfig();

    void SaveConfig(HotKeyConfig config);
}
