namespace Ixletec.Core;

/// <summary>
/// What a recognizer made of one recording: its segments, the language code it reported (such as
/// "de"; null when it reported none) and, when asked for, its timed words.
/// </summary>
public sealed record TranscriptionResult(List<TranscriptSegment> Segments, string? Language, List<TimedWord>? Words)
{
    /// <summary>The segments' texts, trimmed and joined with single spaces.</summary>
    public string Text => string.Join(" ", Segments.Select(s => s.Text.Trim()).Where(t => t.Length > 0));
}
