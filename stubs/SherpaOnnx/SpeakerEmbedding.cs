// Stand-in for the speaker-embedding part of the sherpa-onnx .NET package (k2-fsa), which no
// registry here serves. Only the members Ixletec calls exist. The neural model is not run: the
// model file must exist as for the real loader, and the embedding is the voice's long-term
// average spectrum (256 log band energies) computed from the samples given.
namespace SherpaOnnx;

public sealed class SpeakerEmbeddingExtractorConfig
{
    public string Model { get; set; } = "";
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
}

/// <summary>Samples fed to an extractor, in order.</summary>
public sealed class OnlineStream : IDisposable
{
    internal readonly List<float> Samples = new();
    internal bool Finished;

    public void AcceptWaveform(int sampleRate, float[] samples) => Samples.AddRange(samples);
    public void InputFinished() => Finished = true;
    public void Dispose() { }
}

public sealed class SpeakerEmbeddingExtractor : IDisposable
{
    private const int Frame = 512, Dim = Frame / 2;
    private static readonly float[] Cos = new float[Dim * Frame], Sin = new float[Dim * Frame];

    static SpeakerEmbeddingExtractor()
    {
        for (var k = 0; k < Dim; k++)
            for (var n = 0; n < Frame; n++)
            {
                var a = 2 * Math.PI * k * n / Frame;
                Cos[k * Frame + n] = (float)Math.Cos(a);
                Sin[k * Frame + n] = (float)Math.Sin(a);
            }
    }

    public SpeakerEmbeddingExtractor(SpeakerEmbeddingExtractorConfig config)
    {
        if (!File.Exists(config.Model)) throw new FileNotFoundException("speaker embedding model not found", config.Model);
    }

    public OnlineStream CreateStream() => new();

    public bool IsReady(OnlineStream stream) => stream.Finished && stream.Samples.Count >= Frame;

    /// <summary>Mean log power of each of 256 frequency bands over the stream's frames.</summary>
    public float[] Compute(OnlineStream stream)
    {
        var x = stream.Samples;
        var sum = new float[Dim];
        var frames = x.Count / Frame;
        for (var f = 0; f < frames; f++)
            for (var k = 0; k < Dim; k++)
            {
                float re = 0, im = 0;
                for (var n = 0; n < Frame; n++)
                {
                    var s = x[f * Frame + n];
                    re += s * Cos[k * Frame + n];
                    im += s * Sin[k * Frame + n];
                }
                sum[k] += MathF.Log(1e-6f + re * re + im * im);
            }
        var mean = sum.Average() / frames;
        return sum.Select(v => v / frames - mean).ToArray();
    }

    public void Dispose() { }
}
