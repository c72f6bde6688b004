using Ixletec.Core;

namespace Ixletec.App;

/// <summary>
/// What the Intelligence screen needs in order to say plainly how an utterance will be tidied.
/// <see cref="Resolve"/> names the backend that will actually serve a request.
/// </summary>
public static class PolishRouter
{
    /// <summary>
    /// The backend that will serve a request: <c>Endpoint</c> when it is the chosen backend and an
    /// endpoint is configured, otherwise <c>Passthrough</c>, so the transcription is inserted unchanged.
    /// </summary>
    public static PolishBackendKind Resolve(PolishBackendKind backend, bool endpointConfigured)
        => backend == PolishBackendKind.Endpoint && endpointConfigured
            ? PolishBackendKind.Endpoint
            : PolishBackendKind.Passthrough;

    /// <summary>
    /// One line, in the product's own voice, on how transcriptions are rewritten. Names the backend
    /// that will actually run, because a setting that resolves somewhere unexpected is exactly what
    /// a user needs to be told.
    /// </summary>
    public static string Explain(PolishBackendKind configured, PolishBackendKind resolved,
        bool endpointIsLocal = false)
    {
        // Only the resolved backend decides whether text leaves the machine, so an Endpoint setting
        // with no endpoint never reaches the server wording below.
        if (resolved == PolishBackendKind.Endpoint)
            return endpointIsLocal
                ? "A language model running on this PC rewrites each dictation — it removes fillers by meaning and shapes the text into an email, a list or a short message on its own. Nothing leaves the machine."
                : "The configured endpoint rewrites each dictation — it removes fillers by meaning and shapes the text into an email, a list or a short message on its own. What you dictate is sent to that server.";

        // Reaching here means nothing polishes; the configured value only picks between "chosen
        // off" and "chosen but unconfigured", so the user learns why the setting had no effect.
        return configured == PolishBackendKind.Passthrough
            ? "No polishing. The transcription is inserted unchanged, including any fillers and repetitions. Everything stays on this PC."
            : "No endpoint is configured, so the transcription is inserted unchanged. Configure an endpoint under Models to enable polishing.";
    }
}
