using System.Text.Json.Serialization;

namespace Ixletec.Core;

/// <summary>
/// Meeting notes assembled from chunk-level summaries of a long transcript.
///
/// The body is cut into context-sized pieces, each piece is reduced on its own,
/// and one final pass writes the notes from the reduced material.
/// </summary>
public static class MeetingNotesWriter
{
    /// <summary>
    /// How many pieces are summarised at once. Each is its own request, so this is
    /// what stands between a long meeting and minutes of waiting.
    /// </summary>
    public const int ParallelParts = 3;

    public static async Task<string> WriteAsync(
        string body, TranscriptionLanguage language, DateTimeOffset heldOn,
        AppSettings settings, double seconds, CancellationToken ct = default)
    {
        // The notes endpoint is tried first; the text endpoint serves as the fallback below.
        var notes = settings.NotesEndpoint;
        var vocabulary = settings.Vocabulary;
        var guidance = vocabulary.PromptClause(language);
        // Vocabulary guidance, when there is any, follows the summary instructions after a blank
        // line.
        var instructions = guidance == null
            ? settings.SummaryInstructions(language)
            : settings.SummaryInstructions(language) + "\n\n" + guidance;
        Log.File("meeting summary: " + TranscriptionLanguages.Raw(language) + ", model " + notes.Model);
        // Vocabulary.Apply runs on the finished notes, so its replacements also reach text the
        // model wrote.
        try { return vocabulary.Apply(await WriteAsync(body, language, instructions, heldOn, notes, seconds, ct).ConfigureAwait(false)); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            var text = settings.TextEndpoint;
            // Retrying on the same model would repeat the failure, so the original exception
            // surfaces instead.
            if (text.Model == notes.Model) throw;
            Log.File($"meeting summary with {notes.Model} failed ({e.Message}); trying {text.Model}");
            return vocabulary.Apply(await WriteAsync(body, language, instructions, heldOn, text, seconds, ct).ConfigureAwait(false));
        }
    }

    /// One notes endpoint: the final pass, and — when the body is too long for
    /// one context window — one reduction round per chunk before it.
    private static async Task<string> WriteAsync(
        string body, TranscriptionLanguage language, string instructions, DateTimeOffset heldOn,
        CloudEndpoint endpoint, double seconds, CancellationToken ct)
    {
        // The client's 300-second limit sits beside the caller's per-request deadline of seconds.
        var client = new CloudClient(endpoint, CredentialStore.Token(endpoint), TimeSpan.FromSeconds(300));
        Task<string> Ask(string part, CancellationToken token) => Deadline.WithTimeout(seconds, "Meeting summary",
            t => client.CompleteAsync(SummaryPrompt.Assemble(instructions, part, language, heldOn), t), token);

        // A hosted summary model accepts far more than the local default of 6k.
        var limit = endpoint.SendsDataOffMachine ? 24000 : 6000;

        // Each round replaces input with the joined reductions, so later rounds summarise
        // summaries.
        var input = body;
        // At most 8 rounds; a body that still needs splitting after that ends in the context-limit
        // error.
        for (var round = 0; round < 8; round++)
        {
            var chunks = TranscriptChunker.Split(input, limit);
            // Once the input fits one chunk, the final pass writes the notes from it.
            if (chunks.Count == 1)
                return await Ask(input, ct).ConfigureAwait(false);

            Log.File($"meeting summary: round {round + 1}, {chunks.Count} parts of {input.Length} characters");

            // A part's reduction is independent of every other, so they run side by
            // side.
            var reduced = await Parallelism.MapAsync(chunks, ParallelParts, Ask, ct).ConfigureAwait(false);
            // Reductions are joined in chunk order, assuming MapAsync returns results in input
            // order.
            var combined = string.Join("\n\n", reduced);

            // A round that does not shorten the input cannot converge. Say what
            // happened instead of spinning.
            if (combined.Length >= input.Length) throw new PolishException(
                "The summary model did not shorten the transcript enough.");
            input = combined;
        }
        // Reached only after 8 rounds that each shortened the input but never fit one chunk.
        throw new PolishException("Summary context limit reached.");
    }
}
