using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Ixletec.Windows;

/// <summary>Pastes text into the field that has focus by way of the clipboard and a
/// simulated Ctrl+V, then puts the previous clipboard text back unless something
/// else has used the clipboard in the meantime.</summary>
public sealed class TextInjector
{
    private readonly TimeSpan _restoreDelay;

    public TextInjector(TimeSpan? restoreDelay = null)
    {
        _restoreDelay = restoreDelay ?? TimeSpan.FromMilliseconds(400);
    }

    /// <param name="target">The field that held focus when the speech began.</param>
    public void Inject(string text, Target? target)
    {
        if (text.Length == 0) return;

        // Null here means no text on the clipboard or the clipboard could not be opened; either
        // way the restore clears it.
        string? saved = Clipboard.GetText();
        // The clipboard is set before the focus check, so every failure below still leaves the
        // text ready to paste by hand.
        Clipboard.SetText(text, excludeFromHistory: true);
        // The sequence number after our own write marks the clipboard as ours; any later change by
        // another app alters it.
        uint ours = Native.GetClipboardSequenceNumber();

        Target? now = Target.Foreground();
        if (target is null || now is null || !target.Matches(now))
            throw new InjectException($"The input field changed or could not be verified " +
                                      $"({target?.Name ?? "the original field"} → {now?.Name ?? "an unknown field"}). " +
                                      "The text was copied to the clipboard instead of pasted.");
        // Windows blocks simulated input from a non-elevated process into an elevated one, so this
        // fails early with a useful message.
        if (Native.IsElevated(now.Pid) && !Native.SelfIsElevated())
            throw new InjectException($"{now.Name} runs as administrator, so Windows does not let other apps " +
                                      "paste into it. The text is on the clipboard — press Ctrl+V.");

        if (!SendCtrlV())
            throw new InjectException("Text was copied, but Windows could not send the paste keystroke.");

        Log.File($"injected {text.Length} characters into {now.Name}");

        // Only put the previous clipboard back if nothing else has used it
        _ = Task.Delay(_restoreDelay).ContinueWith(_ =>
        {
            // If anything has written the clipboard since our write, that newer content wins and
            // nothing is restored.
            if (Native.GetClipboardSequenceNumber() != ours) return;
            if (saved is null) Clipboard.Clear();
            else Clipboard.SetText(saved, excludeFromHistory: true);
        });
    }

    private static bool SendCtrlV()
    {
        List<Native.INPUT> inputs = [];

        // Release any Shift, Alt or Windows key still held from the hotkey, or the
        // paste would arrive as another shortcut such as Ctrl+Shift+V.
        foreach (ushort key in new ushort[] { 0x10, 0x12, 0x5B, 0x5C })
            if ((Native.GetAsyncKeyState(key) & 0x8000) != 0)
                inputs.Add(Native.Key(key, release: true));

        inputs.Add(Native.Key(0x11, release: false));          // ctrl down
        inputs.Add(Native.Key(0x56, release: false));          // v down
        inputs.Add(Native.Key(0x56, release: true));           // v up
        inputs.Add(Native.Key(0x11, release: true));           // ctrl up
        Native.INPUT[] all = inputs.ToArray();
        // SendInput returns how many events it inserted; fewer than requested counts as failure.
        return Native.SendInput((uint)all.Length, all, Marshal.SizeOf<Native.INPUT>()) == all.Length;
    }

    public sealed class InjectException : Exception
    {
        public InjectException(string message) : base(message) { }
    }

    /// <summary>The window and focused control that text is meant for.</summary>
    public sealed record Target(nint Window, nint Focus, uint Pid, string Name, string? ExecutableName)
    {
        public static Target? Foreground()
        {
            nint window = Native.GetForegroundWindow();
            if (window == IntPtr.Zero) return null;

            uint pid;
            uint threadId = Native.GetWindowThreadProcessId(window, out pid);

            Native.GUITHREADINFO info = new() { cbSize = Marshal.SizeOf<Native.GUITHREADINFO>() };
            // Without the focused control, Focus is zero, and Matches then compares only process
            // and window.
            nint focus = Native.GetGUIThreadInfo(threadId, ref info) ? info.hwndFocus : IntPtr.Zero;

            string? path = Native.ProcessPath(pid);
            string? exe = path is null ? null : Path.GetFileNameWithoutExtension(path);
            return new Target(window, focus, pid, FriendlyName(path, exe, window), exe);
        }

        /// <summary>The same process and window we started in. The focused control
        /// only has to match when both sides know which one it is.</summary>
        public bool Matches(Target other)
            => Pid == other.Pid && Window == other.Window &&
               (Focus == IntPtr.Zero || other.Focus == IntPtr.Zero || Focus == other.Focus);

        private static string FriendlyName(string? path, string? exe, nint window)
        {
            if (path is not null)
            {
                try
                {
                    string? product = FileVersionInfo.GetVersionInfo(path).FileDescription;
                    // Descriptions over 40 characters are skipped so messages stay short.
                    if (!string.IsNullOrWhiteSpace(product) && product!.Length <= 40)
                        return product.Trim();
                }
                catch { /* no version resource — fall through */ }
            }
            if (exe is not null) return exe;
            string? title = Native.WindowTitle(window);
            return string.IsNullOrEmpty(title) ? "another app" : title;
        }
    }
}
