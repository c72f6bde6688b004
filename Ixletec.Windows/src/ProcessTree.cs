/*
 * Takes a Toolhelp snapshot of all processes as pid, parent pid and executable name, then answers
 * tree questions over it. Descendants walks breadth-first over a parent-to-children lookup. Root
 * climbs parents while the executable name stays the same. Both accept an existing snapshot so
 * several queries can share one view, or otherwise take their own.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Ixletec.Windows;

public static class ProcessTree
{
    public sealed record Entry(uint Pid, uint Parent, string Executable);

    public static List<Entry> Snapshot()
    {
        List<Entry> entries = [];
        nint snapshot = Native.CreateToolhelp32Snapshot(Native.TH32CS_SNAPPROCESS, 0);
        // Both a zero handle and -1 count as failure and give an empty list.
        if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1)) return entries;

        try
        {
            // dwSize must be set before the first call, or the enumeration fails.
            Native.PROCESSENTRY32 entry = new() { dwSize = (uint)Marshal.SizeOf<Native.PROCESSENTRY32>() };
            if (!Native.Process32First(snapshot, ref entry)) return entries;

            do
            {
                // "app.exe" is stored as "app", which is the form Root compares.
                entries.Add(new Entry(entry.th32ProcessID, entry.th32ParentProcessID,
                    Path.GetFileNameWithoutExtension(entry.szExeFile)));
            } while (Native.Process32Next(snapshot, ref entry));
        }
        finally
        {
            Native.CloseHandle(snapshot);
        }
        return entries;
    }

    /// <summary>The process and everything it spawned.</summary>
    public static HashSet<uint> Descendants(uint root, List<Entry>? snapshot = null)
    {
        snapshot ??= Snapshot();
        // A parent with no children gives an empty sequence rather than an error.
        ILookup<uint, uint> children = snapshot.ToLookup(e => e.Parent, e => e.Pid);

        // The root is included even when it is missing from the snapshot.
        HashSet<uint> found = [root];
        Queue<uint> pending = new([root]);
        while (pending.Count > 0)
        {
            foreach (uint child in children[pending.Dequeue()])
            {
                // A failed Add skips pids already seen, so a parent cycle cannot loop forever.
                if (child == 0 || !found.Add(child)) continue;   // 0 is "System Idle"
                pending.Enqueue(child);
            }
        }
        return found;
    }

    /// <summary>Walks up through parents running the same executable and returns
    /// the topmost of them, or the process itself when it has no such parent.</summary>
    public static uint Root(uint pid, List<Entry>? snapshot = null)
    {
        snapshot ??= Snapshot();
        Dictionary<uint, Entry> byPid = snapshot.ToDictionary(e => e.Pid);

        // An unknown pid is returned unchanged.
        if (!byPid.TryGetValue(pid, out Entry? current)) return pid;

        HashSet<uint> seen = [];
        // For example, app 100 under app 50 under explorer 10 returns 50; seen stops a cyclic
        // parent chain.
        while (byPid.TryGetValue(current.Parent, out Entry? parent)
               && parent.Executable.Equals(current.Executable, StringComparison.OrdinalIgnoreCase)
               && seen.Add(parent.Pid))
        {
            current = parent;
        }
        return current.Pid;
    }

    public static bool IsRunning(uint pid)
    {
        // Any exception, such as a pid that no longer exists, counts as not running.
        try { using Process p = Process.GetProcessById((int)pid); return !p.HasExited; }
        catch { return false; }
    }
}
