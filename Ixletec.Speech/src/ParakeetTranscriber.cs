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

    /// <summary>Fetches whatever files are missing when a progress reporter asks for the download
    /// (without one, missing files fail the load so the caller can fall back), then loads the model.</summary>
    public async Task LoadAsync(IProgress<double>? progress = null)
    {
        if (!IsDownloaded && progress == null) throw new FileNotFoundException("The Parakeet model is not downloaded.");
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

    /// <summary>
    /// The tokens joined into words the way Whisper's are (a "▁" opens a word), on the meeting
    /// clock. A token ends where the next begins; the last at the end of the samples.
    /// </summary>
    public async Task<List<TimedWord>> TranscribeAsync(float[] samples, AudioTrack source, int startMs,
        CancellationToken ct = default)
    {
        var result = await DecodeAsync(samples, ct).ConfigureAwait(false);
        var ends = result.Timestamps.Skip(1).Append(samples.Length / 16000f);
        return WhisperWordAssembler.Assemble(result.Tokens.Zip(result.Timestamps, ends).Select(t =>
            new WhisperWordAssembler.Token(t.First.Replace('▁', ' '), Centiseconds(t.Second), Centiseconds(t.Third))),
            startMs / 1000.0);
    }

    private static int Centiseconds(float seconds) => (int)Math.Round(seconds * 100);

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
