using Ixletec.Core;
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace Ixletec.Speech;

/// <summary>
/// A model file could not be opened or loaded.
/// </summary>
public sealed class WhisperException : Exception
{
    public WhisperException(string message, Exception? inner = null) : base(message, inner) { }

    public static WhisperException ModelNotFound(string path) => new(
        $"{Path.GetFileNameWithoutExtension(path)} is not downloaded yet. " +
        "Download it under Settings → Models.");
}

/// <summary>
/// whisper.cpp through whisper.net. The model is loaded once and kept for the
/// app's lifetime; each completed utterance is a separate transcription call.
/// Single inference at a time (whisper.cpp contexts are not reentrant).
/// </summary>
public sealed class WhisperEngine : IDisposable
{
    private readonly string _modelPath;
    private readonly int _threads;
    private WhisperFactory? _factory;
    /// <summary>
    /// One processor, reused for every utterance and re-pointed when the
    /// detected language changes. whisper.cpp allocates per state, not per
    /// processor, so rebuilding one per call released and regrew several
    /// hundred megabytes after every single utterance — continuous dictation
    /// turned into an endless cycle of multi-second stalls.
    /// </summary>
    private WhisperProcessor? _processor;
    private (string Prompt, bool Words) _processorKey;
    private string? _processorLanguage;
    private WhisperProcessor? _detector;
    /// <summary>
    /// Set without the gate, so Load can see it from any thread once Dispose has begun.
    /// </summary>
    private volatile bool _disposed;
    private readonly object _loadLock = new();

    // CUDA is redistributed as its own NuGet package, so Whisper.net must look
    // there first.
    static WhisperEngine() =>
        RuntimeOptions.RuntimeLibraryOrder = [RuntimeLibrary.Cuda, RuntimeLibrary.Vulkan, RuntimeLibrary.Cpu];

    // Whisper.NET shares one non-reentrant context
    private readonly SemaphoreSlim _gate = new(1, 1);

    public WhisperEngine(string modelPath, int? threads = null)
    {
        _modelPath = modelPath;
        // Leave headroom for the capture pipeline and the UI on small machines,
        // but do not starve a quad-core laptop: cap at 8.
        _threads = threads ?? Math.Clamp(Environment.ProcessorCount - 2, 1, 8);
    }

    public string ModelFileName => Path.GetFileName(_modelPath);
    public bool IsLoaded => _factory is not null;

    /// <summary>
    /// Tiny.en / base.en and friends only know English. Recognition-only
    /// language selection against such a model would silently produce
    /// gibberish, so callers check this and warn instead.
    /// </summary>
    public bool IsMultilingual => !ModelFileName.Contains(".en.");

