using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ixletec.Core;

/// <summary>A completed meeting, in the shape transcript.json is saved in.</summary>
public sealed class MeetingTranscript
{
    public string? Id { get; set; }

    public string Title { get; set; } = "";
    public DateTimeOffset StartedAt { get; set; }
    public double Duration { get; set; }
    public List<string> Participants { get; set; } = new();
    public List<AttributedSegment> Segments { get; set; } = new();
    public string? Summary { get; set; }
    public string? App { get; set; }

    public const string InPerson = "In person";

    /// <summary>A deep copy made through a JSON round trip.</summary>
    public MeetingTranscript Clone() =>
        JsonSerializer.Deserialize<MeetingTranscript>(JsonSerializer.Serialize(this, IxletecJson.Options), IxletecJson.Options)!;

    /// <summary>Rename a speaker, marking the changed segments as manually attributed.</summary>
    /// <param name="segmentIndices">Only these segments (a timeline selection); the rest keep the old name.</param>
    public void CorrectSpeaker(string oldName, string name, IReadOnlyCollection<int>? segmentIndices = null)
    {
        // A name that is empty after trimming is ignored, so no segment ever gets a blank speaker.
        var corrected = name.Trim();
        if (corrected.Length == 0) return;
        for (var i = 0; i < Segments.Count; i++)
        {
            // With a selection, the old name is not checked: every selected segment takes the new
            // name, whoever it had.
            if (segmentIndices is null ? Segments[i].Speaker == oldName : segmentIndices.Contains(i))
            {
                Segments[i].Speaker = corrected;
                Segments[i].Source = AttributionSource.Manual;
            }
        }
        // Participants are rebuilt from the segments in ordinal order, so a name left with no
        // segments drops out.
        Participants = TranscriptLabels.People(Segments.Select(s => s.Speaker).Distinct().OrderBy(s => s, StringComparer.Ordinal));
        // The summary names the old speaker and would contradict the correction.
        Summary = null;
    }

    /// <summary>Rewrite what was said. Spread over the turn by word position.</summary>
    public void ReplaceText(IReadOnlyList<int> segmentIndices, string text)
    {
        // Out-of-range indices are dropped silently; the order given is the order the words are
        // dealt out.
        var indices = segmentIndices.Where(i => i >= 0 && i < Segments.Count).ToList();
        var newWords = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (indices.Count == 0 || newWords.Length == 0) return;
        // Spread by position in the turn, not by segment length: a short segment
        // would otherwise swallow several words of the next one.
        var wordCounts = indices.Select(i => Segments[i].Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length).ToList();
        // totalWords is zero when every selected segment was blank; the first segment then takes
        // all the words.
        var totalWords = wordCounts.Sum();
        var begin = 0;
        var cumulative = 0;
        for (var k = 0; k < indices.Count; k++)
        {
            cumulative += wordCounts[k];
            // Example: 10 new words over segments of 2, 3 and 5 old words give cut points 2, 5 and
            // 10. The last segment always runs to the end, so no word is lost to rounding.
            var wanted = k == indices.Count - 1 || totalWords == 0
                ? newWords.Length
                : (int)Math.Round(newWords.Length * (double)cumulative / totalWords, MidpointRounding.AwayFromZero);
            // Clamping to begin keeps the cut points from moving backwards; a segment may end up
            // with empty text.
            var end = Math.Min(Math.Max(wanted, begin), newWords.Length);
            Segments[indices[k]].Text = string.Join(" ", newWords[begin..end]);
            begin = end;
        }
    }

    /// <summary>Remove lines that were never part of the conversation.</summary>
    public void RemoveSegments(IReadOnlyCollection<int> segmentIndices)
    {
        var gone = segmentIndices.ToHashSet();
        // When no index is in range, nothing changes and Participants is left untouched.
        if (!gone.Any(i => i >= 0 && i < Segments.Count)) return;
        Segments = Segments.Where((_, i) => !gone.Contains(i)).ToList();
        var stillThere = Segments.Select(s => s.Speaker).ToHashSet();
        // Participants is only filtered, never extended, and keeps its own order.
        Participants = Participants.Where(stillThere.Contains).ToList();
    }

    /// <summary>Share of segments whose speaker label is not Unknown.
    /// Labels are automatic, not verified accuracy.</summary>
    public double AttributionCoverage
    {
        get
        {
            // An empty transcript reports 0 rather than dividing by zero.
            if (Segments.Count == 0) return 0;
            return (double)Segments.Count(s => s.Source != AttributionSource.Unknown) / Segments.Count;
        }
    }
}

public static class TranscriptExporter
{
    private static string FullDate(DateTimeOffset d) =>
        d.LocalDateTime.ToString("F", CultureInfo.CurrentCulture);

