using System.IO;
using Ixletec.Core;
using SherpaOnnx;

namespace Ixletec.Speech;

/// <summary>
/// Tells voices apart by how they sound rather than by a seam in the audio.
///
/// pyannote cuts wherever the speaker changes, and two neighbours usually change at nearly the
/// same instant in the same question. Put together that many short stretches it can tell apart
/// without ever hearing the person again, so the same one comes out under several names.
///
/// This instead reads who is speaking off the audio itself, and only then judges whether two
/// of those voices are the same person.
/// </summary>
public sealed class NeuralSpeakerEmbedder : IDisposable
{
    private readonly SpeakerEmbeddingExtractor _extractor;
    private static readonly object SharedGate = new();
    private static NeuralSpeakerEmbedder? _shared;
    private static bool _attempted;

    private readonly object _gate = new();

    /// <summary>Loads the model once upon use, not once per meeting.</summary>
    public static NeuralSpeakerEmbedder? Shared()
    {
        lock (SharedGate)
        {
            // A failed load is remembered, so later callers get null at once instead of retrying
            // the file; only Reload clears that.
            if (_attempted) return _shared;
            _attempted = true;
            try
            {
                _shared = new NeuralSpeakerEmbedder(SpeechModelFiles.EmbeddingPath);
                Log.File("speaker model loaded");
            }
            catch (Exception e)
            {
                Log.File($"speaker model unavailable: {e.Message}");
            }
            return _shared;
        }
    }

    /// <summary>Lets the next call to <see cref="Shared"/> try loading the model again.</summary>
    public static void Reload()
    {
        lock (SharedGate) { _attempted = false; _shared = null; }
    }

    public NeuralSpeakerEmbedder(string modelPath)
    {
        // Checked up front so a missing model gives a readable message rather than whatever the
        // native loader would throw.
        if (!File.Exists(modelPath))
            throw new FileNotFoundException(
                $"The speaker model is not installed at {modelPath}. Meetings will still be transcribed, but voices will not be told apart.");

        var config = new SpeakerEmbeddingExtractorConfig
        {
            Model = modelPath,
            NumThreads = 1,
            Provider = "cpu",
        };
        _extractor = new SpeakerEmbeddingExtractor(config);
    }

    /// <summary>How long a burst has to be for the voice inside it to be trusted at all.</summary>
    public const double MinimumSeconds = 0.7;

    /// <summary>
    /// Who this is, as a unit vector so that judging two voices the same is a matter of a
    /// single dot product wherever it is compared.
    /// </summary>
    public float[]? Embed(float[] samples, int sampleRate = 16000)
    {
        var raw = EmbedRaw(samples, sampleRate);
        if (raw is null) return null;

        var norm = MathF.Sqrt(raw.Sum(x => x * x));
        // A near-zero vector has no direction to compare, and dividing by it would give values
        // that match nothing.
        if (norm <= 1e-6f) return null;

        return raw.Select(x => x / norm).ToArray();
    }

    /// <summary>Left unnormalised where something downstream fits a PLDA model to it.</summary>
    public float[]? EmbedRaw(float[] samples, int sampleRate = 16000)
    {
        // Too-short audio returns null rather than a print; callers treat null as "not measured",
        // not as a failure.
        if ((double)samples.Length / sampleRate < MinimumSeconds) return null;

        // One extractor is shared by every caller of Shared, including live windows on pool
        // threads, so streams are computed one at a time.
        lock (_gate)
        {
            using var stream = _extractor.CreateStream();
            stream.AcceptWaveform(sampleRate, samples);
            stream.InputFinished();

            // The extractor can still decline the input after the length check; that is reported
            // as null like any other unmeasured stretch.
            if (!_extractor.IsReady(stream)) return null;
            return _extractor.Compute(stream);
        }
    }

    public void Dispose() => _extractor.Dispose();
}

/// <summary>Groups one voice together offline, for a recording cut into pieces too small to judge alone.</summary>
public sealed class SpeakerClustering
{
    /// <summary>
    /// Two voices this close are the same, however ragged the pyannote regions were that they
    /// were measured over.
    /// </summary>
    public float NeuralMergeThreshold { get; init; } = 0.5f;

    /// <summary>A region shorter than this has too little voice in it for its own embedding to be trusted.</summary>
    public double MinimumDuration { get; init; } = 3.0;

    public string LabelPrefix { get; init; } = "Speaker";

