using Ixletec.Core;
using Microsoft.ML.OnnxRuntime;

namespace Ixletec.Speech;

/// <summary>
/// Who is heard in one window: pyannote finds where the speaker changes, WeSpeaker tells the
/// voices apart and VBx groups them (<see cref="VbxVoices"/>). Until all three models are here,
/// or when any of them fails, the diarizer it was given answers instead.
/// </summary>
public sealed class PyannoteWindowDiarizer : IWindowDiarizer
{
    private static readonly SpeechModelFiles.Bundle[] Bundles =
        [SpeechModelFiles.Segmentation, SpeechModelFiles.SpeakerEmbedding, SpeechModelFiles.VoiceModel];

    public static bool IsComplete => Bundles.All(b => b.IsDownloaded);
    public static long ApproximateBytes => Bundles.Sum(b => b.ApproximateBytes);

    public static async Task DownloadAsync()
    {
        foreach (var bundle in Bundles) await bundle.DownloadAsync().ConfigureAwait(false);
        NeuralSpeakerEmbedder.Reload();
    }

    /// <summary>pyannote segmentation 3.0 reads 10 s at 16 kHz at a time.</summary>
    private const int ChunkSamples = 160_000, ChunkMs = 10_000;

    /// <summary>Its seven classes as sets of its three local speakers: none, one alone, or two at once.</summary>
    private static readonly int[] Powerset = [0, 1, 2, 4, 3, 5, 6];

    private readonly IWindowDiarizer _fallback;
    private readonly bool _twoSpeakers;
    private InferenceSession? _segmentation;
    private PldaModel? _plda;

    public PyannoteWindowDiarizer(IWindowDiarizer fallback, bool twoSpeakers)
    {
        _fallback = fallback;
        _twoSpeakers = twoSpeakers;
    }

    public async Task<List<SpeakerReconciler.Span>> ClusterAsync(
        float[] samples, int windowStartMs, List<SpeakerReconciler.Span> spans,
        double sampleRate, CancellationToken ct = default)
    {
        if (IsComplete && samples.Length > 0 && NeuralSpeakerEmbedder.Shared() is { } embedder)
        {
            try
            {
                var voices = await Task.Run(() => Voices(samples, embedder), ct).ConfigureAwait(false);
                if (voices.Count > 0)
                    return voices.Select(s => s with { StartMs = s.StartMs + windowStartMs, EndMs = s.EndMs + windowStartMs }).ToList();
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Log.File($"pyannote failed, using the acoustic rule: {e.Message}");
            }
        }
        return await _fallback.ClusterAsync(samples, windowStartMs, spans, sampleRate, ct).ConfigureAwait(false);
    }

    /// <summary>The window's turns, in milliseconds from its start.</summary>
    private List<SpeakerReconciler.Span> Voices(float[] samples, NeuralSpeakerEmbedder embedder)
    {
        _plda ??= PldaModel.Load(SpeechModelFiles.VoiceModel.PathOf("xvector-transform.json"),
            SpeechModelFiles.VoiceModel.PathOf("plda-parameters.json"));
        var voices = VbxVoices.Relabel(Segment(samples), samples, _plda, embedder);
        if (!_twoSpeakers || voices.Count == 0) return voices;

        // The two voices heard longest stay; anyone else is taken for whoever spoke before.
        var kept = voices.GroupBy(s => s.Label).OrderByDescending(g => g.Sum(s => s.DurationMs))
            .Take(2).Select(g => g.Key).ToList();
        var last = voices.First(s => kept.Contains(s.Label)).Label;
        return voices.Select(s => s with { Label = last = kept.Contains(s.Label) ? s.Label : last }).ToList();
    }

    /// <summary>
    /// Speaker turns drawn by pyannote, chunk by chunk. Its speakers are local to a chunk, so the
    /// labels name the chunk as well.
    /// </summary>
    private List<SpeakerReconciler.Span> Segment(float[] samples)
    {
        _segmentation ??= new InferenceSession(SpeechModelFiles.SegmentationPath);
        var drawn = new List<SpeakerReconciler.Span>();
        using var options = new RunOptions();
        for (var chunk = 0; chunk * ChunkSamples < samples.Length; chunk++)
        {
            // The last chunk is padded with silence to the full ten seconds.
            var audio = new float[ChunkSamples];
            var from = chunk * ChunkSamples;
            Array.Copy(samples, from, audio, 0, Math.Min(ChunkSamples, samples.Length - from));
            using var input = OrtValue.CreateTensorValueFromMemory(audio, [1, 1, ChunkSamples]);
            using var output = _segmentation.Run(options, _segmentation.InputNames, [input], _segmentation.OutputNames);
            var shape = output[0].GetTensorTypeAndShape().Shape;   // 1 × frames × classes
            int frames = (int)shape[1], classes = (int)shape[2];
            var scores = output[0].GetTensorDataAsSpan<float>();
            var opened = new int?[3];
            for (var f = 0; f <= frames; f++)
            {
                var active = 0;
                if (f < frames)
                {
                    var best = 0;
                    for (var c = 1; c < classes; c++) if (scores[f * classes + c] > scores[f * classes + best]) best = c;
                    active = Powerset[best];
                }
                for (var s = 0; s < 3; s++)
                {
                    var on = (active >> s & 1) == 1;
                    if (on && opened[s] is null) opened[s] = f;
                    else if (!on && opened[s] is { } start)
                    {
                        drawn.Add(new($"{chunk}-{s}", from / 16 + start * ChunkMs / frames,
                            Math.Min(samples.Length / 16, from / 16 + f * ChunkMs / frames)));
                        opened[s] = null;
                    }
                }
            }
        }
        return drawn.Where(s => s.DurationMs > 0).OrderBy(s => s.StartMs).ToList();
    }
}