    public static string Markdown(MeetingTranscript transcript)
    {
        // The heading stays the meeting's name, without truncation.
        var md = new StringBuilder($"# {transcript.Title}\n\n");
        md.Append($"**Date:** {FullDate(transcript.StartedAt)}  \n");
        md.Append($"**Duration:** {Timestamp(transcript.Duration)}  \n");
        md.Append($"**Participants:** {string.Join(", ", transcript.Participants.OrderBy(p => p, StringComparer.Ordinal))}  \n");
        md.Append($"**Speaker labels:** {transcript.AttributionCoverage * 100:0}% of segments labelled (automatic, not verified accuracy)\n\n");
        if (!string.IsNullOrEmpty(transcript.Summary)) md.Append($"## Summary\n\n{transcript.Summary}\n\n");
        md.Append("## Transcript\n\n");
        foreach (var turn in Turns(transcript.Segments))
        {
            // Turns with an unknown-speaker segment are marked as uncertain.
            var note = turn.Uncertain ? " _(uncertain)_" : "";
            md.Append($"**{turn.Speaker}** _[{Timestamp(turn.Start)}]_{note}\n\n{turn.Text}\n\n");
        }
        return md.ToString();
    }

    public static string PlainText(MeetingTranscript transcript) =>
        string.Join("\n", Turns(transcript.Segments).Select(t => $"[{Timestamp(t.Start)}] {t.Speaker}: {t.Text}"));

    private static readonly Regex SentenceGap = new(@"(?<=[.!?])\s+");

    /// <summary>One speaker's consecutive lines, merged.</summary>
    public sealed record Turn(string Speaker, double Start, string Text, bool Uncertain);

    public static List<Turn> Turns(IEnumerable<AttributedSegment> segments)
    {
        var result = new List<Turn>();
        var buffer = new List<AttributedSegment>();

        void Flush()
        {
            if (buffer.Count == 0) return;
            var text = CollapseRepeats(buffer.Select(e => e.Text)).Trim();
            // A turn whose text collapses to nothing is dropped, not written as an empty turn.
            if (text.Length > 0)
                result.Add(new Turn(buffer[0].Speaker, buffer[0].Start, text, buffer.Any(g => g.Source == AttributionSource.Unknown)));
            buffer.Clear();
        }

        // Segments are sorted by start time before grouping, so the caller's order doesn't matter.
        foreach (var entry in segments.OrderBy(s => s.Start))
        {
            // A new turn starts only when the speaker changes; consecutive lines from the same
            // speaker merge, however far apart they are.
            if (buffer.Count > 0 && buffer[^1].Speaker != entry.Speaker) Flush();
            buffer.Add(entry);
        }
        Flush();
        return result;
    }

    /// <summary>Joins the texts and drops a sentence repeated back to back.</summary>
    public static string CollapseRepeats(IEnumerable<string> texts)
    {
        var joined = SentenceSeams.WithoutStrayCapitals(string.Join(" ",
            SentenceSeams.Mend(texts.Select(t => t.Trim()).Where(t => t.Length > 0).ToList())));
        if (joined.Length == 0) return "";
        var sentences = new List<string>();
        foreach (var part in SentenceGap.Split(joined))
        {
            if (part.Length == 0) continue;
            // Only back-to-back repeats are dropped, ignoring case; the same sentence later in the
            // turn is kept.
            if (sentences.Count == 0 || !string.Equals(sentences[^1], part, StringComparison.OrdinalIgnoreCase))
                sentences.Add(part);
        }
        // Re-assembling the pieces must not trip over its own punctuation.
        var result = string.Join(" ", sentences).TrimEnd(',', ';', ' ');
        if (result.Length == 0) return "";
        // The result always ends in sentence punctuation. Example: "we agreed," becomes "we
        // agreed.".
        return ".!?".Contains(result[^1]) ? result : result + ".";
    }

    public static string Timestamp(double seconds)
    {
        // Rounds half away from zero before splitting. Example: 3725.5 becomes 3726, shown as
        // 1:02:06; 65 is shown as 1:05.
        var total = (int)Math.Round(seconds, MidpointRounding.AwayFromZero);
        var h = total / 3600;
        var m = (total % 3600) / 60;
        var s = total % 60;
        return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m}:{s:00}";
    }

    /// <summary>
    /// Writes .json (source of truth for reloads) then .md (derived view); the .json
    /// atomically. Returns the .md path; the .json lives beside it with the same base name.
    /// </summary>
    /// <param name="existingPath">Rename/reprocess passes the transcript's current .md path
    /// so it's overwritten in place; default builds a name from the id in <paramref name="directory"/>.</param>
    public static string Write(MeetingTranscript transcript, string directory, string? existingPath = null)
    {
        // Base64 can contain '/', which would act as a path separator, so it is replaced. Without
        // an id, the name comes from the start time in seconds.
        var stem = transcript.Id is { } id
            ? Convert.ToBase64String(Encoding.UTF8.GetBytes(id)).Replace("/", "_")
            : $"legacy-{transcript.StartedAt.ToUnixTimeMilliseconds() / 1000.0}";
        var path = existingPath ?? Path.Combine(directory, $"meeting-{stem}.md");
        Directory.CreateDirectory(directory);
        var json = Path.ChangeExtension(path, ".json");
        var tempJson = json + ".tmp";
        // The JSON goes to a temporary file first and is then moved over the old one, so a failed
        // write never leaves a half-written .json.
        File.WriteAllText(tempJson, JsonSerializer.Serialize(transcript, IxletecJson.Pretty));
        File.Move(tempJson, json, overwrite: true);
        // The .md is a derived view: if it fails, the reload re-exports it anyway.
        try { File.WriteAllText(path, Markdown(transcript)); } catch (IOException) { }
        return path;
    }
}
