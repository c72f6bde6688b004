namespace Ixletec.Core;

/// <summary>Words timed on the meeting clock, in seconds.</summary>
public interface ISegmentTranscriber
{
    /// <summary>
    /// startMs places the audio in the meeting; the returned words are timed from it, on the
    /// meeting clock, as LiveTranscriber stores them.
    /// </summary>
    Task<List<TimedWord>> TranscribeAsync(float[] samples, AudioTrack source, int startMs,
        CancellationToken ct = default);

    /// <summary>
    /// Words for a live preview of audio the windows have yet to cover.
    /// By default the same as <see cref="TranscribeAsync"/>.
    /// </summary>
    Task<List<TimedWord>> PreviewAsync(float[] samples, AudioTrack source, int startMs,
        CancellationToken ct = default)
        => TranscribeAsync(samples, source, startMs, ct);

    /// <summary>
    /// Whether these words are in the language the substitution map was
    /// written for.
    /// </summary>
    bool IsToldLanguage => true;
}

/// <summary>
/// Preview text for one track, shown before the final transcript arrives.
/// </summary>
public sealed record LivePreview(AudioTrack Source, int StartMs, string Text);
