namespace Ixletec.Audio;

/// <summary>
/// Keeps a session's recording gap-free when the capture callback delivers less than real time:
/// it compares the samples delivered against the stream's own clock and reports how many are
/// missing. Nothing is reported on a stream that keeps up with its clock.
/// </summary>
public sealed class SilenceFiller
{
    /// <summary>Shorter shortfalls are ordinary callback jitter and are neither filled nor counted.</summary>
    public const double ToleranceSeconds = 0.25;

    /// <summary>Latency allowed for past the clock before a gap is filled.</summary>
    public const double LeadSeconds = 0.05;

    /// <summary>
    /// Every sample count here is converted at this rate, 16 kHz by default.
    /// </summary>
    private readonly double _sampleRate;
    private double? _anchor;
    private long _delivered;

    public SilenceFiller(double sampleRate = 16_000d) => _sampleRate = sampleRate;

    /// <summary>Begin a stream whose clock started at <paramref name="clock"/> seconds.</summary>
    public void Start(double clock) { _anchor = clock; _delivered = 0; }

    /// <summary>
    /// Once stopped, Missing reports nothing until Start is called again.
    /// </summary>
    public void Stop() => _anchor = null;

    /// <summary>Record that real samples were delivered to the track.</summary>
    public void Delivered(int samples) => _delivered += samples;

    /// <summary>Samples that the stream should already contain but has not delivered.</summary>
    public long Missing(double clock)
    {
        if (_anchor is not { } anchor) return 0;
        // For example 10.3 s on the clock at 16 kHz is 164800 expected samples.
        var expected = (long)((clock - anchor) * _sampleRate);
        // Below the 4000-sample tolerance nothing is reported; above it, the 800-sample lead is
        // held back so a slightly late callback is not padded twice.
        if (expected - _delivered < (long)(ToleranceSeconds * _sampleRate)) return 0;
        return expected - _delivered - (long)(LeadSeconds * _sampleRate);
    }
}