    public static float Distance(float[] a, float[] b)
    {
        float dot = 0;
        // Inputs are expected to be unit vectors from Embed, so this is cosine distance: 0 for the
        // same direction, up to 2 for opposite. Only the shorter length is compared.
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++) dot += a[i] * b[i];
        return 1f - dot;
    }

    /// <summary>
    /// Merges clusters together until the closest ones left are further apart than voices of
    /// the same person ever are.
    /// </summary>
    public List<int> Cluster(List<float[]> embeddings)
    {
        var clusters = Enumerable.Range(0, embeddings.Count).ToDictionary(i => i, i => new List<int> { i });

        // Average-linkage agglomeration, costing O(n²) pairs per merge; stops as soon as the
        // nearest pair exceeds the threshold. With 0.5, average cosine similarity must stay at or
        // above 0.5 to merge.
        while (clusters.Count > 1)
        {
            (int, int, float)? nearest = null;
            // Keys are sorted so ties resolve the same way every run; the strict less-than keeps
            // the first pair found.
            var ids = clusters.Keys.OrderBy(k => k).ToList();

            for (var a = 0; a < ids.Count; a++)
                for (var b = a + 1; b < ids.Count; b++)
                {
                    var dist = AverageDistance(clusters[ids[a]], clusters[ids[b]], embeddings);
                    if (dist < (nearest?.Item3 ?? float.MaxValue))
                        nearest = (ids[a], ids[b], dist);
                }

            if (nearest is null) break;
            if (nearest.Value.Item3 > NeuralMergeThreshold) break;

            // The surviving cluster keeps the lower id, so each cluster's id is the smallest index
            // among its members.
            clusters[nearest.Value.Item1].AddRange(clusters[nearest.Value.Item2]);
            clusters.Remove(nearest.Value.Item2);
        }

        // Ids are indices into the measured list, not consecutive numbers; Label renumbers them.
        var assignment = Enumerable.Range(0, embeddings.Count).ToList();
        foreach (var (cluster, members) in clusters)
            foreach (var i in members) assignment[i] = cluster;
        return assignment;
    }

    private static float AverageDistance(List<int> lhs, List<int> rhs, List<float[]> e)
    {
        float sum = 0;
        foreach (var a in lhs)
            foreach (var b in rhs) sum += Distance(e[a], e[b]);
        return sum / (lhs.Count * rhs.Count);
    }

    /// <summary>One label per segment, in the same order, numbered the way they first spoke.</summary>
    public List<string> Label(List<(double Start, double End)> segments, float[] samples,
        NeuralSpeakerEmbedder? embedder, double sampleRate = 16000, double timeOffset = 0)
    {
        if (segments.Count == 0) return [];

        var embeddings = segments
            .Select(s =>
            {
                // Segment times are absolute, the samples start at timeOffset; clamping keeps a
                // segment overlapping the edge of the buffer inside it.
                var from = Math.Max(0, (int)((s.Start - timeOffset) * sampleRate));
                var to = Math.Min(samples.Length, (int)((s.End - timeOffset) * sampleRate));
                if (embedder is null || s.End - s.Start < MinimumDuration || to <= from) return null;

                try
                {
                    // Embed is always called at its default 16000 rate, whatever sampleRate was
                    // used to cut the slice.
                    return embedder.Embed(samples[from..to]);
                }
                catch (Exception e)
                {
                    Log.File($"speaker model failed: {e.Message}");
                    return null;
                }
            })
            .ToList();

        var measured = embeddings.OfType<float[]>().ToList();
        // With fewer than two voices measured there is nothing to compare, so everyone is one
        // speaker.
        if (measured.Count < 2)
            return segments.Select(_ => $"{LabelPrefix} 1").ToList();

        var assignments = Cluster(measured);

        // Take the speaker for anything too short to judge on its own from whoever spoke last,
        // then number them again — a string of one-word replies which are all the same
        // person, but were too brief each to measure.
        var k = 0;
        // k walks the measured list in step with the non-null embeddings, since Cluster's output
        // is in that order.
        var resolved = embeddings.Select(e => e is not null ? (int?)assignments[k++] : null).ToList();
        // Leading unmeasured segments take the first measured speaker, since nobody has spoken
        // before them.
        var last = resolved.FirstOrDefault(c => c is not null) ?? 0;

        var carried = resolved.Select(c => last = c ?? last).ToList();

        var order = new Dictionary<int, int>();
        // Numbered by first appearance: clusters 4, 0, 4, 2 become 1, 2, 1, 3.
        foreach (var cluster in carried)
            if (!order.ContainsKey(cluster)) order[cluster] = order.Count + 1;

        return carried.Select(c => $"{LabelPrefix} {order[c]}").ToList();
    }
}

/// <summary>Who is heard in one window of a live capture, measured by the neural model.</summary>
public sealed class AcousticWindowDiarizer : IWindowDiarizer
{
    private readonly SpeakerClustering _clustering = new() { LabelPrefix = "local" };

    public Task<List<SpeakerReconciler.Span>> ClusterAsync(
        float[] samples, int windowStartMs, List<SpeakerReconciler.Span> spans,
        double sampleRate, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // Nothing to label: return empty rather than a single-speaker list.
            if (spans.Count == 0 || samples.Length == 0) return new List<SpeakerReconciler.Span>();

            var labels = _clustering.Label(
                spans.Select(s => (s.StartMs / 1000.0, s.EndMs / 1000.0)).ToList(),
                samples, NeuralSpeakerEmbedder.Shared(), sampleRate,
                timeOffset: windowStartMs / 1000.0);

            return spans.Zip(labels, (s, l) => new SpeakerReconciler.Span(l, s.StartMs, s.EndMs)).ToList();
        }, ct);
}
