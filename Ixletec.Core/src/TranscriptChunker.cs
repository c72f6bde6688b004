using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixletec.Core;

/// <summary>
/// Splits transcript text for prompt chains and strips the "empty/none" marker a
/// chained step writes when an earlier step left nothing to work with.
/// </summary>
public static class TranscriptChunker
{
    /// <summary>Split on line boundaries, hard-wrapping any line longer than <paramref name="limit"/> chars.</summary>
    public static List<string> Split(string text, int limit)
    {
        // A limit of zero or below is treated as 1, which keeps the wrap loop from running
        // forever.
        limit = Math.Max(1, limit);
        var chunks = new List<string>();
        var current = "";
        foreach (var line in text.Split('\n'))
        {
            // The +1 counts the newline that joins the line to the current chunk.
            if (current.Length > 0 && current.Length + line.Length + 1 > limit)
            {
                chunks.Add(current);
                current = "";
            }
            var rest = line;
            while (rest.Length > limit)
            {
                // A line longer than the limit is split into pieces of exactly the limit; the
                // remainder starts or joins the next chunk.
                chunks.Add(rest[..limit]);
                rest = rest[limit..];
            }
            if (rest.Length > 0) current += current.Length == 0 ? rest : "\n" + rest;
        }
        if (current.Length > 0) chunks.Add(current);
        // Text made only of empty lines gives no chunks, so the input itself is returned as the
        // single chunk.
        return chunks.Count > 0 ? chunks : new List<string> { text };
    }

    /// <summary>
    /// Drops trailing lines that are empty or just "none"/"keine" (with any full stops,
    /// asterisks or dashes around them) that a chained step appends.
    /// </summary>
    public static string StripTrailingEmptyMarker(string text)
    {
        var lines = text.Split('\n').ToList();
        while (lines.Count > 0)
        {
            // "\r" is trimmed too so CRLF output still matches; "- None." counts as a marker.
            var bare = lines[^1].Trim(' ', '.', '*', '-', '\t', '\r').ToLowerInvariant();
            if (bare is "" or "keine" or "none") lines.RemoveAt(lines.Count - 1);
            else break;
        }
        return string.Join("\n", lines).Trim();
    }
}
