using Ixletec.Core;
using SherpaOnnx;

namespace Ixletec.Speech;

/// <summary>
/// NVIDIA Parakeet TDT v3 through sherpa-onnx. It hears the language by itself and takes no word
/// list: it writes what it heard. One decode at a time.
/// </summary>
public sealed class ParakeetTranscriber : ISegmentTranscriber, IDisposable
{
    private static SpeechModelFiles.Bundle Files => SpeechModelFiles.Parakeet;
    public static bool IsDownloaded => Files.IsDownloaded;
    public static long ApproximateBytes => Files.ApproximateBytes;

    private OfflineRecognizer? _recognizer;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Cannot be told the meeting's language, so the meeting's guard judges what it hears.</summary>
    public bool IsToldLanguage => false;

    /// <summary>Fetches whatever files are missing, then loads the model.</summary>
    public async Task LoadAsync(IProgress<double>? progress = null)
    {
        if (!IsDownloaded) await Files.DownloadAsync(progress).ConfigureAwait(false);
        var config = new OfflineRecognizerConfig
        {
            ModelConfig =
            {
                Transducer =
                {
                    Encoder = Files.PathOf("encoder.int8.onnx"),
                    Decoder = Files.PathOf("decoder.int8.onnx"),
                    Joiner = Files.PathOf("joiner.int8.onnx"),
                },
                Tokens = Files.PathOf("tokens.txt"),
                ModelType = "nemo_transducer",
                NumThreads = Math.Clamp(Environment.ProcessorCount - 2, 1, 8),
            },
        };
        _recognizer = await Task.Run(() => new OfflineRecognizer(config)).ConfigureAwait(false);
        Log.File("loaded Parakeet");
    }

    public async Task<string> DictateAsync(float[] samples, CancellationToken ct) =>
        (await DecodeAsync(samples, ct).ConfigureAwait(false)).Text;

    /// <summary>One word per token that opens one, on the meeting clock.</summary>
    public async Task<List<TimedWord>> TranscribeAsync(float[] samples, AudioTrack source, int startMs,
        CancellationToken ct = default)
    {
        var result = await DecodeAsync(samples, ct).ConfigureAwait(false);
        var words = new List<TimedWord>();
        var offset = startMs / 1000.0;
        for (var i = 0; i < result.Tokens.Length; i++)
        {
            var token = result.Tokens[i].Replace('▁', ' ');
            double start = offset + result.Timestamps[i];
            // A token ends where the next begins; the last at the end of the samples.
            double end = offset + (i + 1 < result.Tokens.Length ? result.Timestamps[i + 1] : samples.Length / 16000.0);
            if (words.Count == 0 || token.StartsWith(' '))
            {
                if (token.Trim().Length > 0) words.Add(new TimedWord(token.Trim(), start, end));
            }
            else words[^1] = words[^1] with { Text = words[^1].Text + token, End = end };
        }
        return words;
    }

    private async Task<OfflineRecognizerResult> DecodeAsync(float[] samples, CancellationToken ct)
    {
        var recognizer = _recognizer ?? throw new InvalidOperationException("Parakeet is not loaded.");
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                using var stream = recognizer.CreateStream();
                stream.AcceptWaveform(16000, samples);
                recognizer.Decode(stream);
                return stream.Result;
            }, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public void Dispose() => _recognizer?.Dispose();
}
