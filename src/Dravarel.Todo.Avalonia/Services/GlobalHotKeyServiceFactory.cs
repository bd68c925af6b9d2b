/*
 * Returns the Win32 hot-key service on Windows and otherwise a no-op service whose IsSupported is
 * false.
 */
using System;
using Dravarel.Todo.Avalonia.Services.Platforms;

namespace Dravarel.Todo.Avalonia.Services;

public static class GlobalHotKeyServiceFactory
{
    public static IGlobalHotKeyService Create()
    {
        if (OperatingSystem.IsWindows())
        {
            return new WindowsGlobalHotKeyService();
        }

        return new NoopGlobalHotKeyService();
    }
}
