namespace Ixletec.Core;

/// <summary>
/// Decides when a running meeting should end by itself, and how to say that first.
///
/// Two causes: the recording has run for its longest allowed time, and nobody has
/// spoken for the chosen quiet period. Working it out is here rather than in a view
/// model so neither rule needs the app running to check it.
/// </summary>
public static class MeetingAutoStop
{
    /// <summary>Why the recording is about to end.</summary>
    public abstract record Reason
    {
        /// <summary>
        /// Carries the limit that was reached, not the actual quiet time.
        /// </summary>
        public sealed record Silence(double Seconds) : Reason;
        public sealed record MaximumLength : Reason;
    }

    /// <summary>
    /// The longest a recording runs before it is closed on its own.
    ///
    /// Without a ceiling a forgotten recording can grow without bound. Four hours is
    /// past any real meeting.
    /// </summary>
    public const double MaximumLength = 4 * 3600;

    /// <summary>How much warning to give for a stop that is where the user chose it to happen.</summary>
    public const double WarningLead = 60;

    /// <summary>A longer warning for the ceiling, which is where a long one is wanted.</summary>
    public const double MaximumLengthWarningLead = 300;

    /// <summary>
    /// Which limit, if any, has been reached.
    ///
    /// The maximum length always applies — it is the guard against a forgotten recording.
    /// </summary>
    public static Reason? ReasonFor(double elapsed, double quietFor, double? silenceLimit,
        double maximum = MaximumLength) =>
        elapsed >= maximum ? new Reason.MaximumLength()
        : silenceLimit is > 0 && quietFor >= silenceLimit ? new Reason.Silence(silenceLimit.Value)
        : null;

    /// <summary>What to tell somebody about to be cut off, or nothing.</summary>
    public static string? Warning(double elapsed, double quietFor, double? silenceLimit,
        double maximum = MaximumLength)
    {
        // Checked before silence, so near the ceiling the length warning wins, as it does in
        // ReasonFor.
        if (elapsed >= maximum - MaximumLengthWarningLead)
        {
            // Whole minutes are rounded up and never shown below one. For example, 300 s left
            // gives 5, 10 s left gives 1, and any time past the maximum also gives 1.
            var minutes = Math.Max(1, (int)Math.Ceiling((maximum - elapsed) / WarningLead));
            return $"This recording stops in {minutes} minute{(minutes == 1 ? "" : "s")}, at its longest length of {(int)(maximum / 3600)} hours.";
        }

        // A null or zero limit turns the silence stop off. The warning starts one WarningLead
        // before the limit.
        if (silenceLimit is > 0 && quietFor >= silenceLimit.Value - WarningLead)
        {
            // Minutes are truncated. For example, 570 s of quiet reads as 9 minutes.
            return $"Nobody has been heard for {(int)(quietFor / WarningLead)} minutes — the recording stops in a minute unless somebody speaks.";
        }

        return null;
    }

    /// <summary>What the stop button shows for each value, 0 being "never".</summary>
    public static readonly int[] SilenceChoices = { 0, 5, 10, 15, 30, 60 };
}
