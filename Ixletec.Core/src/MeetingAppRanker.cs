namespace Ixletec.Core;

/// <summary>
/// Picks the process that is *actually* the meeting app.
///
/// <para>Candidates are native meeting clients, known by their
/// process name, and browsers, which can carry a web meeting in a
/// tab. Each candidate keeps its PID, so the caller reaches exactly
/// the process that was ranked rather than looking it up again by
/// name.</para>
///
/// <para>Absence is explicit: no candidate yields an <i>empty</i>
/// list, never a dummy entry.</para>
/// </summary>
public static class MeetingAppRanker
{
    /// <summary>
    /// Native meeting clients, keyed by process name
    /// (case-insensitive).
    /// </summary>
    public static readonly Dictionary<string, MeetingPlatform> MeetingExecutables =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["zoom"] = MeetingPlatform.Zoom,
            ["ms-teams"] = MeetingPlatform.Teams,
            ["teams"] = MeetingPlatform.Teams,
            ["webex"] = MeetingPlatform.Webex,
            ["ciscocollabhost"] = MeetingPlatform.Webex,
            ["webexmta"] = MeetingPlatform.Webex,
            ["atmgr"] = MeetingPlatform.Webex,
            ["slack"] = MeetingPlatform.Slack,
            ["discord"] = MeetingPlatform.Discord,
        };

    /// <summary>
    /// Browsers that can carry a web meeting. They can also be an
    /// ordinary day's browsing, so being one of them alone isn't
    /// enough — it needs a meeting title, or to be the only playing
    /// process of its browser.
    /// </summary>
    public static readonly HashSet<string> BrowserExecutables =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "chrome",
            "msedge",
            "brave",
            "firefox",
            "opera",
            "opera_gx",
            "vivaldi",
            "arc",
            "chromium",
        };

    /// <summary>
    /// Whether <paramref name="executable"/> is a web-capable
    /// browser.
    /// </summary>
    public static bool IsBrowser(string executable)
        => BrowserExecutables.Contains(executable);

    /// <summary>One live process, as it is fed to the ranker.</summary>
    /// <param name="Executable">short process name, no
    /// extension</param>
    /// <param name="Name">main-window title, or the process
    /// name</param>
    /// <param name="Pid">the process id</param>
    /// <param name="Path">full executable path; empty when it cannot
    /// be read</param>
    /// <param name="WindowTitles">every visible top-level window
    /// title enumerated for the PID; empty when the process owns
    /// none</param>
    /// <param name="IsPlayingAudio">whether the process is playing
    /// audio</param>
    public sealed record Application(
        string Executable,
        string Name,
        int Pid,
        string Path,
        List<string> WindowTitles,
        bool IsPlayingAudio);

    /// <summary>
    /// The ranked meeting candidates.
    ///
    /// <para>A native meeting app always counts. A browser counts when
    /// one of its window titles or its main-window title classifies as
    /// a meeting (<see cref="MeetWindowFinder.Classify"/>), or when it
    /// is playing audio and is the only playing process of that
    /// browser. Sharing notices never serve as the meeting title.</para>
    ///
    /// <para>Playing candidates rank first; among those equal on that,
    /// candidates with a positive signal — an executable mapping or a
    /// meeting title — rank above the rest.</para>
    ///
    /// <para>With <paramref name="playingOnly"/>, only processes that
    /// are playing audio are considered at all.</para>
    /// </summary>
    public static List<MeetingWindow> Rank(
        IEnumerable<Application> applications, bool playingOnly = false)
    {
        // Materialise once, because the sequence is walked twice: once for the playing counts and
        // once for judging.
        var all = applications.ToList();
        // How many playing processes each browser has: audio follows
        // the tab, so a lone playing process is the one carrying the
        // sound, while several leave it undecided.
        var playingByBrowser = all
            .Where(a => IsBrowser(a.Executable) && a.IsPlayingAudio)
            .GroupBy(a => a.Executable.ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.Count());

        // (Window, playing, titled): titled means a positive signal —
        // an executable mapping or a title that reads as a meeting.
        var judged = new List<(MeetingWindow Window, bool Playing, bool Titled)>();

        // Input order is kept among candidates that rank equal, because OrderBy is a stable sort.
        foreach (var a in all)
        {
            // Executable lookup ignores case. A native client is mapped even when it is not
            // playing and has no meeting title.
            var mapped = MeetingExecutables.TryGetValue(a.Executable, out var p) ? (MeetingPlatform?)p : null;
            var isBrowser = IsBrowser(a.Executable);

            // Processes that are neither a known client nor a browser are dropped before any title
            // work.
            if (mapped is null && !isBrowser) continue;
            // In playing-only mode a silent process is dropped even if it is a known client.
            if (playingOnly && !a.IsPlayingAudio) continue;

            // The process's meeting title: the first window whose
            // title classifies as a call AND isn't a sharing notice.
            string? signal = a.WindowTitles.FirstOrDefault(t =>
                MeetWindowFinder.Classify(t) is not null
                && !MeetWindowFinder.IsSharingNotice(t));

            // The main-window title is the fallback signal when no window title classifies.
            var nameKind = MeetWindowFinder.Classify(a.Name);

            // The displayed title is chosen in this order: the meeting title, then a meeting-like
            // main name, then the first non-notice window, then the main name. For example,
            // windows ["x is sharing", "Inbox"] with name "chrome" give "Inbox".
            var title = signal
                ?? (nameKind is not null
                    ? a.Name
                    : a.WindowTitles.FirstOrDefault(t => !MeetWindowFinder.IsSharingNotice(t)) ?? a.Name);

            // The executable mapping outranks any title. A Zoom process whose window reads as a
            // Meet code is still filed as Zoom.
            var titleKind = mapped
                ?? (signal is null ? null : MeetWindowFinder.Classify(signal))
                ?? nameKind;

            // A browser with no meeting title qualifies only as its browser's single playing
            // process. With two playing Chrome processes, neither qualifies this way.
            if (mapped is not null || titleKind is not null
                || (a.IsPlayingAudio
                    && playingByBrowser.GetValueOrDefault(a.Executable.ToLowerInvariant()) == 1))
            {
                // A browser kept only for being the lone player gets platform Other and Titled
                // false. This puts it below signalled candidates that are also playing.
                judged.Add((
                    new MeetingWindow(title, a.Name, titleKind ?? MeetingPlatform.Other, a.Pid, a.Path, a.IsPlayingAudio),
                    a.IsPlayingAudio,
                    mapped is not null || signal is not null || nameKind is not null));
            }
        }

        // Playing first: among the candidates the one *making a sound*
        // is the call. Then the positively signalled ones.
        return judged
            .OrderByDescending(j => j.Playing)
            .ThenByDescending(j => j.Titled)
            .Select(j => j.Window)
            .ToList();
    }
}
