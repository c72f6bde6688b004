/*
 * Declares contracts only: a model that completes text from instructions and input, a named
 * polisher with an expected latency, a vocabulary receiver, a source of audio samples for a
 * millisecond range of one track, and a diarizer returning speaker spans for a window.
 */
namespace Ixletec.Core;
public interface IMeetingTextModel
{
    Task<string> CompleteAsync(string instructions, string input, CancellationToken ct = default);
}
public interface IPolisher
{
    string Name { get; }
    int ExpectedLatencyMs { get; }
    Task<string> PolishAsync(
        string text, PolishContext context,
        CancellationToken ct = default);
}
public interface IVocabularyAware
{
    void SetVocabulary(Vocabulary vocabulary);
}
public interface IAudioWindowProvider
{
    float[] Samples(int fromMs, int toMs, AudioTrack source);
}
public interface IWindowDiarizer
{
    Task<List<SpeakerReconciler.Span>> ClusterAsync(
        float[] samples, int windowStartMs, List<SpeakerReconciler.Span> spans,
        double sampleRate, CancellationToken ct = default);
}
