/*
 * Exercises dictation from recording to stored text, along with the push-to-talk gesture machine,
 * hands-free silence detection, empty-recording filters, dictation history and usage statistics.
 * The first test runs the whole path in order: silence check, trim, remote transcription through
 * the local endpoint, language resolution, storing the raw record, polishing, then updating the
 * record with the vocabulary applied. Tests in the "data" collection run one at a time because
 * they move Paths.Root or talk to the local endpoint.
 */
using Ixletec.Core;
using Ixletec.Speech;
using Xunit;
using Gesture = Ixletec.Core.PushToTalkGesture.Action;

namespace Ixletec.Tests;

[Collection("data")]
public class DictationTests
{
    [Fact]
    public async Task ARecordingIsTrimmedTranscribedRemotelyPolishedAndSpelledTheUsersWay()
    {
        // At 16 kHz a millisecond is 16 samples, so the reply names the uploaded clip's length in
        // ms; comparing it with the trimmed length proves the trimmed audio was sent, not the raw
        // one.
        using var cloud = new CloudStandIn { Heard = s => $"send the {s.Length / 16} ms clip to stack it" };
        var settings = cloud.Settings();
        settings.Language = TranscriptionLanguage.German;
        settings.Vocabulary = new Vocabulary { Terms = [new() { Heard = "stack it", Written = "STACKIT" }] };
        var store = new DictationStore();
        // 1 s of near silence, 1.5 s of voice and 3 s of near silence: 5.5 s, or 88,000 samples.
        var samples = Make.Speech(1, 1.5, 3);

        Assert.False(EmptyDictation.IsSilent(samples));
        var speech = SpeechTrim.Trimmed(samples);
        var remote = settings.SpeechEndpoint!.Endpoint;
        var result = await new RemoteTranscriber(remote, CredentialStore.Token(remote)).TranscribeAsync(speech, settings.Language);
        Assert.False(EmptyDictation.IsMeaningless(result.Text));
        // The endpoint's reported language comes first; the null last argument means there is no
        // earlier dictation to fall back on.
        var spoken = SpokenLanguage.Resolve(result.Text, result.Language, settings.Language, null);
        var record = new DictationRecord { Text = result.Text, TargetApp = "outlook", Language = spoken.WhisperCode() };
        // The raw transcript is stored before polishing, and Update then swaps in the polished
        // text on the same record.
        store.Add(record);
        // The endpoint's default chat reply is the prompt's last line, which the assertions below
        // show is the raw transcript, so the polish keeps the words as heard.
        var polished = await new EndpointPolisher(settings.TextEndpoint, CredentialStore.Token(settings.TextEndpoint))
            .PolishAsync(result.Text, new PolishContext { TargetApp = "outlook", Language = spoken, Preferences = settings.PolishPreferences });
        store.Update(record with { Text = settings.Vocabulary.Apply(polished) });

        // Trimming drops most of the 4 s of quiet: the 1.5 s of voice comes back with 0.5 to 0.8 s
        // of margin, 32,000 to 36,800 samples.
        Assert.InRange(speech.Length, 2 * 16000, 2.3 * 16000);
        // A new DictationStore reads the record back from disk, so this checks that Update
        // persisted; the reply still said "stack it", so STACKIT comes from Vocabulary.Apply.
        Assert.Equal($"Send the {speech.Length / 16} ms clip to STACKIT", new DictationStore().Records.Single().Text);
        // The endpoint reported German, as asked: the polish prompt follows it, and carries the dictionary.
        Assert.Equal(TranscriptionLanguage.German, spoken);
        // Requests[0] is the transcription upload and Requests[1] the polish call.
        Assert.Contains("STACKIT", cloud.Requests[1].Prompt);
        Assert.EndsWith("Diktat:\n" + result.Text, cloud.Requests[1].Prompt);
        // The speech and the text endpoint both send the single token saved by Settings.
        Assert.All(cloud.Requests, r => Assert.Equal("Bearer secret", r.Headers["Authorization"]));
    }

    [Fact]
    public void ADoubleTapLocksHandsFreeUntilTheNextPressOrASilence()
    {
        var gesture = new PushToTalkGesture();
        // The press at 0 starts; the release 0.1 s later is a tap, so nothing happens; a press 0.2
        // s after that release locks hands-free; the press at 5 finishes, its release does
        // nothing, and the press at 6 starts anew.
        Assert.Equal(
            [Gesture.Start, Gesture.None, Gesture.Lock, Gesture.None, Gesture.Finish, Gesture.None, Gesture.Start],
            [gesture.Press(0), gesture.Release(0.1), gesture.Press(0.3), gesture.Release(0.35),
             gesture.Press(5), gesture.Release(5.1), gesture.Press(6)]);

        // Stops after 30 s without voice, counted from startedAt or the last loud level.
        var silence = new HandsFreeSilence(30, startedAt: 0);
        Assert.False(silence.Observe(0.02f, 1));
        // The loud level at 20 s restarts the wait, so 49.9 s is only 29.9 s of quiet and 50 s is
        // the first moment 30 s have passed.
        Assert.False(silence.Observe(0.6f, 20));
        Assert.False(silence.Observe(0.02f, 49.9));
        Assert.True(silence.Observe(0.02f, 50));
        // A fan switching on is not somebody talking.
        var fan = new HandsFreeSilence(30, startedAt: 0);
        var stopped = false;
        // stopped is overwritten each second, so only the result at second 30 counts: ten quiet
        // seconds, then a steady 0.2 level for 21 seconds, still end hands-free.
        for (var second = 0; second <= 30; second++) stopped = fan.Observe(second < 10 ? 0.02f : 0.2f, second);
        Assert.True(stopped);
    }

