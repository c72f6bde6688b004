namespace Ixletec.Core;

/// <summary>
/// Shapes one AttributedSegment per numbered cue into continuous blocks: segments of one
/// speaker flow together, and once a block spans twenty seconds it breaks at the first
/// cue that ends a whole sentence.
/// </summary>
public static class TranscriptParagraphs
{
    public const double ParagraphSeconds = 20;

    public sealed record Paragraph(string Speaker, double Start, string Text,
        IReadOnlyList<int> SegmentIndices,
        bool OpensRun);

    public static List<Paragraph> Paragraphs(IReadOnlyList<AttributedSegment> segments)
    {
        var paragraphs = new List<Paragraph>();
        var groups = Group(
            [.. segments.Select(s => s.Speaker)],
            [.. segments.Select(s => s.Start)],
            [.. segments.Select(s => s.Text)]);
        foreach (var (group, opensRun) in groups)
        {
            // Consecutive cues repeating each other — ASR loops over overlapping
            // speech — book one text, never the loop doubled.
            var text = TranscriptExporter.CollapseRepeats(
                group.Select(i => segments[i].Text));
            if (text.Length == 0)
            {
                // Cues that collapse to nothing yield no paragraph.
                continue;
            }
            var first = group[0];
            // Recomputed against kept paragraphs rather than trusting Group's flag, since a
            // dropped group can leave the same speaker on both sides.
            var opens = paragraphs.Count == 0
                || paragraphs[^1].Speaker != segments[first].Speaker;
            paragraphs.Add(new Paragraph(segments[first].Speaker, segments[first].Start,
                text, group, opens));
        }
        return paragraphs;
    }

    // Groups consecutive indices that share a key, in cue order; each group
    // reports whether a new run of its key begins with it.
    public static List<(List<int> Indices, bool OpensRun)> Group(
        IReadOnlyList<string> keys, IReadOnlyList<double> starts, IReadOnlyList<string> texts)
    {
        var result = new List<(List<int>, bool)>();
        var buffer = new List<int>();
        var opensRun = true;
        void Flush()
        {
            if (buffer.Count == 0)
            {
                return;
            }
            result.Add((buffer, opensRun));
            opensRun = false;
            // A fresh list is required rather than Clear(), because the flushed buffer is now
            // owned by result.
            buffer = [];
        }
        for (var i = 0; i < keys.Count; i++)
        {
            if (buffer.Count > 0)
            {
                var last = buffer[^1];
                if (keys[last] != keys[i])
                {
                    Flush();
                    // Set after Flush, which resets the flag, so only a speaker change marks a run
                    // start; time-based splits keep false.
                    opensRun = true;
                }
                else if (starts[i] - starts[buffer[0]] >= ParagraphSeconds)
                {
                    var trimmed = texts[last].TrimEnd();
                    if (trimmed.Length > 0 && ".!?".Contains(trimmed[^1]))
                    {
                        Flush();
                    }
                }
            }
            buffer.Add(i);
        }
        Flush();
        return result;
    }
}
