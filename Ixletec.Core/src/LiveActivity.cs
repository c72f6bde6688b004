namespace Ixletec.Core;

/// <summary>
/// Whether somebody has just spoken, so that silence during a quiet patch of a meeting
/// reads as thinking rather than as a frozen screen.
///
/// Turns are marked some time after the voice that makes them, because transcription
/// runs behind what was said. Holding the activity for that window is what stops the
/// cue disappearing on a short break.
/// </summary>
public abstract record LiveActivity
{
    /// <summary>How long voice counts as "listening" after it stops.</summary>
    public const double VoiceHold = 1.2;

    /// <summary>How long an unfinished turn is held over as "writing" before it rests as the last word.</summary>
    public const double WritingPatience = 15;

    /// <summary>The lag that is worth saying out loud.</summary>
    public const double LagWorthSaying = 20;

    public sealed record Listening : LiveActivity;
    public sealed record Writing : LiveActivity;
    public sealed record CatchingUp(int Seconds) : LiveActivity;
    public sealed record Quiet : LiveActivity;

    /// <param name="lastVoiceAt">
    /// When speech was last heard. Null means it never has been, which reads as quiet.
    /// </param>
    public static LiveActivity Resolve(
        DateTimeOffset now,
        DateTimeOffset? lastVoiceAt,
        DateTimeOffset? lastTurnAt,
        double lagSeconds)
    {
        // No voice ever heard means quiet, whatever the lag or turn times are.
        if (lastVoiceAt is not { } voice) return new Quiet();

        var sinceVoice = (now - voice).TotalSeconds;
        // A turn is pending when none has been marked yet or voice came after the last one.
        var turnIsPending = lastTurnAt is not { } turn || voice > turn;

        // A backlog in front of the words is the thing worth saying out loud, and it only
        // builds while something is waiting. Checked before the voice cue so that a fresh
        // utterance doesn't hide the backlog line.
        var lag = lagSeconds - sinceVoice;
        // Lag is counted from the last voice. For example, a 30 s lag with voice 5 s ago gives 25,
        // which is over 20, so the result is CatchingUp(25). This check runs before Listening, so
        // fresh speech can't mask it.
        if (turnIsPending && lag > LagWorthSaying) return new CatchingUp((int)lag);

        // Held open so that a pause for breath doesn't blank the wait indicator the patient mode uses.
        if (sinceVoice < VoiceHold) return new Listening();

        // Keeps the text alive while somebody is mid-sentence rather than finished with it.
        if (turnIsPending && sinceVoice < WritingPatience) return new Writing();

        // Reached once voice is older than VoiceHold and either the turn is marked or
        // WritingPatience has run out.
        return new Quiet();
    }
}
