namespace Ixletec.Core;

/// <summary>One stretch of speech a voice detector found on a track; a row of audio_segments.</summary>
public sealed record AudioSegmentRecord
{
    public string Id { get; init; } = Guid.NewGuid().ToString().ToUpperInvariant();
    public AudioTrack Source { get; init; }
    /// Meeting-clock milliseconds.
    public int StartMs { get; init; }
    public int EndMs { get; init; }
}

/// <summary>One recognised word of a segment; a row of stt_words.</summary>
public sealed record WordRecord(string SegmentId, int Position, string Text, int StartMs, int EndMs);

/// <summary>Who spoke when within one diarisation window; a row of speaker_segments.</summary>
public sealed record SpeakerSegmentRecord(string SpeakerId, int StartMs, int EndMs, int WindowId, double Confidence);
