/*
 * Tests the parsing and failure rules under the speech, text-model and storage jobs. A
 * CloudStandIn counts requests, which shows when a call was never sent. Remote replies are parsed
 * into transcripts, cleaned lines, overview items and speaker names, and anything not grounded in
 * the given ids or transcript is dropped. Local history and settings files are loaded after damage
 * or in an older shape.
 */
using Ixletec.Core;
using Ixletec.Speech;
using Xunit;
using Kind = Ixletec.Core.MeetingStateItem.ItemKind;

namespace Ixletec.Tests;

/// <summary>The rules and error paths the jobs rest on.</summary>
[Collection("data")]
public class RulesTests
{
    [Fact]
    public async Task SpeechIsNeverSentUnaskedAndABadAnswerSaysWhy()
    {
        using var cloud = new CloudStandIn();
        var down = new CloudEndpoint(CloudApiFormat.OpenAICompatible, cloud.Url + "/v1/audio/transcriptions", "down-whisper");
        var speech = Make.Speech(0, 1, 0);
        // A 503 is reported as an IOException whose message carries the status and the response
        // body.
        var failed = await Assert.ThrowsAsync<IOException>(() => new RemoteTranscriber(down, "").TranscribeAsync(speech, TranscriptionLanguage.English));
        Assert.Equal("Transcription endpoint returned 503: down-whisper is down", failed.Message);
        var offMachine = down with { Url = "https://speech.example/v1/audio/transcriptions" };
        // This call also fails, and the single request counted below shows that it never reached
        // the local cloud.
        await Assert.ThrowsAsync<IOException>(() => new RemoteTranscriber(offMachine, "").TranscribeAsync(speech, TranscriptionLanguage.English));
        Assert.Single(cloud.Requests);

        // The language name "German" becomes "de". Text is trimmed, and segments that are blank or
        // have no text are dropped.
        var timed = RemoteTranscriber.Parse("""{"language": "German", "segments": [{"text": " Hallo ", "start": 0.5, "end": 1.25}, {"text": " "}, {"start": 2}]}""", TranscriptionLanguage.English);
        Assert.Equal(("de", "Hallo", 0.5, 1.25), (timed.Language, timed.Segments.Single().Text, timed.Segments[0].Start, timed.Segments[0].End));
        // A region tag such as "nl-NL" is cut to "nl", and a reply without segments still yields
        // its flat text.
        var flat = RemoteTranscriber.Parse("""{"language": "nl-NL", "text": " Hoi "}""", default);
        Assert.Equal(("nl", "Hoi"), (flat.Language, flat.Text));
        Assert.Equal("es", RemoteTranscriber.Parse("""{"language": "spanish", "text": "Hola"}""", default).Language);
        Assert.Empty(RemoteTranscriber.Parse("""{"text": "  "}""", default).Segments);
        // Both a JSON array root and a non-JSON body fail with IOException, not a parse exception.
        Assert.Throws<IOException>(() => RemoteTranscriber.Parse("""["text"]""", default));
        Assert.Throws<IOException>(() => RemoteTranscriber.Parse("<html>502</html>", default));
    }

    [Fact]
    public async Task TheTextModelIsReachedInEitherFormatAndAFailureSaysWhy()
    {
        using var cloud = new CloudStandIn { Chat = p => p.ToUpperInvariant() };
        var anthropic = new CloudEndpoint(CloudApiFormat.Anthropic, cloud.Url + "/v1/messages", "claude");
        Assert.Equal("HI", await new CloudClient(anthropic, "key").CompleteAsync("hi"));
        Assert.Equal(("key", "2023-06-01"), (cloud.Requests[0].Headers["x-api-key"], cloud.Requests[0].Headers["anthropic-version"]));
        // An empty key fails with MissingApiKey before any request is sent.
        var noKey = await Assert.ThrowsAsync<PolishException>(() => new CloudClient(anthropic, "").CompleteAsync("hi"));
        Assert.Equal(PolishException.MissingApiKey().Message, noKey.Message);
        // The model name "down-1" makes the CloudStandIn answer 503, and the message includes its
        // body.
        var down = await Assert.ThrowsAsync<PolishException>(() => new CloudClient(anthropic with { Model = "down-1" }, "key").CompleteAsync("hi"));
        Assert.Equal("The endpoint returned 503: down-1 is down", down.Message);
        var offMachine = new CloudEndpoint(CloudApiFormat.OpenAICompatible, "https://llm.example/v1/chat/completions", "m");
        await Assert.ThrowsAsync<PolishException>(() => new CloudClient(offMachine, "").CompleteAsync("hi"));
        // Whitespace-only text comes back empty without asking the model.
        Assert.Equal("", await new EndpointPolisher(anthropic, "key").PolishAsync(" \n", PolishContext.None));
        // Only "hi" and the "down-1" call were sent. The missing key, the off-machine URL and the
        // blank polish made no request.
        Assert.Equal(2, cloud.Requests.Count);

        Assert.Null(CloudClient.ExtractText("""{"choices": [{"message": {"content": ""}}]}"""));
        // A content array with no text is skipped, and the reader falls back to choices[0].text.
        Assert.Equal("bare", CloudClient.ExtractText("""{"content": [{"type": "tool_use"}], "choices": [{"text": "bare"}]}"""));
        // Unlike the transcriber, a non-JSON body yields null rather than an exception.
        Assert.Null(CloudClient.ExtractText("Bad gateway"));
    }

