using System.Text.Json;

namespace Ixletec.Core;

/// <summary>
/// Replaces SPEAKER_00 with the names the recording actually used.
///
/// Diarization clusters voices but names nobody. The names are in the transcript.
/// </summary>
public static class SpeakerNamer
{
    public static async Task<MeetingTranscript> NameAsync(
        MeetingTranscript transcript, AppSettings settings, CancellationToken ct = default)
    {
        // Every distinct label, numbered or not; the non-numbered ones are used later as names
        // already taken.
        var speakers = transcript.Segments.Select(s => s.Speaker).ToHashSet();
        var numbered = speakers.Where(SpeakerNaming.IsNumbered).ToHashSet();
        // Nothing to name, or summaries are not cloud-backed: the transcript comes back unchanged.
        if (numbered.Count == 0 || settings.SummaryBackend != SummaryBackend.Endpoint) return transcript;

        // A pass is sent the transcript, so it obeys the text endpoint's
        // approval rather than running unapproved because it is "only" a pass.
        var endpoint = settings.TextEndpoint;
        // An endpoint with any Problem is skipped silently instead of failing the meeting.
        if (endpoint.Problem != null) return transcript;

        // Hosted models accept far more context than 6k characters.
        var budget = endpoint.SendsDataOffMachine ? 24000 : 6000;
        var whole = TranscriptExporter.PlainText(transcript);
        // Only the first budget characters are sent; e.g. a 50,000-character transcript on a local
        // endpoint sends its opening 6,000.
        var passage = whole[..Math.Min(budget, whole.Length)];
        var prompt = SpeakerNaming.Prompt(passage,
            numbered.OrderBy(n => n, StringComparer.Ordinal), settings.LocalUserName);

        try
        {
            var client = new CloudClient(endpoint, CredentialStore.Token(endpoint), TimeSpan.FromSeconds(60));
            var reply = await Deadline.WithTimeout(60, "Speaker names",
                t => client.CompleteAsync(prompt, t), ct).ConfigureAwait(false);

            // Proposed names are checked against the passage and each speaker's
            // own words before any is kept.
            var said = transcript.Segments.GroupBy(s => s.Speaker)
                .ToDictionary(g => g.Key, g => string.Join(" ", g.Select(s => s.Text)));
            // Existing real names are passed so the parser can weigh proposals against names
            // already used.
            var knownSpeakers = speakers.Except(numbered).ToHashSet();
            var renames = SpeakerNaming.Parse(reply, numbered, passage, knownSpeakers, said);
            // Counts occurrences of "name" in the raw reply as a rough count of proposals, only
            // for the log line.
            var given = reply.Split("\"name\"", StringSplitOptions.None).Length - 1;
            if (given > renames.Count)
                Log.File($"speaker naming: kept {renames.Count} of {given} proposed names; the rest had no evidence in the transcript");
            if (renames.Count == 0)
            {
                Log.File("speaker naming: no speaker could be named from the transcript");
                return transcript;
            }

            // Renames go to a clone, so the caller's transcript stays untouched if anything below
            // fails.
            var named = transcript.Clone();
            foreach (var (label, name) in renames)
                named.CorrectSpeaker(label, name);
            // The summary is carried over explicitly onto the renamed copy.
            named.Summary = transcript.Summary;
            Log.File("speaker naming: " +
                string.Join(", ", renames.Select(n => n.Key + " → " + n.Value).OrderBy(s => s)));
            return named;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Any failure except cancellation leaves the transcript unnamed; cancellation still
            // propagates.
            Log.File("speaker naming failed: " + e.Message);
            return transcript;
        }
    }
}
