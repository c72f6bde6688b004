/*
 * Declares the user32, kernel32, advapi32 and dwmapi functions, structures and constants the
 * Windows helpers call, with sequential or explicit layouts so each structure marshals with the
 * layout the Win32 API expects. The helpers at the end wrap a few of these calls. Each helper that
 * opens a handle closes it in a finally block, so an early return or an exception never leaks it.
 * HotkeyMonitor uses the hook calls: SetWindowsHookEx, GetMessage, CallNextHookEx,
 * GetCurrentThreadId and PostThreadMessage.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Ixletec.Windows;

/// <summary>The Win32 calls, structures and constants the Windows helpers use, with the few
/// helpers built on them.</summary>
internal static class Native
{
    public const uint CF_UNICODETEXT = 13;
    public const uint GMEM_MOVEABLE = 0x0002;
    public const uint TH32CS_SNAPPROCESS = 0x00000002;
    /// <summary>
    /// A low-level keyboard hook installed with thread id 0 is called through the message loop of
    /// the thread that installed it, which is why HotkeyMonitor pumps GetMessage on its own thread.
    /// </summary>
    public const int WH_KEYBOARD_LL = 13;
    /// <summary>
    /// Posting this makes GetMessage return 0, which ends HotkeyMonitor's message loop and lets it
    /// unhook.
    /// </summary>
    public const uint WM_QUIT = 0x0012;
    /// <summary>
    /// ProcessPath and IsElevated both open processes with only this access right.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    /// <summary>
    /// The TOKEN_INFORMATION_CLASS value whose answer is a single DWORD, so IsElevated reads it
    /// straight into an int.
    /// </summary>
    private const int TokenElevation = 20;

    public delegate bool EnumWindowsProc(nint window, nint parameter);
    /// <summary>
    /// The message argument carries the WM_ keyboard message, and data points at a KBDLLHOOKSTRUCT
    /// whose first field is the virtual-key code.
    /// </summary>
    public delegate nint LowLevelKeyboardProc(int code, nint message, nint data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PROCESSENTRY32
    {
        /// <summary>
        /// Must hold the structure's marshalled size before Process32First, or the call fails.
        /// </summary>
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        /// <summary>
        /// Pointer-sized, so the fields after it sit at the offsets Windows uses in both 32-bit and
        /// 64-bit processes.
        /// </summary>
        public nuint th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        /// <summary>
        /// A fixed inline buffer of 260 UTF-16 characters, which matches the W entry points
        /// declared below.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GUITHREADINFO
    {
        /// <summary>
        /// Must hold the structure's size before GetGUIThreadInfo is called.
        /// </summary>
        public int cbSize;
        public uint flags;
        public nint hwndActive;
        public nint hwndFocus;
        public nint hwndCapture;
        public nint hwndMenuOwner;
        public nint hwndMoveSize;
        public nint hwndCaret;
        /// <summary>
        /// These four ints take the place of the caret RECT and have the same layout.
        /// </summary>
        public int caretLeft, caretTop, caretRight, caretBottom;
    }

    /// <summary>One keyboard event for <see cref="SendInput"/>. The mouse member is there only
    /// so the union, and so the structure, has the size Windows checks for.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        /// <summary>
        /// Both members start at offset 0, so the union is as large as its larger member.
        /// </summary>
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam, lParam;
        public uint time;
        public int x, y;
    }

    // Windows and focus
    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] public static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLength(nint window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint window, StringBuilder text, int capacity);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint window, out uint pid);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool GetGUIThreadInfo(uint threadId, ref GUITHREADINFO info);
    /// <summary>
    /// Returns an HRESULT; size is the byte size of value, which is four here.
    /// </summary>
    [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);

    // Processes
    [DllImport("kernel32.dll", SetLastError = true)] public static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);
    /// <summary>
    /// The W entry points are bound by name, so PROCESSENTRY32's string marshals as UTF-16.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "Process32FirstW")] public static extern bool Process32First(nint snapshot, ref PROCESSENTRY32 entry);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "Process32NextW")] public static extern bool Process32Next(nint snapshot, ref PROCESSENTRY32 entry);
    [DllImport("kernel32.dll")] public static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")] private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder path, ref int size);
    [DllImport("advapi32.dll")] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll")] private static extern bool GetTokenInformation(nint token, int infoClass, out int info, int size, out int returned);

    // Clipboard and memory
    [DllImport("user32.dll")] public static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")] public static extern bool CloseClipboard();
    [DllImport("user32.dll")] public static extern bool EmptyClipboard();
    [DllImport("user32.dll")] public static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll")] public static extern nint SetClipboardData(uint format, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterClipboardFormatW")] public static extern uint RegisterClipboardFormat(string name);
    [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();
    [DllImport("kernel32.dll")] public static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] public static extern nint GlobalLock(nint memory);
    [DllImport("kernel32.dll")] public static extern bool GlobalUnlock(nint memory);

    // Keyboard
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int key);
    /// <summary>
    /// The size argument is the byte size of one INPUT; the result is how many events were
    /// inserted.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] public static extern uint SendInput(uint count, INPUT[] inputs, int size);
    /// <summary>
    /// SetLastError lets a failed install be read back with Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] public static extern nint SetWindowsHookEx(int hook, LowLevelKeyboardProc callback, nint module, uint threadId);
    [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] public static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    /// <summary>
    /// Returns a positive value for a message, 0 for WM_QUIT and -1 on error; a loop that runs
    /// while the result is above 0 ends on both quit and error.
    /// </summary>
    [DllImport("user32.dll")] public static extern int GetMessage(out MSG message, nint window, uint first, uint last);
    [DllImport("user32.dll")] public static extern bool PostThreadMessage(uint threadId, uint message, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandle(string? name);
    [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();

    /// <summary>The title bar text of a window; empty when it has none.</summary>
    public static string WindowTitle(nint window)
    {
        // The length leaves out the terminating null. It is also 0 when the call fails, so both
        // cases give an empty string.
        int length = GetWindowTextLength(window);
        if (length == 0) return "";
        // One extra character for the terminating null; GetWindowText copies at most capacity
        // minus one characters.
        StringBuilder text = new(length + 1);
        GetWindowText(window, text, text.Capacity);
        return text.ToString();
    }

    /// <summary>The full path of a process's executable, or null when the process cannot be
    /// opened.</summary>
    public static string? ProcessPath(uint pid)
    {
        nint process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process == IntPtr.Zero) return null;
        try
        {
            // size goes in as the buffer length in characters and comes back as the count written.
            // A path that does not fit makes the call fail, which yields null.
            StringBuilder path = new(1024);
            int size = path.Capacity;
            return QueryFullProcessImageName(process, 0, path, ref size) ? path.ToString() : null;
        }
        finally { CloseHandle(process); }
    }

    /// <summary>Whether a process runs with an elevated (administrator) token. A process whose
    /// token cannot be read counts as not elevated.</summary>
    public static bool IsElevated(uint pid)
    {
        // With no handle there is no token to read, so the process counts as not elevated.
        nint process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process == IntPtr.Zero) return false;
        try
        {
            if (!OpenProcessToken(process, TokenQuery, out nint token)) return false;
            // TOKEN_ELEVATION holds only TokenIsElevated, and any nonzero value means elevated.
            // The token is closed here, before the process handle in the outer finally.
            try { return GetTokenInformation(token, TokenElevation, out int elevated, sizeof(int), out _) && elevated != 0; }
            finally { CloseHandle(token); }
        }
        finally { CloseHandle(process); }
    }

    /// <summary>
    /// Checks this process by its own id, with the same rule that a token that cannot be read
    /// counts as not elevated.
    /// </summary>
    public static bool SelfIsElevated() => IsElevated((uint)Environment.ProcessId);

    /// <summary>A virtual-key press or release for <see cref="SendInput"/>.</summary>
    public static INPUT Key(ushort key, bool release) => new()
    {
        type = 1,   // INPUT_KEYBOARD
        u = new InputUnion { ki = new KEYBDINPUT { wVk = key, dwFlags = release ? 0x0002u : 0 } },   // KEYEVENTF_KEYUP
    };
}
