/*
 * Watches every keyboard event on the desktop through a Win32 low-level keyboard hook and raises
 * EscKeyPressed when Escape is released. The nested KeyboardHook installs the hook on Start, reads
 * the virtual-key code and the down or up state of each event, and reports them through
 * KeyPressed; the outer class filters for Escape. Every event is passed on to the next hook, so
 * other programs still receive the key.
 */
using System;
using System.Runtime.InteropServices;

namespace Dravarel.Todo.Avalonia.Services.Platforms;

/// <summary>
/// Windows 键盘事件处理器
/// 用于捕获 Escape 键（在窗口不可激活的情况下）
/// </summary>
public sealed class WindowsKeyboardHandler : IDisposable
{
    /// <summary>
    /// Created in the constructor and unhooked in Dispose; it lives as long as this handler.
    /// </summary>
    private readonly KeyboardHook _keyboardHook;
    private bool _isDisposed;

    /// <summary>
    /// 退出键按下事件
    /// </summary>
    public event EventHandler? EscKeyPressed;

    public WindowsKeyboardHandler()
    {
        _keyboardHook = new KeyboardHook();
        _keyboardHook.KeyPressed += OnKeyPressed;
    }

    /// <summary>
    /// The hook callback runs on the thread that calls Start, and that thread must keep pumping
    /// messages for callbacks to arrive.
    /// </summary>
    public void Start()
    {
        _keyboardHook.Hook();
    }

    /// <summary>
    /// Only the release counts. An Escape WM_KEYUP or WM_SYSKEYUP gives IsKeyDown false and raises
    /// EscKeyPressed once, while the key-down and any auto-repeat key-downs are ignored.
    /// </summary>
    private void OnKeyPressed(object? sender, KeyPressedEventArgs e)
    {
        // 检查是否为 Escape 键（VK_ESCAPE = 0x1B）
        if (e.Key == 0x1B && !e.IsKeyDown)
        {
            EscKeyPressed?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
            return;

        _isDisposed = true;
        _keyboardHook.Unhook();
        _keyboardHook.KeyPressed -= OnKeyPressed;
    }

    /// <summary>
    /// Signature Windows calls back with: the hook code, the keyboard message in wParam and a
    /// pointer to the event data in lParam.
    /// </summary>
    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    private sealed class KeyboardHook : IDisposable
    {
        /// <summary>
        /// Hook type 13 is the low-level keyboard hook. The four message ids are the key and
        /// system-key down/up notifications that HookCallback sorts into isKeyDown and isKeyUp.
        /// </summary>
        private const int WhKeyboardLl = 13;
        private const int WmKeyDown = 0x0100;
        private const int WmKeyUp = 0x0101;
        private const int WmSysKeyDown = 0x0104;
        private const int WmSysKeyUp = 0x0105;

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GetModuleHandle(string? lpModuleName);

        public event EventHandler<KeyPressedEventArgs>? KeyPressed;

        private IntPtr _hookId = IntPtr.Zero;
        /// <summary>
        /// Held in a field so the garbage collector cannot collect the delegate while Windows still
        /// holds the function pointer made from it.
        /// </summary>
        private readonly LowLevelKeyboardProc _proc;
        private bool _isDisposed;

        public KeyboardHook()
        {
            _proc = HookCallback;
        }

        public void Hook()
        {
            if (_hookId != IntPtr.Zero)
                return;

            // Thread id 0 makes the hook cover all threads on the desktop. If the call fails it
            // returns zero, so _hookId stays zero and a later Hook tries again.
            _hookId = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(null), 0);
        }

        public void Unhook()
        {
            if (_hookId == IntPtr.Zero)
                return;

            UnhookWindowsHookEx(_hookId);
            _hookId = IntPtr.Zero;
        }

        private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // A negative nCode means the event must go straight to CallNextHookEx without being
            // examined.
            if (nCode >= 0)
            {
                // The event data begins with the virtual-key code, so the first 32-bit int at
                // lParam is the key, e.g. 0x1B for Escape.
                var vkCode = Marshal.ReadInt32(lParam);
                bool isKeyDown = wParam == (IntPtr)WmKeyDown || wParam == (IntPtr)WmSysKeyDown;
                bool isKeyUp = wParam == (IntPtr)WmKeyUp || wParam == (IntPtr)WmSysKeyUp;

                if (isKeyDown || isKeyUp)
                {
                    KeyPressed?.Invoke(this, new KeyPressedEventArgs(vkCode, isKeyDown));
                }
            }

            // Returned for every event, so no key is ever swallowed by this hook.
            return CallNextHookEx(_hookId, nCode, wParam, lParam);
        }

        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            Unhook();
        }
    }

    private sealed class KeyPressedEventArgs : EventArgs
    {
        public KeyPressedEventArgs(int key, bool isKeyDown)
        {
            Key = key;
            IsKeyDown = isKeyDown;
        }

        public int Key { get; }
        public bool IsKeyDown { get; }
    }
}
