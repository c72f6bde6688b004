namespace Ixletec.Core;

/// <summary>
/// One speaker turn of a meeting — the unit a meeting transcript is built from.
/// </summary>
public sealed record TurnRecord
{
    /// Stable key for corrections, assignment moves and UI selection.
    public string Id { get; init; } = Guid.NewGuid().ToString().ToUpperInvariant();
    /// Which captured track this turn comes from (mic or loopback).
    public AudioTrack Source { get; init; }
    /// Diarization's speaker key on its track, e.g. SPEAKER_00.
    public string SpeakerId { get; init; } = "";
    /// Meeting-clock milliseconds.
    public int StartMs { get; init; }
    /// <summary>
    /// EndMs is on the same meeting clock as StartMs, so the two subtract directly to a turn's
    /// length.
    /// </summary>
    public int EndMs { get; init; }
    /// What the model heard. CleanText holds the opt-in polished version.
    public string RawText { get; init; } = "";
    /// <summary>
    /// A turn counts as final unless its creator says otherwise.
    /// </summary>
    public TurnState State { get; init; } = TurnState.Final;
    /// How the turn's speaker was attributed.
    public AttributionSource Attribution { get; init; } = AttributionSource.Unknown;
    /// The polished text, when there is one; DisplayText prefers it over RawText.
    public string? CleanText { get; init; }

    /// <summary>
    /// An empty CleanText still wins over RawText; only null falls back.
    /// </summary>
    public string DisplayText => CleanText ?? RawText;
}
