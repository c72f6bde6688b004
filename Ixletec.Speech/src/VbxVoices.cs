using Ixletec.Core;

namespace Ixletec.Speech;

/// <summary>
/// Hearing who is speaking off the audio rather than off a boundary in it.
///
/// pyannote invents seams, and two neighbours often fall on nearly the same instant, so a
/// string of short stretches between them can be split into several voices without any of
/// them ever being heard apart.
///
/// This does not ask where the seam is. Every stretch is cut back to even three-second
/// pieces, each piece is given a voice, and the pieces are grouped with Variational Bayes
/// on a PLDA model.
/// </summary>
public static class VbxVoices
{
    /// <summary>Long enough for a voice print, short enough that nothing long crosses a seam.</summary>
    public const int PieceMs = 3000;

    /// <summary>A fragment this short is part of a word rather than a voice.</summary>
    public const int MinimumPieceMs = 1000;

    /// <summary>
    /// The stretches pyannote drew, cut into pieces the model can be relied on for, and
    /// re-numbered from the voices those pieces were grouped into.
    /// </summary>
    public static List<SpeakerReconciler.Span> Relabel(List<SpeakerReconciler.Span> spans,
        float[] samples, PldaModel plda, NeuralSpeakerEmbedder embedder)
    {
        var pieces = new List<(int Span, int Start, int End, float[]? Embedding)>();
        for (var s = 0; s < spans.Count; s++)
        {
            var span = spans[s];
            // Pieces are spread evenly: 7000 ms gives three pieces of about 2333 ms, not 3000,
            // 3000 and 1000.
            var count = Math.Max(1, (int)Math.Ceiling(span.DurationMs / (double)PieceMs));
            var step = span.DurationMs / (double)count;

            for (var i = 0; i < count; i++)
            {
                var start = span.StartMs + (int)Math.Round(i * step);
                // The last piece ends exactly at the span end so rounding never leaves a gap.
                var end = i == count - 1 ? span.EndMs : span.StartMs + (int)Math.Round((i + 1) * step);
                if (end - start < MinimumPieceMs) { pieces.Add((s, start, end, null)); continue; }

                // Milliseconds to samples assumes 16 kHz: 16 samples per millisecond.
                var from = Math.Clamp(start * 16, 0, samples.Length);
                var to = Math.Clamp(end * 16, from, samples.Length);
                // Raw vectors are kept because the PLDA clustering works on them unnormalised.
                pieces.Add((s, start, end, embedder.EmbedRaw(samples[from..to])));
            }
        }

        var described = pieces.Where(p => p.Embedding is not null).ToList();
        // Below two measured pieces no grouping is possible, so pyannote's labels are returned
        // unchanged.
        if (described.Count < 2) return spans;

        var clustering = new VoiceClustering(plda);
        var voices = clustering.Cluster(described.Select(p => p.Embedding!).ToList());

        var voiceOf = new Dictionary<(int Span, int Start), int>();
        // A piece is keyed by its span and start, which are unique since pieces within a span
        // start at distinct times.
        for (var i = 0; i < described.Count; i++) voiceOf[(described[i].Span, described[i].Start)] = voices[i];

        // A stretch with no piece long enough to measure takes the voice most heard under the
        // label pyannote gave it, or else the voice heard just before it.
        var voiceFor = spans.Select(s => s.Label)
            .GroupBy(l => l)
            .ToDictionary(g => g.Key, g => described
                .Where(d => spans[d.Span].Label == g.Key)
                .GroupBy(d => voiceOf[(d.Span, d.Start)])
                .Select(v => (Voice: v.Key, Heard: v.Sum(d => d.End - d.Start)))
                .OrderByDescending(v => v.Heard)
                .Select(v => (int?)v.Voice)
                .FirstOrDefault());

        var relabelled = new List<SpeakerReconciler.Span>();
        // Used only if the very first span has no measured piece and its pyannote label has none
        // either.
        var last = voices[0];

        foreach (var span in spans
                     .Select((s, i) => (s, i))
                     .GroupBy(x => x.i, x => x.s))
        {
            var voice = described
                .Where(d => d.Span == span.Key)
                .GroupBy(d => voiceOf[(d.Span, d.Start)])
                .Select(v => (Voice: v.Key, Heard: v.Sum(d => d.End - d.Start)))
                .OrderByDescending(v => v.Heard)
                .Select(v => (int?)v.Voice)
                .FirstOrDefault() ?? voiceFor.GetValueOrDefault(span.First().Label) ?? last;

            foreach (var piece in pieces.Where(p => p.Span == span.Key))
            {
                var assigned = piece.Embedding is null ? voice : voiceOf[(piece.Span, piece.Start)];
                last = assigned;

                // Adjacent or overlapping pieces of the same voice are joined, so a span split
                // into three pieces of one voice comes out whole; a gap keeps them apart.
                if (relabelled.Count > 0 && relabelled[^1].Label == $"voice-{assigned}" &&
                    piece.Start - relabelled[^1].EndMs <= 0)
                {
                    relabelled[^1] = relabelled[^1] with { EndMs = piece.End };
                    continue;
                }
                relabelled.Add(new SpeakerReconciler.Span($"voice-{assigned}", piece.Start, piece.End));
            }
        }

        Log.File($"VBx: {clustering.Centroids.Count} voices from {described.Count} pieces of {spans.Count} stretches (pyannote heard {spans.Select(s => s.Label).Distinct().Count()})");
        return relabelled;
    }
}
