using Ixletec.Core;

namespace Ixletec.Speech;

/// <summary>
/// Meeting stretches through Whisper, told the meeting's language and primed with the written
/// forms of the user's dictionary. Words come back on the meeting clock.
/// </summary>
public sealed class WhisperSegmentTranscriber : ISegmentTranscriber, IVocabularyAware, IDisposable
{
    private readonly WhisperEngine _engine;
    private readonly TranscriptionLanguage _language;
    private volatile Vocabulary _vocabulary;

    public WhisperSegmentTranscriber(WhisperEngine engine, TranscriptionLanguage language, Vocabulary vocabulary)
    {
        _engine = engine;
        _language = language;
        _vocabulary = vocabulary;
    }

    /// <summary>Automatic leaves the language to Whisper, so the meeting's guard has to judge it.</summary>
    public bool IsToldLanguage => _language != TranscriptionLanguage.Auto;

    public void SetVocabulary(Vocabulary vocabulary) => _vocabulary = vocabulary;

    public async Task<List<TimedWord>> TranscribeAsync(float[] samples, AudioTrack source, int startMs,
        CancellationToken ct = default)
    {
        var result = await _engine.TranscribeAsync(samples, source, startMs / 1000.0, _vocabulary.WhisperPrompt(), _language,
            wordTimestamps: true, ct: ct).ConfigureAwait(false);
        return result.Words ?? [];
    }

    public void Dispose() => _engine.Dispose();
}
