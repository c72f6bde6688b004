namespace Ixletec.Core;

/// <summary>
/// Decides when a locked dictation should stop for want of speech.
/// </summary>
/// <remarks>
/// Time since the microphone last heard speech, measured against a floor that
/// follows the room on the way down and only drifts on the way up, so a fan
/// switching on never reads as someone talking.
/// </remarks>
public struct HandsFreeSilence
{
    /// <summary>How far above the floor a frame has to rise to count as speech.</summary>
    public const float Margin = 0.2f;

    /// <summary>
    /// Frames below this level never count as speech, whatever the room is doing.
    /// </summary>
    public const float MinimumSpeechLevel = 0.15f;

    /// <summary>
    /// Seconds of no speech before the dictation stops. Zero keeps it going indefinitely.
    /// </summary>
    public double Limit { get; }

    /// <summary>How fast the floor climbs when the room gets louder, as a fraction of the gap per frame.</summary>
    internal const float RiseRate = 0.002f;

    /// <summary>
    /// startedAt is the lock time, so an unbroken silence stops after Limit seconds from it.
    /// </summary>
    public HandsFreeSilence(double limit, double startedAt)
    {
        Limit = limit;
        _lastSpeechAt = startedAt;
    }

    private float? _floor;
    private double _lastSpeechAt;

    /// <summary>Counts one frame of the microphone's level; says whether the limit has been reached.</summary>
    public bool Observe(float level, double now)
    {
        // The first frame seeds the floor; afterwards a quieter frame drops the floor at once and
        // a louder one lifts it by 0.2% of the gap.
        var floor = _floor is { } f
            ? (level < f ? level : f + (level - f) * RiseRate)
            : level;
        _floor = floor;

        // Example: with a floor of 0.05, a frame counts as speech from 0.25; with a floor of 0,
        // from 0.15.
        if (level >= MinimumSpeechLevel && level >= floor + Margin)
        {
            _lastSpeechAt = now;
        }

        return Limit > 0 && now - _lastSpeechAt >= Limit;
    }
}
