namespace Ixletec.Core;

/// <summary>
/// Turns a continuous stream of 16&#160;kHz mono PCM into discrete speech segments (audio-spec §4.2).
/// One instance tracks one audio source - microphone (the Voice Queue) or system output (the Listen Queue).
/// </summary>
/// <remarks>
/// <para>
/// The segmenter is source-agnostic: each <see cref="AudioSegmentRecord"/> it emits carries the
/// <see cref="AudioTrack"/> the caller tagged the samples with, which is how the core keeps the two
/// features apart (ADR-6, ADR-8). Production is Silero VAD behind <see cref="SileroVoiceActivityDetector"/> (ADR-15);
/// a fixed-window implementation remains available via <see cref="WindowedSegmenter"/> for the no-native-deps path.
/// Not safe for concurrent use - one audio pipeline drives it.
/// </para>
/// <para>
/// The interface speaks windows of samples rather than device chunks, so the same segmenter serves the
/// live pump and the file-upload mode (audio-spec §4.7) without caring how samples arrive.
/// </para>
/// </remarks>
public interface IVoiceActivityDetector
{
    /// <summary>
    /// Milliseconds of audio stream consumed so far, counted from stream start at 16&#160;kHz mono -
    /// the same coordinate space as <see cref="OpenSegmentStartMs"/>. Concrete detectors track it;
    /// callers use it to time provisional previews against <see cref="OpenSegmentStartMs"/>.
    /// </summary>
    int PositionMilliseconds { get; }

    /// <summary>
    /// Start position (ms from stream start) of the segment currently open at the previous window boundary,
    /// or null when no segment is open - the mid-utterance signal the live preview pump times previews against.
    /// The default (no mid-flight visibility) suits detectors that emit nothing until a segment closes.
    /// </summary>
    int? OpenSegmentStartMs => null;

    /// <summary>
    /// Appends a window of mono samples and returns every segment that completes within it, in stream order.
    /// A segment still open at the end of the window is held until a later call closes it or <see cref="Flush"/> runs.
    /// </summary>
    /// <remarks>
    /// <paramref name="samples"/> may be a reused buffer: an implementation must consume or copy it within the call
    /// and must not retain a reference (the pump rents these buffers from a pool - audio-spec §5.1).
    /// </remarks>
    List<AudioSegmentRecord> Append(float[] samples, AudioTrack source);

    /// <summary>
    /// Ends the current stream: emits a still-open segment as if the capture stopped now, or null if none is open.
    /// Resets the segmenter, so the next <see cref="Append"/> starts a fresh stream.
    /// </summary>
    AudioSegmentRecord? Flush(AudioTrack source);
}
