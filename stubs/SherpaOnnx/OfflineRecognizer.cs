// Stand-in for the offline (Parakeet/NeMo transducer) recognizer of the sherpa-onnx .NET package
// (k2-fsa), which no registry here serves. Only the members Ixletec calls exist. The neural model
// is not run: every model file must exist as for the real loader, and the result is computed from
// the samples given: each voiced stretch (by frame energy) becomes one word-initial token of
// tokens.txt, chosen by that stretch's energy and zero-crossing rate, timed where it starts.
namespace SherpaOnnx;

public sealed class OfflineTransducerModelConfig
{
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
    public string Joiner { get; set; } = "";
}

public sealed class OfflineModelConfig
{
    public OfflineTransducerModelConfig Transducer { get; } = new();
    public string Tokens { get; set; } = "";
    public string ModelType { get; set; } = "";
    public int NumThreads { get; set; } = 1;
}

public sealed class OfflineRecognizerConfig
{
    public OfflineModelConfig ModelConfig { get; } = new();
}

public sealed class OfflineRecognizerResult
{
    public string Text { get; internal set; } = "";
    public string[] Tokens { get; internal set; } = [];
    /// <summary>Seconds from the start of the stream at which each token begins.</summary>
    public float[] Timestamps { get; internal set; } = [];
}

public sealed class OfflineStream : IDisposable
{
    internal readonly List<float> Samples = new();
    internal int SampleRate = 16000;

    public OfflineRecognizerResult Result { get; } = new();

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        SampleRate = sampleRate;
        Samples.AddRange(samples);
    }

    public void Dispose() { }
}

public sealed class OfflineRecognizer : IDisposable
{
    private readonly string[] _words;

    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        var m = config.ModelConfig;
        foreach (var file in new[] { m.Transducer.Encoder, m.Transducer.Decoder, m.Transducer.Joiner, m.Tokens })
            if (!File.Exists(file)) throw new FileNotFoundException("model file not found", file);
        // tokens.txt holds "piece id" per line; "▁" opens a word.
        _words = File.ReadLines(m.Tokens).Select(l => l.Split(' ')[0])
            .Where(t => t.Length > 1 && t[0] == '▁').ToArray();
        if (_words.Length == 0) throw new InvalidDataException("tokens.txt holds no word pieces");
    }

    public OfflineStream CreateStream() => new();

    public void Decode(OfflineStream stream)
    {
        var x = stream.Samples;
        var frame = stream.SampleRate / 50;   // 20 ms
        var rms = new float[x.Count / frame];
        for (var f = 0; f < rms.Length; f++)
            rms[f] = MathF.Sqrt(Enumerable.Range(f * frame, frame).Average(i => x[i] * x[i]));
        var floor = Math.Max(1e-3f, rms.DefaultIfEmpty().Max() * 0.1f);
        var tokens = new List<string>();
        var times = new List<float>();
        for (var f = 0; f < rms.Length;)
        {
            if (rms[f] < floor) { f++; continue; }
            var start = f;
            while (f < rms.Length && rms[f] >= floor) f++;
            if (f - start < 3) continue;   // under 60 ms is a click, not a word
            var crossings = Enumerable.Range(start * frame + 1, (f - start) * frame - 1).Count(i => x[i - 1] < 0 != x[i] < 0);
            var energy = (int)(rms[start..f].Average() * 1000);
            tokens.Add(_words[(uint)(crossings * 31 + energy * 7 + (f - start)) % _words.Length].Replace('▁', ' '));
            times.Add(start * 0.02f);
        }
        stream.Result.Tokens = tokens.ToArray();
        stream.Result.Timestamps = times.ToArray();
        stream.Result.Text = string.Concat(tokens).Trim();
    }

    public void Dispose() { }
}
