/*
 * Opens the clipboard with a short retry loop, then reads or writes Unicode text while holding it,
 * and closes it in a finally on every path where opening succeeded. A write empties the clipboard
 * first, then places a null-terminated UTF-16 copy in moveable global memory, and can add extra
 * registered formats that each hold the value zero.
 */
using System.Runtime.InteropServices;

namespace Ixletec.Windows;

/// <summary>Minimal plain-text clipboard access through the Win32 API.</summary>
public static class Clipboard
{
    // https://learn.microsoft.com/en-us/windows/win32/dataxchg/clipboard-formats
    private static readonly uint ExcludeFromHistory = Native.RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing");
    /// <summary>
    /// Registered by name once, at type initialisation; SetText writes a four-byte zero under this
    /// format and the next one.
    /// </summary>
    private static readonly uint CanIncludeInHistory = Native.RegisterClipboardFormat("CanIncludeInClipboardHistory");
    private static readonly uint CanUploadToCloud = Native.RegisterClipboardFormat("CanUploadToCloudClipboard");

    private static bool Open()
    {
        // At most ten attempts with a 20 ms pause after each failure, so a busy clipboard gives up
        // after about 200 ms.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            if (Native.OpenClipboard(IntPtr.Zero)) return true;
            Thread.Sleep(20);   // another app has it open
        }
        return false;
    }

    public static string? GetText()
    {
        // Null means either a busy clipboard or no text on it, and callers cannot tell the two
        // apart.
        if (!Open()) return null;
        try
        {
            nint handle = Native.GetClipboardData(Native.CF_UNICODETEXT);
            if (handle == IntPtr.Zero) return null;
            nint ptr = Native.GlobalLock(handle);
            // Reads up to the first null character.
            try { return ptr == IntPtr.Zero ? null : Marshal.PtrToStringUni(ptr); }
            finally { Native.GlobalUnlock(handle); }
        }
        finally { Native.CloseClipboard(); }
    }

    public static void SetText(string text, bool excludeFromHistory = false)
    {
        // Unlike GetText and Clear, writing throws rather than failing quietly.
        if (!Open()) throw new IOException("The clipboard is in use by another application.");
        try
        {
            Native.EmptyClipboard();
            // "ab" becomes 6 bytes: two characters plus the terminator, two bytes each.
            SetData(Native.CF_UNICODETEXT, System.Text.Encoding.Unicode.GetBytes(text + "\0"));

            // Keep a pasted transcript out of Win+V history and cloud sync
            if (excludeFromHistory)
            {
                // GetBytes(0) yields four zero bytes.
                SetData(CanIncludeInHistory, BitConverter.GetBytes(0));
                SetData(CanUploadToCloud, BitConverter.GetBytes(0));
            }
        }
        finally { Native.CloseClipboard(); }
    }

    public static void Clear()
    {
        // A busy clipboard leaves the contents untouched, without error.
        if (!Open()) return;
        try { Native.EmptyClipboard(); }
        finally { Native.CloseClipboard(); }
    }

    private static void SetData(uint format, byte[] bytes)
    {
        // SetClipboardData takes ownership of this handle
        nint handle = Native.GlobalAlloc(Native.GMEM_MOVEABLE, (nuint)bytes.Length);
        nint ptr = Native.GlobalLock(handle);
        Marshal.Copy(bytes, 0, ptr, bytes.Length);
        Native.GlobalUnlock(handle);
        Native.SetClipboardData(format, handle);
    }
}
