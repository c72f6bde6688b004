using System.Collections.Generic;
using System.Linq;

namespace Ixletec.Core;

/// <summary>
/// What the meeting watcher should do on one check of the microphone, and why.
///
/// The order the checks are made in decides which reason wins when several apply.
/// </summary>
public static class MeetingWatcherRules
{
    /// <summary>
    /// Each check returns at once, so earlier checks mask later ones; reordering changes which
    /// reason is reported.
    /// </summary>
    public static Decision Decide(
        bool watching,
        bool microphoneInUse,
        double busyFor,
        double settleDelay,
        bool selfRecording,
        bool pending,
        IReadOnlyList<MeetingWindow> candidates,
        bool answered)
    {
        // Watching off wins over everything, even an open microphone or a showing prompt.
        if (!watching) return new Decision.NotWatching();

        // The microphone is what a meeting is to us. A call that happens without
        // the microphone being in use is not offered.
        if (!microphoneInUse) return new Decision.MicrophoneIdle();

        // Ixletec's own transcription is the one microphone user that is never a
        // meeting.
        if (selfRecording) return new Decision.RecordingOurselves();

        // Give the way into a call time to turn from a microphone opening into a call.
        if (busyFor < settleDelay) return new Decision.StillSettling();

        // Checked before answered, so while a prompt is showing that reason wins even for a call
        // already answered.
        if (pending) return new Decision.AlreadyPending();

        // Once answered the microphone staying open still reads as a call, and
        // asking again about the same one is not wanted.
        if (answered) return new Decision.AlreadyAnswered();

        // Only the first candidate is offered; an empty list means no meeting application, not an
        // idle microphone.
        if (candidates.Count > 0) return new Decision.Prompt(candidates[0]);
        return new Decision.NoMeetingApp();
    }

    /// <summary>The call has ended: the microphone has been idle for at least <paramref name="after"/> seconds.</summary>
    public static bool CallEnded(System.DateTimeOffset? idleSince, System.DateTimeOffset now, double after) =>
        idleSince is { } since && (now - since).TotalSeconds >= after;

    /// <summary>
    /// One decision, with the reason for it carried as data.
    /// </summary>
    public abstract record Decision
    {
        /// <summary>
        /// The switch has no arm for AlreadyAnswered; it falls to the discard, so any new subtype
        /// added without its own arm will also read as "already answered".
        /// </summary>
        public string Reason => this switch
        {
            NotWatching => "not watching",
            MicrophoneIdle => "no microphone is in use",
            StillSettling => "microphone has not been busy long enough",
            RecordingOurselves => "Ixletec is using the microphone itself",
            Prompt assessment => $"meeting detected: {assessment.Meeting.Title}",
            AlreadyPending => "a prompt is already showing",
            NoMeetingApp => "no meeting application is running",
            _ => "this call was already answered",
        };

        public sealed record Prompt(MeetingWindow Meeting) : Decision;
        public sealed record NotWatching : Decision;
        public sealed record MicrophoneIdle : Decision;
        public sealed record StillSettling : Decision;
        public sealed record RecordingOurselves : Decision;
        public sealed record AlreadyPending : Decision;
        public sealed record NoMeetingApp : Decision;
        public sealed record AlreadyAnswered : Decision;
    }
}
