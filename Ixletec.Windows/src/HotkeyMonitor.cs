using System.ComponentModel;
using System.Runtime.InteropServices;
using Ixletec.Core;

namespace Ixletec.Windows;

/// <summary>
/// Watches the keyboard through a low-level hook for the dictation key being held and let go.
///
/// <para>The hook runs on a thread of its own, so a busy window never holds up the keyboard;
/// every event is handed to the dispatcher given at construction. Keys are only watched, never
/// swallowed, so the trigger keeps working as a modifier (AltGr still types @).</para>
/// </summary>
public sealed class HotkeyMonitor
{
    private const int EscapeKey = 0x1B, ScrollLock = 0x91, LeftWin = 0x5B, RightWin = 0x5C;
    private const int LeftControl = 0xA2, RightControl = 0xA3, RightAlt = 0xA5;

    private readonly Action<Action> _dispatch;
    // Kept in a field so the collector does not free the callback Windows holds.
    private readonly Native.LowLevelKeyboardProc _callback;
    private readonly HashSet<int> _down = [];
    private Thread? _thread;
    private uint _threadId;
    private bool _held, _chorded;

    public HotkeyMonitor(HotkeyTrigger trigger, Action<Action> dispatch)
    {
        Trigger = trigger;
        _dispatch = dispatch;
        _callback = OnKey;
    }

    /// <summary>The trigger went down.</summary>
    public event Action? Pressed;
    /// <summary>The trigger was let go.</summary>
    public event Action? Released;
    /// <summary>Escape was pressed.</summary>
    public event Action? Escape;
    /// <summary>Another key went down while the trigger was held: the trigger was used as a
    /// modifier. Raised once per hold.</summary>
    public event Action? Chord;

    public HotkeyTrigger Trigger { get; private set; }

    public void SetTrigger(HotkeyTrigger trigger) => Trigger = trigger;

    /// <summary>Installs the hook. Throws when Windows refuses it.</summary>
    public void Start()
    {
        if (_thread is not null) return;
        nint hook = 0;
        int error = 0;
        using ManualResetEventSlim installed = new();
        Thread thread = new(() =>
        {
            _threadId = Native.GetCurrentThreadId();
            hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, _callback, Native.GetModuleHandle(null), 0);
            if (hook == IntPtr.Zero) error = Marshal.GetLastWin32Error();
            installed.Set();
            if (hook == IntPtr.Zero) return;
            // The hook is called from this thread's message loop, which runs until Stop posts WM_QUIT.
            while (Native.GetMessage(out _, IntPtr.Zero, 0, 0) > 0) { }
            Native.UnhookWindowsHookEx(hook);
        }) { IsBackground = true, Name = "Ixletec hotkey" };
        thread.Start();
        installed.Wait();
        if (hook == IntPtr.Zero)
            throw new InvalidOperationException("The dictation key cannot be watched: " + new Win32Exception(error).Message);
        _thread = thread;
    }

    public void Stop()
    {
        Thread? thread = _thread;
        _thread = null;
        if (thread is null) return;
        Native.PostThreadMessage(_threadId, Native.WM_QUIT, 0, 0);
        thread.Join();
        // Keys let go while nothing was watching are never reported, so the next start begins clean.
        _down.Clear();
        _held = false;
    }

    private nint OnKey(int code, nint message, nint data)
    {
        if (code >= 0)
        {
            int key = Marshal.ReadInt32(data);   // KBDLLHOOKSTRUCT.vkCode
            bool down = message is 0x0100 or 0x0104;   // WM_KEYDOWN, WM_SYSKEYDOWN
            bool repeat = down && !_down.Add(key);
            if (!down) _down.Remove(key);

            bool held = Trigger switch
            {
                HotkeyTrigger.RightControl => _down.Contains(RightControl),
                HotkeyTrigger.RightAlt => _down.Contains(RightAlt),
                HotkeyTrigger.CtrlWin => (_down.Contains(LeftControl) || _down.Contains(RightControl))
                                         && (_down.Contains(LeftWin) || _down.Contains(RightWin)),
                _ => _down.Contains(ScrollLock),
            };

            if (held && !_held) { _held = true; _chorded = false; Raise(Pressed); }
            else if (!held && _held) { _held = false; Raise(Released); }
            else if (down && !repeat && key == EscapeKey) Raise(Escape);
            // Modifiers alone are no shortcut yet; AltGr also sends a Left Ctrl of its own.
            else if (down && !repeat && _held && !_chorded && !IsModifier(key)) { _chorded = true; Raise(Chord); }
        }
        return Native.CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    private static bool IsModifier(int key) => key is >= 0x10 and <= 0x12 or >= 0xA0 and <= 0xA5 or LeftWin or RightWin;

    private void Raise(Action? handler)
    {
        if (handler is not null) _dispatch(handler);
    }
}
