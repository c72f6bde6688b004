namespace Ixletec.Core;

/// <summary>
/// Named values for what used to be magic numbers in MeetingRecorder: the loop
/// cadence, segment cut-off, ring-buffer seconds, pre-roll and the rest.
/// </summary>
public sealed record MeetingConfiguration
{
    /// <summary>
    /// Shared instance; being a record with init-only properties, a variant is made with "with"
    /// rather than by changing it.
    /// </summary>
    public static readonly MeetingConfiguration Default = new();

    // Defaults preserve the previous hard-coded behaviour exactly.
    public double MaxSegmentSeconds { get; init; } = 30;
    /// <summary>
    /// Each pair of values share a unit: seconds for segments, diarization, summary and ring
    /// buffer, milliseconds for the rolls.
    /// </summary>
    public double MinSegmentSeconds { get; init; } = 0.3;
    public int PreRollMs { get; init; } = 300;
    public int PostRollMs { get; init; } = 500;
    public double DiarizationWindowSeconds { get; init; } = 90;
    /// <summary>
    /// Successive 90-second diarization windows share 20 seconds, so a new window starts every 70
    /// seconds.
    /// </summary>
    public double DiarizationOverlapSeconds { get; init; } = 20;
    public double IncrementalSummarySeconds { get; init; } = 120;
    public double RingBufferSeconds { get; init; } = 60;
}
