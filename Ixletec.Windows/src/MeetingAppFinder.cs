using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Ixletec.Core;
using static Ixletec.Core.MeetingAppRanker;
using static Ixletec.Windows.Native;

namespace Ixletec.Windows;

/// <summary>
/// Grouping, filtering and ranking of executables happen in Core; this class only gathers what the
/// shell can see about windows, processes and audio.
/// </summary>
public static class MeetingAppFinder
{
    private const uint GwOwner = 4;
    private const int DwmaCloaked = 14;

    /// <summary>The windows visible right now, grouped by the process they belong to.
    /// Owned windows and windows without a title are left out.</summary>
    public static Dictionary<uint, List<string>> WindowTitles()
    {
        var titles = new Dictionary<uint, List<string>>();
        EnumWindows((window, _) =>
        {
            if (!IsWindowVisible(window)
                || GetWindow(window, GwOwner) != System.IntPtr.Zero)
                return true;
            // A window Windows is cloaking is not really on screen.
            if (DwmGetWindowAttribute(window, DwmaCloaked, out var cloaked, sizeof(int)) == 0 && cloaked != 0)
                return true;
            var title = WindowTitle(window);
            if (title.Length == 0) return true;
            GetWindowThreadProcessId(window, out var pid);
            // Windows are keyed by the process that owns them, so one application with many
            // processes spreads its titles over several keys until Candidates gathers them by
            // root.
            if (!titles.TryGetValue(pid, out var list)) titles[pid] = list = new();
            list.Add(title);
            return true;
        }, System.IntPtr.Zero);
        return titles;
    }

    /// <summary>
    /// The meeting applications running on this computer, best answer first.
    ///
    /// Which executables are meeting applications or browsers, and the order to offer them
    /// in, belong to Core. What is decided here is what the shell can see — the processes
    /// with windows open right now, and whether they are playing audio.
    /// </summary>
    public static List<MeetingWindow> Candidates(bool playingOnly = false)
    {
        // Everything we ask of a process below is asked once here.
        var snapshot = ProcessTree.Snapshot();
        var titles = WindowTitles();
        var playing = AudioDevices.ProcessesPlayingAudio();
        var running = new List<Application>();
        // An application is made of many processes; what is offered is the application as a
        // whole — its root process, with the windows of its whole tree.
        foreach (var rootPid in titles.Keys.Select(pid => ProcessTree.Root(pid, snapshot)).Distinct())
        {
            // A root found from the window map may have exited before the snapshot was taken, so
            // it is skipped rather than looked up again.
            var root = snapshot.FirstOrDefault(e => e.Pid == rootPid);
            if (root is null)
                continue;
            var exe = root.Executable;
            if (!MeetingExecutables.ContainsKey(exe) && !IsBrowser(exe))
                continue;
            var tree = ProcessTree.Descendants(rootPid, snapshot);
            // A process in the tree with no visible titled window adds nothing, so an application
            // can be offered with an empty window list.
            var windows = tree.SelectMany(p => titles.GetValueOrDefault(p) ?? []).ToList();
            // When the full path cannot be read, the bare executable name stands in, and both
            // NameOf and the microphone check then work from that.
            var path = Native.ProcessPath(rootPid) ?? exe;
            running.Add(new Application(exe, NameOf(path, exe), (int)rootPid, path, windows,
                tree.Overlaps(playing)));
        }
        return Rank(running, playingOnly);
    }

    /// <summary>
    /// What an application calls itself, from its file's description when there is a short
    /// one; otherwise the executable gives the name.
    /// </summary>
    private static string NameOf(string path, string exe)
    {
        try
        {
            var declared = FileVersionInfo.GetVersionInfo(path).FileDescription;
            // A long description is more often a sentence than a name, so anything over 40
            // characters falls back to the executable.
            if (!string.IsNullOrWhiteSpace(declared) && declared.Length <= 40)
                return declared.Trim();
        }
        catch (System.Exception) { }
        return exe;
    }

    /// <summary>
    /// Whether a meeting application is using the microphone, or a test call is being fed in.
    /// </summary>
    public static bool IsUsingMicrophone(MeetingWindow meeting) =>
        MicrophoneUsage.IsInUse(meeting.ExecutablePath)
        || TestAudioFeed.IsActive("IXLETEC_TEST_CALL_AUDIO");

    private sealed record Proc(uint Pid, string Path, string Executable);

    public static bool IsPlayingAudio(int pid) => ProcessTree.Descendants((uint)pid).Overlaps(AudioDevices.ProcessesPlayingAudio());

    /// <summary>Whether a meeting has ended by its process going away.</summary>
    public static bool HasQuit(int pid) => !ProcessTree.IsRunning((uint)pid);

    /// <summary>
    /// Whether a meeting's window is gone: its process has quit, or its process tree still
    /// shows windows but none of them carries the meeting's title.
    /// </summary>
    public static bool WindowClosed(string title, int pid)
    {
        // A process that has quit counts as closed without enumerating windows.
        if (HasQuit(pid)) return true;
        var tree = ProcessTree.Descendants((uint)pid);
        var open = WindowTitles().Where(t => tree.Contains(t.Key)).SelectMany(t => t.Value).ToList();
        // A tree showing no windows at all, for example while minimised to the tray, is not taken
        // as closed; an empty title never counts as closed either.
        return title.Length > 0 && open.Count > 0 && !open.Contains(title);
    }

    /// <summary>A meeting application that is using the microphone right now, if one exists.</summary>
    public static MeetingWindow CallInProgress() => Candidates().FirstOrDefault(IsUsingMicrophone);
}
