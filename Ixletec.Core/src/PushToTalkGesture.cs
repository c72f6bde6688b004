namespace Ixletec.Core;

/// <summary>
/// Decides what a dictation hotkey press or release means.
/// </summary>
/// <remarks>
/// A press starts dictation held on the key. A release after <see cref="TapThreshold"/> ends it.
/// A shorter release is a tap, and the gesture then waits for a second one. A second press while
/// waiting locks dictation hands-free, and the next press ends it. If no second press comes,
/// <see cref="Expire"/> cancels the dictation once <see cref="DoubleTapWindow"/> has passed, so the
/// host calls it from a timer while <see cref="IsAwaitingSecondTap"/> is true.
/// </remarks>
public sealed class PushToTalkGesture
{
    /// <summary>
    /// Each public method returns one of these, and the host acts on it; the gesture itself never
    /// starts or stops audio.
    /// </summary>
    public enum Action
    {
        /// <summary>
        /// Start dictation now: the key went down and dictation begins, held on the key.
        /// </summary>
        Start,

        /// <summary>
        /// Stop dictation and keep the transcript.
        /// </summary>
        Finish,

        /// <summary>Stop dictation and discard what was captured.</summary>
        Cancel,

        /// <summary>
        /// Switch an open dictation to hands-free after a second tap. The dictation goes on; it ends
        /// with the next press.
        /// </summary>
        Lock,

        /// <summary>Nothing followed from this event.</summary>
        None,
    }

    /// <summary>
    /// Longest hold, in seconds, that still counts as a tap rather than a held key.
    /// </summary>
    public double TapThreshold { get; set; }

    /// <summary>
    /// How long, in seconds, after a tap's release a second tap is still awaited.
    /// </summary>
    public double DoubleTapWindow { get; set; }

    /// <summary>
    /// Both values are in seconds and are compared against the same clock passed to Press, Release
    /// and Expire, so every caller must use one time base.
    /// </summary>
    public PushToTalkGesture(double tapThreshold = 0.3, double doubleTapWindow = 0.35)
    {
        TapThreshold = tapThreshold;
        DoubleTapWindow = doubleTapWindow;
    }

    /// <summary>True only while fully locked, capturing for as long as the user wants.</summary>
    public bool IsHandsFree => _phase == Phase.HandsFree;

    /// <summary>True only while a tap's release is waiting for a second tap.</summary>
    public bool IsAwaitingSecondTap => _phase == Phase.AwaitingSecondTap;

    private Phase _phase = Phase.Idle;
    private double _since;

    /// <summary>
    /// Finishing exists so the key-up that follows the press ending hands-free dictation is
    /// swallowed instead of being read as a new gesture.
    /// </summary>
    private enum Phase
    {
        Idle,
        Holding,
        AwaitingSecondTap,
        HandsFree,
        Finishing,
    }

    /// <summary>
    /// Feed this a key down. Starts dictation from idle, locks it hands-free on a second tap, and
    /// finishes a hands-free dictation; in any other state it does nothing.
    /// </summary>
    public Action Press(double time)
    {
        // A press while Holding or Finishing returns None, so key auto-repeat while the key is
        // down cannot restart or end anything.
        switch (_phase)
        {
            case Phase.Idle:
                _phase = Phase.Holding;
                _since = time;
                return Action.Start;

            // The second tap keeps the dictation started by the first press; no new Start is
            // issued.
            case Phase.AwaitingSecondTap:
                _phase = Phase.HandsFree;
                return Action.Lock;

            case Phase.HandsFree:
                _phase = Phase.Finishing;
                return Action.Finish;

            default:
                return Action.None;
        }
    }

    /// <summary>
    /// Feed this a key up. Returns <see cref="Action.Finish"/> for a hold longer than
    /// <see cref="TapThreshold"/>; after a shorter one returns <see cref="Action.None"/> and waits
    /// for a second tap. <paramref name="time"/> is the event time in seconds.
    /// </summary>
    public Action Release(double time)
    {
        switch (_phase)
        {
            // A release exactly at TapThreshold counts as a hold: with the default 0.3, a 0.3s
            // hold finishes and a 0.29s one becomes a tap.
            case Phase.Holding:
                // A release this soon after the press is a tap.
                if (time - _since < TapThreshold)
                {
                    _phase = Phase.AwaitingSecondTap;
                    // From here _since marks the tap's release, which is what Expire measures
                    // DoubleTapWindow from.
                    _since = time;
                    return Action.None;
                }

                _phase = Phase.Idle;
                return Action.Finish; // slow hold release

            case Phase.Finishing:
                _phase = Phase.Idle;
                return Action.None; // release of the press that ended hands-free dictation

            default:
                return Action.None;
        }
    }

    /// <summary>
    /// Cancels the dictation once <see cref="DoubleTapWindow"/> has passed since a tap with no
    /// second press; otherwise does nothing.
    /// </summary>
    public Action Expire(double time)
    {
        // Expire is idempotent: once it has cancelled, the phase is Idle and later calls return
        // None.
        if (_phase != Phase.AwaitingSecondTap || time - _since < DoubleTapWindow)
        {
            return Action.None;
        }

        _phase = Phase.Idle;
        return Action.Cancel;
    }

    /// <summary>
    /// Stop dictation and discard what was captured, in whichever state it is being dictated.
    /// </summary>
    public Action Escape()
    {
        // Finishing is left alone so the pending key-up still returns the gesture to Idle.
        switch (_phase)
        {
            case Phase.Holding:
            case Phase.AwaitingSecondTap:
            case Phase.HandsFree:
                _phase = Phase.Idle;
                return Action.Cancel;

            default:
                return Action.None;
        }
    }

    /// <summary>Dictation was stopped elsewhere and the gesture was told.</summary>
    public void Reset()
    {
        _phase = Phase.Idle;
    }
}
