/*
 * Hot-key service for platforms other than Windows: every call does nothing, and IsSupported
 * reports false.
 */
using System;

namespace Dravarel.Todo.Avalonia.Services;

public sealed class NoopGlobalHotKeyService : IGlobalHotKeyService
{
    public void RegisterHotKey(string modifiers, string key, Action callback)
    {
        // Noop
    }

    public void UnregisterHotKey()
    {
        // Noop
    }

    public void UpdateHotKey(string modifiers, string key)
    {
        // Noop
    }

    public bool IsSupported => false;
}
