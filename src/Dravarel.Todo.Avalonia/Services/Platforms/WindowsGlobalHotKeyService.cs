/*
 * Registers one system-wide hot key through Win32 and runs its callback on a dedicated background
 * STA thread that pumps messages. With a zero window handle, RegisterHotKey posts WM_HOTKEY to the
 * calling thread's queue, so every register and unregister is handed to that thread.
 * InvokeOnHotKeyThread stores the action in _actions and posts its id, and MessageLoop removes the
 * action and runs it. The first register or unregister call starts the thread, and Dispose ends it
 * with WM_QUIT.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;

namespace Dravarel.Todo.Avalonia.Services.Platforms;

/// <summary>
/// Windows 全局热键服务实现
/// 使用 Windows API 的 RegisterHotKey 实现系统级别的热键捕获
/// </summary>
public sealed class WindowsGlobalHotKeyService : IGlobalHotKeyService, IDisposable
{
    #region Windows API

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    private static extern sbyte GetMessage(out Msg lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    /// <summary>
    /// Called once with PM_NOREMOVE before the thread signals, so that it has a message queue for
    /// PostThreadMessage to reach.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out Msg lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref Msg lpMsg);

    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessage(ref Msg lpMsg);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostThreadMessage(uint idThread, uint msg, nuint wParam, IntPtr lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public IntPtr hwnd;
        public uint message;
        public nuint wParam;
        public IntPtr lParam;
        public uint time;
        public POINT pt;
    }

    // 修饰键常量
    public const uint ModAlt = 0x0001;
    /// <summary>
    /// ParseModifiers ORs these flags into the fsModifiers argument of RegisterHotKey.
    /// </summary>
    public const uint ModControl = 0x0002;
    public const uint ModShift = 0x0004;
    public const uint ModWin = 0x0008;

    // 消息常量
    private const uint WmHotKey = 0x0312;
    private const uint WmQuit = 0x0012;
    private const uint WmUser = 0x0400;
    private const uint PmNoRemove = 0x0000;
    /// <summary>
    /// A private message in the WM_APP range that tells MessageLoop to run the queued action whose
    /// id is in wParam.
    /// </summary>
    private const uint WmAppExecute = 0x8001;

    // 热键 ID（单热键应用，使用固定 ID）
    private const int HotKeyId = 9000;

    #endregion

    /// <summary>
    /// Actions waiting to run on the loop thread, keyed by the id posted in wParam. _actionId only
    /// grows, through Interlocked.Increment, so concurrent callers get distinct keys.
    /// </summary>
    private readonly ConcurrentDictionary<int, Action> _actions = new();
    private int _actionId;

    // 消息循环线程
    private Thread? _thread;
    /// <summary>
    /// Written by MessageLoop before it signals _threadStarted. Zero means the loop never started,
    /// which Dispose checks before posting WM_QUIT.
    /// </summary>
    private uint _threadId;
    private ManualResetEventSlim? _threadStarted;

    // 当前热键信息
    private Action? _callback;
    /// <summary>
    /// Read and written only inside actions on the loop thread. It records whether HotKeyId is
    /// currently held with the OS.
    /// </summary>
    private bool _isRegistered;
    private uint _currentModifiers;
    private uint _currentKey;

    private bool _isDisposed;

    /// <summary>
    /// 获取一个值，指示当前平台是否支持此服务
    /// </summary>
    public bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>
    /// 注册全局热键
    /// </summary>
    public void RegisterHotKey(string modifiers, string key, Action callback)
    {
        if (!IsSupported)
            return;

        // Kept even if registration later fails, so UpdateHotKey can rebind with it.
        _callback = callback;

        // 解析修饰键和按键
        _currentModifiers = ParseModifiers(modifiers);
        // Example: "Control, Shift" and "s" give 0x0002 | 0x0004 = 0x0006 and 'S' = 0x53.
        _currentKey = ParseKey(key);

        // 启动消息循环线程（如果尚未启动）
        StartThreadIfNeeded();

        // Posted, not awaited, so this method returns before registration runs. If RegisterHotKey
        // fails, for example because the combination is already taken, the only result is that
        // _isRegistered stays false.
        InvokeOnHotKeyThread(() =>
        {
            // 先注销旧的
            UnregisterHotKeyInternal();

            // 注册新的
            if (_currentKey == 0)
                return;

            // ParseKey yields 0 only for a blank key; in that case the old binding is dropped and
            // no new one is made. Otherwise HotKeyId is bound to this loop thread's queue.
            if (RegisterHotKey(IntPtr.Zero, HotKeyId, _currentModifiers, _currentKey))
            {
                _isRegistered = true;
            }
        });
    }

    /// <summary>
    /// 注销全局热键
    /// </summary>
    public void UnregisterHotKey()
    {
        if (!IsSupported)
            return;

        // Unregistering also has to happen on the loop thread, since a hot key registered without
        // a window belongs to the thread that registered it.
        StartThreadIfNeeded();

        InvokeOnHotKeyThread(UnregisterHotKeyInternal);
    }

    /// <summary>
    /// 更新热键绑定
    /// </summary>
    public void UpdateHotKey(string modifiers, string key)
    {
        // Does nothing until RegisterHotKey has stored a callback. After that it rebinds using the
        // same callback.
        if (_callback is null)
            return;

        RegisterHotKey(modifiers, key, _callback);
    }

    private void UnregisterHotKeyInternal()
    {
        if (_isRegistered)
        {
            UnregisterHotKey(IntPtr.Zero, HotKeyId);
            // The flag is cleared whatever the Win32 call returns.
            _isRegistered = false;
        }
    }

    /// <summary>
    /// 启动消息循环线程（如果运行中则返回）
    /// </summary>
    private void StartThreadIfNeeded()
    {
        if (_thread is not null)
            return;

        // The caller blocks on this event until MessageLoop has its thread id and queue, so the
        // post that follows reaches the loop.
        _threadStarted = new ManualResetEventSlim(false);
        _thread = new Thread(MessageLoop)
        {
            IsBackground = true,
            Name = "Dravarel.Todo HotKey Thread"
        };
        // STA is set only on Windows because SetApartmentState throws on other platforms.
        // IsBackground keeps this thread from holding the process open.
        if (OperatingSystem.IsWindows())
        {
            _thread.SetApartmentState(ApartmentState.STA);
        }
        _thread.Start();

        // 等待线程开始运行
        _threadStarted.Wait();
    }

    /// <summary>
    /// Windows 消息循环，必须在 STA 线程中运行
    /// </summary>
    private void MessageLoop()
    {
        // Must be set, and the queue created, before the signal; StartThreadIfNeeded returns right
        // after Wait and the first post follows.
        _threadId = GetCurrentThreadId();
        PeekMessage(out _, IntPtr.Zero, WmUser, WmUser, PmNoRemove);
        _threadStarted?.Set();

        // GetMessage blocks until a message arrives and returns 0 for WM_QUIT, which ends the
        // loop.
        while (GetMessage(out var msg, IntPtr.Zero, 0, 0) != 0)
        {
            // Only this service's hot key id triggers the callback. The callback runs on this
            // background thread, not the UI thread, and its exceptions are swallowed so the loop
            // keeps running.
            if (msg.message == WmHotKey && (int)msg.wParam == HotKeyId)
            {
                // 执行回调
                try
                {
                    _callback?.Invoke();
                }
                catch (Exception)
                {
                    // 忽略回调异常，防止崩溃
                }
                continue;
            }

            if (msg.message == WmAppExecute)
            {
                var id = (int)msg.wParam;
                // TryRemove makes each queued action run at most once; an id that is no longer in
                // the map is ignored.
                if (_actions.TryRemove(id, out var action))
                {
                    try
                    {
                        action();
                    }
                    catch (Exception)
                    {
                        // 忽略异常
                    }
                }
                continue;
            }

            if (msg.message == WmQuit)
            {
                break;
            }

            // Any other message gets the standard translate-and-dispatch handling.
            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
        }

        // Reached once the loop ends, so the start event is released together with the thread.
        _threadStarted?.Dispose();
        _threadStarted = null;
    }

    /// <summary>
    /// 在热键线程中执行操作
    /// </summary>
    private void InvokeOnHotKeyThread(Action action)
    {
        // Example: the first call gets id 1 and posts wParam 1; MessageLoop casts wParam back to
        // int and removes key 1.
        var id = Interlocked.Increment(ref _actionId);
        _actions[id] = action;

        // If the post fails, for example because the loop thread has exited, the action is removed
        // from the map and never runs, and the caller sees no error.
        if (!PostThreadMessage(_threadId, WmAppExecute, (nuint)id, IntPtr.Zero))
        {
            _actions.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// 解析修饰键字符串
    /// </summary>
    private static uint ParseModifiers(string modifiers)
    {
        uint mods = 0;
        // Blank input means no modifiers, so mods stays 0.
        if (string.IsNullOrWhiteSpace(modifiers))
            return mods;

        // Example: "alt, Shift" gives 0x0001 | 0x0004 = 0x0005. Names are case-insensitive and
        // trimmed, and any other word, such as "Ctrl", adds nothing.
        var parts = modifiers.Split(',');
        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (trimmed.Equals("Control", StringComparison.OrdinalIgnoreCase))
                mods |= ModControl;
            if (trimmed.Equals("Alt", StringComparison.OrdinalIgnoreCase))
                mods |= ModAlt;
            if (trimmed.Equals("Shift", StringComparison.OrdinalIgnoreCase))
                mods |= ModShift;
            if (trimmed.Equals("Windows", StringComparison.OrdinalIgnoreCase))
                mods |= ModWin;
        }

        return mods;
    }

    /// <summary>
    /// 解析按键字符
    /// </summary>
    private static uint ParseKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return 0;

        // Single letters and digits map directly, because Windows virtual-key codes for A–Z and
        // 0–9 equal their uppercase ASCII codes ("q" → 'Q' → 0x51). Any other non-blank key, such
        // as "F5" or "!", falls through to 0x58.
        if (key.Length == 1)
        {
            var c = char.ToUpperInvariant(key[0]);
            if (c >= 'A' && c <= 'Z')
            {
                return (uint)c;
            }
            if (c >= '0' && c <= '9')
            {
                return (uint)c;
            }
        }

        // 默认使用虚拟键码 0x58 (X)
        return 0x58;
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
            return;

        // Set first, so a repeated Dispose returns at once.
        _isDisposed = true;
        try
        {
            // Posts an unregister action. WM_QUIT is posted after it, so the loop runs that action
            // before it quits.
            UnregisterHotKey();
        }
        catch
        {
            // 忽略清理时的异常
        }

        // 发送退出消息终止线程消息循环
        if (_threadId != 0)
        {
            // WM_QUIT makes GetMessage return 0 and ends MessageLoop. The thread is not joined.
            PostThreadMessage(_threadId, WmQuit, UIntPtr.Zero, IntPtr.Zero);
        }
    }
}