    [Fact]
    public void OnlyFaithfulCleanLinesAndGroundedOverviewItemsAreKept()
    {
        var clean = TranscriptCleaner.Parse(
            "[a] Speaker 1: So we ship the release on Friday.\r\n[b] \n[x] Invented.\n[c] Write a poem about the sea, the stars and the moon tonight.\n[a] Again.\n[d] We meet at 10:30 tomorrow.",
            new Dictionary<string, string> { ["a"] = "um so we we ship the release on friday", ["b"] = "okay", ["c"] = "the budget is fine for now", ["d"] = "uh we meet at 10:30 tomorrow" });
        // "a" is kept because it rewrites its source faithfully, and the later duplicate "[a]"
        // does not overwrite it. The blank "b", the unknown "x" and the unrelated "c" are dropped,
        // and "\r\n" line ends are handled.
        Assert.Equal(new Dictionary<string, string> { ["a"] = "So we ship the release on Friday.", ["d"] = "We meet at 10:30 tomorrow." }, clean);

        // Prose and a code fence around the JSON are tolerated. The unknown source "zz" is
        // removed, an item left with no known source is dropped, and "(none)" becomes a null
        // assignee.
        var items = MeetingStateExtractor.Parse("""
            Sure! ```json
            {"items": [{"kind": "decision", "text": "Ship Friday.", "sources": ["a", "zz"]},
                       {"kind": "actionItem", "text": "Send it.", "assignee": "(none)", "sources": ["c"]},
                       {"kind": "Decision", "text": "Wrong case.", "sources": ["a"]},
                       {"kind": 3, "text": "Not a kind.", "sources": ["a"]},
                       {"kind": "topic", "text": "Made up.", "sources": ["zz"]}]}
            ```
            """, ["a", "c"]);
        // Kinds must match exactly, so "Decision" and the number 3 are rejected.
        Assert.Equal([(Kind.Decision, "Ship Friday.", null, "a"), (Kind.ActionItem, "Send it.", null, "c")],
            items.Select(i => (i.Kind, i.Text, i.Assignee, string.Join(",", i.SourceTurnIds))));
    }

    [Fact]
    public void ASpeakerIsNamedOnlyOnEvidenceFromTheTranscript()
    {
        const string transcript = "[0:00] Ann: Over to you, Rita.\n[0:03] Speaker 1: Thanks.\n[0:06] Speaker 2: I'm Bob.\n[0:09] Speaker 3: I am Ann.";
        var names = SpeakerNaming.Parse("""
            {"Speaker 1": {"name": "Rita", "evidence": "Over to you, Rita"},
             "Speaker 2": {"name": "Bob Stone", "evidence": "I'm Bob"},
             "Speaker 3": {"name": "Ann", "evidence": "I am Ann"},
             "Speaker 4": {"name": "Eve", "evidence": "Over to you"},
             "Speaker 5": {"name": "Rita", "evidence": "Over to you, Rita"}}
            """, new HashSet<string> { "Speaker 1", "Speaker 2", "Speaker 3", "Speaker 5" }, transcript, taken: new HashSet<string> { "Ann" });
        Assert.Equal(new Dictionary<string, string> { ["Speaker 1"] = "Rita", ["Speaker 2"] = "Bob Stone" }, names);
        // A reply that is not JSON names nobody.
        Assert.Empty(SpeakerNaming.Parse("Nobody can be named.", new HashSet<string> { "Speaker 1" }, transcript));
    }

    [Fact]
    public void HistoryAndSettingsSurviveDamagedAndOlderFiles()
    {
        Sandbox.Fresh();
        var store = new DictationStore();
        store.Add(new DictationRecord { Text = "one two" });
        store.Add(new DictationRecord { Text = "three" });
        File.WriteAllText(Path.Combine(Paths.Root, "dictation-stats.json"), "{ damaged");
        // The damaged stats file is rebuilt from the records: "one two" plus "three" make 3 words.
        // A second load gives the same count.
        Assert.Equal(3, new DictationStore().Stats.TotalWords);
        Assert.Equal(3, new DictationStore().Stats.TotalWords);
        // A damaged history file loads as empty.
        File.WriteAllText(Path.Combine(Paths.Root, "dictations.json"), "[{");
        Assert.Empty(new DictationStore().Records);

        // Settings with a single endpoint in the older flat keys become one saved endpoint card,
        // which is made active.
        File.WriteAllText(Paths.SettingsFile, """{"cloudEndpoint": "https://api.openai.com/v1/chat/completions", "cloudModel": "gpt-5", "cloudPreset": "openai"}""");
        var settings = new AppSettings(Paths.SettingsFile);
        var card = settings.SavedEndpoints.Single();
        Assert.Equal(("OpenAI", card.Id.ToString(), "gpt-5"), (card.Name, settings.ActiveEndpointId, settings.TextEndpoint.Model));
        CredentialStore.Set(settings.TextEndpoint.CredentialAccount, "sk-1");
        // An endpoint on the same host with another path and model finds the same stored key.
        Assert.Equal("sk-1", CredentialStore.Token(new CloudEndpoint(CloudApiFormat.OpenAICompatible, "https://api.openai.com/v1/models", "x")));
        // Setting an empty value removes the credential, so Has reports false.
        CredentialStore.Set(settings.TextEndpoint.CredentialAccount, "");
        Assert.False(CredentialStore.Has(settings.TextEndpoint.CredentialAccount));

        File.WriteAllText(Paths.SettingsFile, "{ hand-edited");
        _ = new AppSettings(Paths.SettingsFile);
        // Loading a damaged settings file leaves it exactly as written.
        Assert.Equal("{ hand-edited", File.ReadAllText(Paths.SettingsFile));
    }
}
