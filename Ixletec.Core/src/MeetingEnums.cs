using System.Linq;

namespace Ixletec.Core
{
    /// Meeting-note identifiers shared by recording, persistence, ingress and
    /// the native shells.
    public static class MeetingIds
    {
        /// <summary>
        /// Speaker id reserved for the person running Ixletec, kept apart from ids the speaker
        /// separation assigns to other voices.
        /// </summary>
        public const string LocalUserSpeakerId = "LOCAL_USER";
    }
    /// <summary>
    /// Lifecycle of a meeting row; the meetings table stores the status as text, so renaming a
    /// member changes what is written and read back.
    /// </summary>
    public enum MeetingStatus
    {
        Recording,
        Interrupted,
        /// <summary>
        /// Processing jobs are resumed per meeting from processing_jobs, so a meeting in this state
        /// may still have pending, running or retry jobs.
        /// </summary>
        Processing,
        Complete,
    }
    /// What someone was in. Online covers every call, so the client is not a
    /// meeting concept at all - it was unreadable for a user and told the model
    /// nothing it could use. Where the audio came from does matter, because it
    /// decides whose text Ixletec holds a transcript of, so it is detected from
    /// the window that was open rather than guessed from the name, and lands
    /// in the audit log instead of on the note.
    public enum MeetingMode
    {
        Online,
        InPerson,
    }

    /// The identity of the client in the audit log. Typed, because it lands in
    /// the log as one of a closed set of values rather than as text a user can
    /// change. The catalogue still carries a human name, both for the detail
    /// screen and for the summary's `app:` line - but the log stores `Id`, so a
    /// retitled client does not orphan every note recorded under the old title.
    public enum MeetingPlatform
    {
        GoogleMeet,
        Zoom,
        Teams,
        Webex,
        Slack,
        Discord,
        Other,
    }
}