    /// <summary>Loads the model ahead of time so the first transcription does not stall.</summary>
    public void Load()
    {
        // This check comes before the disposal check, so a loaded engine keeps answering Load even
        // after Dispose until the background release clears the factory.
        if (_factory is not null) {
            return;
        }
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!File.Exists(_modelPath)) {
            throw WhisperException.ModelNotFound(_modelPath);
        }
        lock (_loadLock) {
            if (_factory is not null) {
                return;
            }
            try {
                // Test rigs bisect GPU issues by removing the variable, not by
                // patching the precompiled library's CPU fallback.
                var gpu = Environment.GetEnvironmentVariable("IXLETEC_USE_CPU") != "1";
                _factory = WhisperFactory.FromPath(_modelPath, new WhisperFactoryOptions
                {
                    UseGpu = gpu,
                    // Halves the attention cost on GPU and trims CPU work too.
                    UseFlashAttention = gpu,
                });
                Log.File($"loaded Whisper model {ModelFileName} ({RuntimeOptions.LoadedLibrary?.ToString() ?? "runtime unknown"})");
            }
            catch (Exception ex) {
                throw new WhisperException($"Failed to load Whisper model at {_modelPath}.", ex);
            }
        }
    }

    /// <summary>
    /// <paramref name="prompt"/> is the passage-stitching context: text that
    /// spans an utterance boundary is duplicated or mis-cased because whisper
    /// never sees the previous words. The tail of the last finalised text,
    /// conditioned into the next call, keeps it whole. Null for the first
    /// utterance and for dictate/meeting, where segments are not stitched.
    /// </summary>
    public async Task<TranscriptionResult> TranscribeAsync(
        float[] samples, AudioTrack track, double timeOffset = 0, string? prompt = null,
        TranscriptionLanguage language = default, bool wordTimestamps = false,
        CancellationToken ct = default)
    {
        // Load runs outside the gate; it serialises its own first load so only one factory
        // is built.
        Load();
        if (samples.Length == 0) {
            // Empty audio returns before the gate is taken and never touches the native context.
            return new TranscriptionResult([], null, null);
        }

        var effective = language;
        if (TranscriptionLanguages.RequiresMultilingualModel(language) && !IsMultilingual) {
            // An English-only model cannot do anything but English. Falling
            // back to automatic detection beats handing back a restricted
            // transcript the translation step would then mislabel as English.
            Log.File($"model {ModelFileName} is English-only; {TranscriptionLanguages.Raw(language)} was requested");
            effective = TranscriptionLanguage.Auto;
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try {
            // "auto" reaches whisper when no code is set, which lets it detect the language. An
            // empty prompt is turned into null so that "" and null share one cached processor
            // instead of causing a rebuild.
            var proc = Processor(
                TranscriptionLanguages.WhisperCode(effective) ?? "auto",
                string.IsNullOrEmpty(prompt) ? null : prompt,
                wordTimestamps);

            var segments = new List<TranscriptSegment>();
            var tokens = new List<WhisperWordAssembler.Token>();
            string? detected = null;
            await foreach (var segment in proc.ProcessAsync(samples, ct).ConfigureAwait(false)) {
                // Only the first segment's language is kept for the whole utterance.
                detected ??= segment.Language;
                var text = segment.Text.Trim();
                if (text.Length > 0) {
                    // The offset turns times within the chunk into times within the recording; for
                    // example, a segment at 1.2 s in a chunk at offset 30 reads 31.2 s.
                    segments.Add(new TranscriptSegment(
                        segment.Start.TotalSeconds + timeOffset,
                        segment.End.TotalSeconds + timeOffset,
                        text, track, segment.NoSpeechProbability));
                }
                if (wordTimestamps && segment.Tokens is not null) {
                    foreach (var t in segment.Tokens) {
                        // Token times are cast to int before assembly, and any fractional part is
                        // dropped.
                        tokens.Add(new WhisperWordAssembler.Token(
                            t.Text ?? "", (int)t.Start, (int)t.End, IsSpecial(t)));
                    }
                }
            }
            var words = wordTimestamps
                ? WhisperWordAssembler.Assemble(tokens, timeOffset)
                : [];
            return new TranscriptionResult(segments, detected, words);
        }
        catch (Exception) {
            // The processor may be half-used after a cancel — start the next
            // call from a fresh one.
            DropProcessor();
            throw;
        }
        finally {
            _gate.Release();
        }
    }

    /// <summary>
    /// Reuses the resident processor, building one only when the conditioning
    /// prompt or the word-timestamps flag changed — both are decided at build
    /// time. The language moves on the processor itself, which costs nothing.
    /// </summary>
    private WhisperProcessor Processor(string language, string? prompt, bool words)
    {
        // Changing the prompt rebuilds the processor, so a prompt that differs on every utterance
        // brings back a rebuild per call.
        if (_processor is null || _processorKey.Prompt != prompt || _processorKey.Words != words) {
            DropProcessor();
            var builder = _factory!.CreateBuilder()
                .WithThreads(_threads)
                // Stops hallucination runaway and trims latency. Every utterance
                // is decoded independently; carrying the previous utterance's
                // text below decides whether that ends at a boundary.
                .WithNoContext()
                .WithTemperature(0.0f)
                .WithLanguage(language)
                .WithGreedySamplingStrategy(_ => { });
            if (words) {
                builder = builder.WithTokenTimestamps();
            }
            if (prompt is not null) {
                builder = builder.WithPrompt(prompt);
            }
            _processor = builder.Build();
            _processorKey = (prompt, words);
            _processorLanguage = language;
        }
        else if (_processorLanguage != language) {
            // A language change alone keeps the same state, so no new allocation follows.
            _processor.ChangeLanguage(language);
            _processorLanguage = language;
        }
        return _processor;
    }

    private void DropProcessor()
    {
        try {
            _processor?.Dispose();
        }
        catch (Exception) { }
        _processor = null;
        _processorLanguage = null;
    }

    // Whisper's control tokens ("[_BEG_]", "[_TT_42]", "<|en|>") carry timings
    // but no words.
    private static bool IsSpecial(WhisperToken t) =>
        (t.Text ?? "").StartsWith("[_") || (t.Text ?? "").StartsWith("<|");

    /// <summary>
    /// Detects the spoken language from a sample of audio, with the model's
    /// probability for it. Null for English-only models and empty audio.
    /// </summary>
    public async Task<(string Language, float Probability)?> DetectLanguageAsync(float[] samples, CancellationToken ct = default)
    {
        Load();
        if (!IsMultilingual || samples.Length == 0) {
            // Null is the answer for unsupported models and silent input, so callers must treat
            // null as "unknown" and not as an error.
            return default;
        }
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try {
            // The detector is a separate processor from _processor, so detection never disturbs
            // the transcriber's prompt or language.
            var detector = _detector ??= _factory!.CreateBuilder().WithThreads(_threads).WithLanguage("auto").Build();
            var (language, probability) = detector.DetectLanguageWithProbability(samples);
            return language is null ? default(ValueTuple<string, float>?) : (language, probability);
        }
        catch (Exception) {
            // The detector's state is rebuilt on the next call, same as the
            // transcriber's.
            _detector?.Dispose();
            _detector = null;
            throw;
        }
        finally {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed) {
            return;
        }
        // The flag is set first so that a second Dispose returns at once while the release is
        // still running.
        _disposed = true;
        // Off the app's main thread: a release that wedges inside the native
        // model must not take the shutdown of Ixletec with it.
        Task.Run(async () =>
        {
            // Whisper contexts are not reentrant — let an in-flight call finish
            // before its state is freed underneath it.
            await _gate.WaitAsync().ConfigureAwait(false);
            try {
                // The gate is held here, so no transcription or detection can reach these native
                // handles while they are freed. Calls that arrive later reload through Load only
                // until _disposed stops them there.
                DropProcessor();
                _detector?.Dispose();
                _detector = null;
                _factory?.Dispose();
                _factory = null;
            }
            catch (Exception ex) {
                Log.File($"Whisper model not released cleanly: {ex.Message}");
            }
            finally {
                _gate.Release();
            }
        });
    }
}