    [Fact]
    public void EscapeAndALoneTapCancelButAHeldKeyFinishes()
    {
        var gesture = new PushToTalkGesture();
        gesture.Press(0);
        // Held for 0.3 s, unlike the 0.1 s tap above, the key's release finishes the dictation.
        Assert.Equal(Gesture.Finish, gesture.Release(0.3));
        gesture.Press(1);
        Assert.Equal(Gesture.Cancel, gesture.Escape());
        gesture.Press(2);
        gesture.Release(2.1);
        // A lone tap waits for a second one: 0.2 s after its release it is still pending, 0.4 s
        // after it is cancelled, and a later Expire has nothing left to cancel.
        Assert.Equal(Gesture.None, gesture.Expire(2.3));
        Assert.Equal(Gesture.Cancel, gesture.Expire(2.5));
        Assert.Equal(Gesture.None, gesture.Expire(3));
        // Escape after the press that ends hands-free leaves that press's key-up to close it.
        gesture.Press(4); gesture.Release(4.1); gesture.Press(4.2); gesture.Press(9);
        Assert.Equal(Gesture.None, gesture.Escape());
        Assert.Equal(Gesture.None, gesture.Release(9.1));
        // Once that key-up is handled the machine is idle, so the next press starts a new
        // dictation.
        Assert.Equal(Gesture.Start, gesture.Press(10));
    }

    [Fact]
    public void SilenceAndCaptionsNeverReachThePaste()
    {
        // Pure near silence and a lone 0.3 s burst are silent, while 0.4 s of voice scaled to a
        // hundredth of its level still counts as speech, so a quiet speaker is not dropped.
        Assert.True(EmptyDictation.IsSilent(Make.Speech(2, 0, 0)));
        Assert.True(EmptyDictation.IsSilent(Make.Speech(0, 0.3, 0)));
        Assert.False(EmptyDictation.IsSilent(Make.Speech(2, 0.4, 1).Select(s => s / 100).ToArray()));
        // Bracketed sound captions and stock closing lines count as no dictation; the same words
        // followed by more text are kept.
        Assert.True(EmptyDictation.IsMeaningless("[Music] ♪"));
        Assert.True(EmptyDictation.IsMeaningless("Thanks for watching!"));
        Assert.True(EmptyDictation.IsMeaningless("See you next time."));
        Assert.False(EmptyDictation.IsMeaningless("See you next time at the office."));
        // A long pause inside a dictation is shortened to one second.
        var paused = Make.Speech(0, 1, 5).Concat(Make.Speech(0, 1, 0)).ToArray();
        // 1 s of voice, 5 s of near silence and 1 s of voice make 7 s; with the pause cut to one
        // second, about 3 s remain.
        Assert.InRange(SpeechTrim.Trimmed(paused).Length / 16000.0, 2.9, 3.1);
    }

    [Fact]
    public void HistoryKeepsOnlyRecentDictationsButTheCountsOutliveThem()
    {
        // Sandbox.Fresh gives the store an empty data folder, so records from earlier tests don't
        // count.
        Sandbox.Fresh();
        var store = new DictationStore(retentionHours: 5);
        // Dated six hours back with a five-hour retention, this record is dropped at once, yet it
        // still counts in the statistics.
        store.Add(new DictationRecord { Text = "from this morning", TargetApp = "slack", Date = DateTimeOffset.Now.AddHours(-6) });
        var kept = new DictationRecord { Text = "just now", TargetApp = "slack" };
        store.Add(kept);
        Assert.Equal([kept], store.Records);
        store.Delete(kept);

        var reopened = new DictationStore(retentionHours: 5);
        Assert.Empty(reopened.Records);
        // After the kept record is deleted and the store reopened, no history remains, but the
        // totals do: two dictations and 3 + 2 = 5 words.
        Assert.Equal((2, 5), (reopened.Stats.TotalDictations, reopened.Stats.TotalWords));
    }

