namespace Ixletec.Core;

/// <summary>
/// Decides when a call is over. The call process may survive the
/// call itself, so the detector watches the microphone: a call that
/// had the microphone and no longer does — and isn't audible — is
/// finished once the silence has lasted long enough.
///
/// <para>Pure logic: time arrives as a parameter.</para>
/// </summary>
public sealed class CallEndDetector
{
    /// <summary>
    /// How long a call may sit without its microphone before it's
    /// over, while its window is still open and it may still be
    /// playing. Long enough that a brief microphone release and
    /// re-grant within the same call doesn't end it.
    /// </summary>
    public const double QuietBeforeEnding = 30.0;

    /// <summary>Seconds of continuous mic-off that end the call when the
    /// call's window is gone, or when the app is known to be playing
    /// nothing.</summary>
    public const double QuietAfterWindowClosed = 5.0;

    /// <summary>Seconds of continuous mic-off that end a call whose app
    /// process is gone.</summary>
    public const double QuietAfterQuit = 3.0;

    /// <summary>
    /// Latches true on the first microphone sample and is never reset. One instance serves one
    /// call.
    /// </summary>
    private bool _joined;
    /// <summary>
    /// Marks the start of the current unbroken silent stretch. It is null whenever the mic is in
    /// use, the call is audible, or no join has happened yet.
    /// </summary>
    private DateTimeOffset? _goneSince;

    /// <summary>Feed a sample; true when the silence is sustained enough
    /// to call the meeting over.
    /// <paramref name="appUsesMicrophone"/> — open whenever the meeting
    /// has the microphone. <paramref name="callAudible"/> — the far
    /// side is still talking. <paramref name="windowClosed"/> — the
    /// call's app window is gone from the screen.
    /// <paramref name="appQuit"/> — the call's app process is gone
    /// altogether. <paramref name="appPlaysAudio"/> — false when the
    /// app is known to play nothing, null when unknown.</summary>
    public bool Observe(
        bool appUsesMicrophone, bool callAudible, DateTimeOffset now,
        bool windowClosed = false, bool appQuit = false,
        bool? appPlaysAudio = null)
    {
        // The join is recorded before the check below, so the sample that joins also resets the
        // silence clock.
        if (appUsesMicrophone) _joined = true;

        // A call that never touched the microphone never ends through
        // us — and neither does a call that is still talking.
        if (!_joined || appUsesMicrophone || callAudible)
        {
            _goneSince = null;
            return false;
        }

        // The first silent sample starts the clock at its own time and never ends the call by
        // itself, because the elapsed time is zero against any positive tail.
        var since = _goneSince ?? now;
        _goneSince = since;

        // A quit app outranks a closed window, whatever the audio says. The app counts as silent
        // only when appPlaysAudio is explicitly false; null falls back to the 30-second wait.
        var tail = (appQuit, windowClosed, appPlaysAudio)
            switch
            {
                (true, _, _) => QuietAfterQuit,
                (false, true, _) => QuietAfterWindowClosed,
                (false, false, false) => QuietAfterWindowClosed,
                _ => QuietBeforeEnding
            };
        // The comparison is inclusive. Silence from 10:00:00 ends a quit app's call at a sample
        // taken at 10:00:03 or later. The tail is re-chosen on every sample, so a window that
        // closes mid-silence shortens the wait, and the time already elapsed counts toward it.
        return (now - since).TotalSeconds >= tail;
    }
}
