/*
 * Carries one timed piece of transcript text tied to an audio track, with a computed duration that
 * JSON serialization skips.
 */
using System.Text.Json.Serialization;

namespace Ixletec.Core;

public sealed record TranscriptSegment
{
    public double Start { get; set; }
    public double End { get; set; }
    public string Text { get; set; } = "";
    public AudioTrack Track { get; set; }

    /// <summary>
    /// Whisper's own estimate that the stretch held no speech.
    /// </summary>
    public float NoSpeechProbability { get; set; }

    public TranscriptSegment()
    {
    }

    public TranscriptSegment(double start, double end, string text, AudioTrack track, float noSpeechProbability = 0f)
    {
        Start = start;
        End = end;
        Text = text;
        Track = track;
        NoSpeechProbability = noSpeechProbability;
    }

    /// <summary>
    /// Clamped at zero: Start 5.2 and End 5.0 give 0, not -0.2, so an inverted segment never
    /// reports a negative length.
    /// </summary>
    [JsonIgnore]
    public double Duration => Math.Max(0, End - Start);
}