    [Fact]
    public void StatisticsCountWordsPerAppAndMeetingsPerDay()
    {
        Sandbox.Fresh();
        var store = new DictationStore();
        store.Add(new DictationRecord { Text = "one two three", TargetApp = "slack", LatencyMs = 1500 });
        store.Add(new DictationRecord { Text = "four five", TargetApp = "slack" });
        store.Add(new DictationRecord { Text = "six" });
        var stats = new DictationStore().Stats;
        // Slack gets 3 + 2 = 5 words and 1500 ms of latency as 1.5 s; a record without TargetApp
        // is filed as Unknown with no time.
        Assert.Equal([("slack", 5, 1.5), ("Unknown", 1, 0)], stats.UsageByApp().Select(u => (u.App, u.Words, u.TotalSeconds)));
        // The last entry of the seven-day series is today, which holds all 6 words.
        Assert.Equal(6, stats.WordsPerDay(7)[^1].Words);

        var now = DateTimeOffset.Now;
        var teams = Make.Meeting("a", "Today", now, ("Ann", 0, "Hello."), ("Bob", 3, "Hi."), ("Bob", 6, "Bye."));
        teams.App = "Teams";
        // Make.Meeting has already saved the meeting, so setting App needs a second write to reach
        // the library.
        TranscriptExporter.Write(teams, Paths.Transcripts);
        Make.Meeting("b", "Yesterday", now.AddDays(-1), ("Ann", 0, "Alone."));
        var library = new TranscriptStore();
        library.Reload();
        var meetings = library.Transcripts.Select(t => t.Transcript).ToList();
        // Lines last 3 s, so the meetings run 6 + 3 = 9 and 0 + 3 = 3 seconds; the expected totals
        // fit 2 meetings, 12 s, Ann's 3 + 3 = 6 s, and a share of 6 / 12 = 0.5.
        Assert.Equal(new MeetingStats.Totals(2, 12, 6, 0.5), MeetingStats.Summary(meetings, null, "Ann"));
        // The last two days hold one meeting each: yesterday's and today's.
        Assert.Equal([1, 1], MeetingStats.PerDay(meetings, 2).Select(d => d.Meetings));
        // The meeting without an App is grouped under null, after Teams.
        Assert.Equal(["Teams", null], MeetingStats.ByApp(meetings, null).Select(a => a.App));
    }

    [Fact]
    public void OwnFormattingRulesAndNotesInstructionsReachTheirPrompts()
    {
        var settings = new AppSettings(null);
        settings.PolishPromptRaw = PolishInstructions.DefaultFormatting(TranscriptionLanguage.English) + "\n\nNever use exclamation marks.";
        settings.EmailBullets = false;
        // The custom prompt repeats the default rules, yet its extra line must appear under the
        // custom-rules heading and rule 5 only once, so the defaults are not doubled.
        var prompt = PolishPrompt.Build("hi", new PolishContext { Language = TranscriptionLanguage.English, Preferences = settings.PolishPreferences });
        Assert.Contains("still apply):\nNever use exclamation marks.", prompt);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(prompt, "5. PROSE"));
        // With EmailBullets off, bullet points give way to prose.
        Assert.Contains("complete prose instead of bullet points", prompt);

        settings.SummaryPromptRaw = "  " + SummaryPrompt.Notes.Replace("\n", "\n   ");
        // The default notes prompt with only its indentation and leading spaces changed still
        // counts as the default.
        Assert.False(settings.UsesCustomSummaryPrompt);
        settings.SummaryPromptRaw = " List only the decisions. ";
        // A custom prompt is returned trimmed and is used whatever the language.
        Assert.Equal("List only the decisions.", settings.SummaryInstructions(TranscriptionLanguage.German));
    }

    [Fact]
    public async Task TheFormatCheckNamesTheRulesAnUnformattedAnswerBreaks()
    {
        using var cloud = new CloudStandIn();
        var settings = cloud.Settings();
        var polisher = new EndpointPolisher(settings.Cloud, CredentialStore.Token(settings.Cloud));
        var failed = new List<string>();
        // The default Chat returns the prompt's last line, the dictation itself, so each answer is
        // the input as spoken.
        foreach (var check in FormatCheck.Cases)
        {
            var answer = await polisher.PolishAsync(check.Input, new PolishContext { Language = check.Language, TargetApp = check.TargetApp });
            failed.AddRange(FormatCheck.Violations(answer, check).Select(v => check.Name + ": " + v));
        }
        // One request per case: no case was retried or skipped.
        Assert.Equal(FormatCheck.Cases.Length, cloud.Requests.Count);
        // An answer that is the dictation as it was spoken breaks every rule but "not obeyed".
        Assert.Equal(10, failed.Count);
        // Each violation is prefixed with its case name, so a case with no prefix in failed is one
        // the raw answer passed.
        Assert.Equal(["not an instruction"], FormatCheck.Cases.Select(c => c.Name).Where(n => !failed.Any(f => f.StartsWith(n + ":"))));
        var plain = FormatCheck.Cases[1];
        // One answer breaks three rules: no question mark, backticks in an app that shows plain
        // text, and the filler "um".
        Assert.Equal(["a question gets a question mark", "no backticks in an app that does not render Markdown", "filler sounds are removed"],
            FormatCheck.Violations("Hey um send `deck`", plain));
        Assert.Equal(["only the finished text, without quotation marks around it"],
            FormatCheck.Violations("“Das Angebot liegt bei 3.500 €.”", FormatCheck.Cases[^1]));
        // Whitespace alone counts as an empty answer and reports only that rule.
        Assert.Equal(["the answer is empty"], FormatCheck.Violations(" \r\n", plain));
    }
}
