/*
 * Contract for one system-wide hot key: register it with a callback, change its keys, remove it,
 * and report whether the platform supports it.
 */
using System;

namespace Dravarel.Todo.Avalonia.Services;

/// <summary>
/// 全局热键服务
/// </summary>
public interface IGlobalHotKeyService
{
    void RegisterHotKey(string modifiers, string key, Action callback);

    void UnregisterHotKey();

    void UpdateHotKey(string modifiers, string key);

    bool IsSupported { get; }
}
