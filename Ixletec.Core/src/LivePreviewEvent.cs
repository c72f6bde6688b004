namespace Ixletec.Core;

/// <summary>
/// Emitted by the live pump as captured audio is transcribed - tentatively while
/// a segment is open, then definitively once it settles. Like the
/// <see cref="AudioSegmentRecord"/> emissions it is ephemeral: never stored in history (DD-14).
/// </summary>
public abstract record LivePreviewEvent
{
    /// <summary>A provisional preview for a segment that is still open.</summary>
    public sealed record Text(LivePreview Preview) : LivePreviewEvent;

    /// <summary>A segment destined for the Queue has settled; <paramref name="Source"/> drops its preview.</summary>
    public sealed record Settled(AudioTrack Source, int ThroughMs) : LivePreviewEvent;
}
