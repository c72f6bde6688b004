/*
 * Checks the live meeting path end to end. Audio is fed into a LiveMeetingSession 100 ms at a
 * time, finished, and read back through MeetingTimelineReader. The other tests cover the rules
 * that decide when to offer, stop or end a recording, naming and notes after a meeting, and
 * recovery of an interrupted one. PlaceTranscriber turns each stretch into text that records its
 * track and start second, so every assertion can trace a segment back to the audio that produced
 * it. CloudStandIn answers text-model prompts with regexes, so tidying, summaries, names and notes
 * can be predicted from the prompt alone.
 */
using System.Text.RegularExpressions;
using Ixletec.Audio;
using Ixletec.Core;
using Ixletec.Speech;
using Xunit;

namespace Ixletec.Tests;

/// <summary>Hears whose track a stretch is on and the second it starts at: "I began at 4", "the call answered at 4".</summary>
public sealed class PlaceTranscriber(string me = "I") : ISegmentTranscriber
{
    /// <summary>
    /// Spreads the words evenly over the stretch, taking 16000 samples per second. For example,
    /// 24000 samples starting at 4300 ms give "the call answered at 4", five words of 0.3 s each,
    /// starting at 4.3 s.
    /// </summary>
    public Task<List<TimedWord>> TranscribeAsync(float[] samples, AudioTrack source, int startMs, CancellationToken ct = default)
    {
        // Integer division truncates the start to whole seconds, so 4300 ms and 4999 ms both read
        // "at 4".
        var words = $"{(source == AudioTrack.Microphone ? me + " began" : "the call answered")} at {startMs / 1000}".Split(' ');
        double from = startMs / 1000.0, each = samples.Length / 16000.0 / words.Length;
        return Task.FromResult(words.Select((w, i) => new TimedWord(w, from + i * each, from + (i + 1) * each)).ToList());
    }
}

/// <summary>
/// xUnit runs the tests of one collection one after another. Both test classes share "data", so
/// they never touch the sandboxed folders at the same time.
/// </summary>
[Collection("data")]
public class MeetingTests
{
    /// <summary>
    /// A fixed start is passed again to the reader and the meeting helpers, so the meeting is
    /// looked up under the same time it was recorded with.
    /// </summary>
    private static readonly DateTimeOffset Started = new(2025, 3, 4, 10, 0, 0, TimeSpan.Zero);

    /// <summary>One track as the capture delivers it: into the ring, then to the session, 100 ms at a time.</summary>
    private static void Feed(LiveMeetingSession live, AudioTrack track, float[] samples)
    {
        // 1600 samples are 100 ms at 16 kHz. The last chunk may be shorter, and each chunk reaches
        // the ring before Ingest sees it.
        foreach (var chunk in samples.Chunk(1600))
        {
            (track == AudioTrack.Microphone ? live.LocalRing : live.RemoteRing).Append(chunk);
            live.Ingest(chunk, track);
        }
    }

    [Fact]
    public async Task ACallFedToTheLiveSessionIsReadBackAsItsTranscript()
    {
        // Starts from a fresh sandbox so recordings left by earlier tests cannot show up in this
        // one.
        Sandbox.Fresh();
        var directory = Path.Combine(Paths.Recordings, "call");
        using var live = new LiveMeetingSession(directory, "call", "Weekly", Started, "Ann", new PlaceTranscriber(), TranscriptionLanguage.English);
        Feed(live, AudioTrack.Microphone, Make.Speech(0.5, 1.5, 6));
        Feed(live, AudioTrack.SystemAudio, Make.Speech(4.5, 1.5, 2));
        await live.FinishAsync();

        // The vocabulary is applied only when reading back. The stored words stay "the call
        // answered", and the reader writes "Globex" in place of "the call".
        var vocabulary = new Vocabulary { Terms = [new() { Heard = "the call", Written = "Globex" }] };
        var transcript = new MeetingTimelineReader(live.Database)
            .Transcript("call", "Weekly", Started, "Ann", TranscriptionLanguage.English, vocabulary: vocabulary);
        // The microphone track is labelled with the local name "Ann", and the system-audio track
        // becomes "Speaker 1". The second in each text shows which stretch it came from.
        Assert.Equal([("Ann", "I began at 0"), ("Speaker 1", "Globex answered at 4")],
            transcript.Segments.Select(s => (s.Speaker, s.Text)));
        // FinishAsync must have worked through every queued job, because the database reports the
        // meeting as Complete.
        Assert.Equal(MeetingStatus.Complete, live.Database.Status());
        // The duration is checked within a range rather than as an exact figure.
        Assert.InRange(transcript.Duration, 5.5, 6.5);
    }

    [Fact]
    public async Task ARoomMeetingIsTidiedAndSummedUpLiveThroughTheTextModel()
    {
        using var cloud = new CloudStandIn
        {
            // Tidies each "[id] Speaker: text" line by ending it with a full stop; sums up by citing every new turn.
            Chat = p => p.Contains("NEW TRANSCRIPT:")
                ? $$"""{"items": [{"kind": "summary", "text": "{{Regex.Matches(p, @"(?m)^\[(\S+)\]").Count}} lines were said.", "sources": [{{string.Join(",", Regex.Matches(p, @"(?m)^\[(\S+)\]").Select(m => $"\"{m.Groups[1]}\""))}}]}]}"""
                : string.Join("\n", Regex.Matches(p, @"(?m)^\[(\S+)\] [^:\n]+: (.*)$").Select(m => $"[{m.Groups[1]}] {m.Groups[2]}.")),
        };
        // The endpoint and its token come from the CloudStandIn, so every prompt sent during the
        // meeting is recorded in cloud.Requests.
        var settings = cloud.Settings();
        var directory = Path.Combine(Paths.Recordings, "room");
        // In-person mode with a text model tidies and sums up while recording. The transcriber
        // says "Ann of ACME", which gives the model an abbreviation to pick up.
        using var live = new LiveMeetingSession(directory, "room", "Workshop", Started, "Ann", new PlaceTranscriber("Ann of ACME"), TranscriptionLanguage.English,
            new EndpointMeetingModel(settings.TextEndpoint, CredentialStore.Token(settings.TextEndpoint)), MeetingMode.InPerson);
        // Both bursts go to the microphone only, one after the other. The second is heard as
        // starting at second 3.
        Feed(live, AudioTrack.Microphone, Make.Speech(0.5, 1.5, 2).Concat(Make.Speech(0, 1.5, 2)).ToArray());
        await live.FinishAsync();

        var transcript = new MeetingTimelineReader(live.Database)
            .Transcript("room", "Workshop", Started, "Ann", TranscriptionLanguage.English, MeetingMode.InPerson);
        // The trailing full stops come only from the tidy reply, which proves the tidied text
        // replaced the raw text.
        Assert.Equal(["Ann of ACME began at 0.", "Ann of ACME began at 3."], transcript.Segments.Select(s => s.Text));
        // The summary JSON is rendered as a bold heading with one bullet. "2" shows that both
        // turns were cited in a single summary prompt.
        Assert.Equal("**Summary**\n- 2 lines were said.\n", transcript.Summary);
        // Abbreviations are gathered from the transcript so far and sent in the prompt. The list
        // holds ACME only, not the name Ann.
        Assert.Contains(cloud.Requests, r => r.Prompt.Contains("Names and abbreviations used in this meeting so far: ACME."));
    }

    [Fact]
    public void ACallIsOfferedOnceTheMicrophoneHasSettledAndOnlyOnce()
    {
        var teams = new MeetingWindow("Standup | Microsoft Teams", "Teams", MeetingPlatform.Teams, 42, "teams.exe");
        // The defaults describe a call that should be offered: watching, microphone busy for 5 s
        // against a 3 s threshold, and one Teams window. Each call below changes one or two of
        // them.
        string Decide(bool watching = true, bool microphone = true, double busyFor = 5, bool self = false, bool pending = false, bool answered = false) =>
            MeetingWatcherRules.Decide(watching, microphone, busyFor, 3, self, pending, [teams], answered).Reason;
        Assert.Equal("meeting detected: Standup | Microsoft Teams", Decide());
        // The pairs also fix the order in which reasons win. "not watching" beats self-use,
        // self-use beats a microphone busy for 0 s, and a showing prompt beats an answered call.
        Assert.Equal(
            ["not watching", "no microphone is in use", "microphone has not been busy long enough",
             "Ixletec is using the microphone itself", "a prompt is already showing", "this call was already answered"],
            [Decide(watching: false, self: true), Decide(microphone: false), Decide(busyFor: 2), Decide(self: true, busyFor: 0),
             Decide(pending: true, answered: true), Decide(answered: true)]);
        // With every other condition met, an empty window list gives the NoMeetingApp decision
        // instead of an offer.
        Assert.IsType<MeetingWatcherRules.Decision.NoMeetingApp>(MeetingWatcherRules.Decide(true, true, 5, 3, false, false, [], false));
    }

    [Fact]
    public void ARecordingStopsWhenTheCallIsOverOrNobodySpeaks()
    {
        var t = DateTimeOffset.Now;
        var call = new CallEndDetector();
        // Quiet before any activity never ends a call.
        Assert.False(call.Observe(false, false, t));
        Assert.False(call.Observe(true, false, t.AddSeconds(1)));
        Assert.False(call.Observe(false, true, t.AddSeconds(2)));
        Assert.False(call.Observe(false, false, t.AddSeconds(3)));
        // The last active observation is at 2 s. The detector stays false at 32.9 s and fires at
        // 33 s, so the boundary is inclusive.
        Assert.False(call.Observe(false, false, t.AddSeconds(32.9)));
        Assert.True(call.Observe(false, false, t.AddSeconds(33)));
        var closed = new CallEndDetector();
        closed.Observe(true, false, t);
        closed.Observe(false, false, t.AddSeconds(1));
        // A closed window alone, 2 s after activity, does not end the call.
        Assert.False(closed.Observe(false, false, t.AddSeconds(3), windowClosed: true));
        // Quitting the app ends it at once, without waiting out the quiet period.
        Assert.True(closed.Observe(false, false, t.AddSeconds(4), appQuit: true));

        // 900 s of silence against a 900 s limit stops the recording, and the reason carries the
        // limit.
        Assert.Equal(new MeetingAutoStop.Reason.Silence(900), MeetingAutoStop.ReasonFor(1000, 900, 900));
        // 14400 s is the 4-hour maximum, which applies even with no silence limit.
        Assert.Equal(new MeetingAutoStop.Reason.MaximumLength(), MeetingAutoStop.ReasonFor(14400, 0, null));
        // A null silence limit disables the silence stop, and 14000 s is still under the maximum.
        Assert.Null(MeetingAutoStop.ReasonFor(14000, 5000, null));
        // 850 s of silence reads as 14 minutes, and the remaining 50 s of the 900 s limit reads as
        // "in a minute".
        Assert.Equal("Nobody has been heard for 14 minutes — the recording stops in a minute unless somebody speaks.",
            MeetingAutoStop.Warning(1000, 850, 900));
        // At 14100 s there are 300 s, or 5 minutes, left before 14400. That warning wins over the
        // silence one.
        Assert.Equal("This recording stops in 5 minutes, at its longest length of 4 hours.", MeetingAutoStop.Warning(14100, 850, 900));
    }

    [Fact]
    public async Task AFinishedMeetingGetsNamedSpeakersAndNotesWithoutLosingARenameMeanwhile()
    {
        using var cloud = new CloudStandIn
        {
            Chat = p => p.Contains("numbered speaker")
                ? Regex.Match(p, @"\] (Speaker \d+): I'm (\w+)") is var m ? $$$"""{"{{{m.Groups[1]}}}": {"name": "{{{m.Groups[2]}}}", "evidence": "I'm {{{m.Groups[2]}}}"}}""" : "{}"
                : "## Next steps\n- " + Regex.Match(p, @"(?m)^\[[\d:]+\] (.*offer.*)$").Groups[1].Value,
        };
        var settings = cloud.Settings();
        // Make.Meeting also writes the transcript's markdown, so exactly one .md file is expected
        // in Paths.Transcripts.
        var transcript = Make.Meeting("offer", "Recording 10:00", Started,
            ("Ann", 0, "Welcome everyone."), ("Speaker 1", 3, "I'm Rita, I send the offer today."), ("Speaker 2", 6, "Good."));
        // The snapshot is taken before the rename. ApplyGenerated then sees a stored file that
        // changed after generation began.
        var saved = StoredTranscript.Snapshot(transcript, Directory.GetFiles(Paths.Transcripts, "*.md").Single());
        var store = new TranscriptStore();
        store.Reload();
        // The user renames the transcript while the names and notes are still being generated.
        store.Rename(store.Transcripts.Single(), "Offer call");

        var named = await SpeakerNamer.NameAsync(transcript, settings);
        // The notes are written from the named transcript, so the quoted line already shows
        // "Rita".
        named.Summary = await MeetingNotesWriter.WriteAsync(TranscriptExporter.PlainText(named), TranscriptionLanguage.English, Started, settings, 120);
        named.Title = "Suggested title";
        var written = store.ApplyGenerated(named, saved);

        // The user's rename wins over the generated title.
        Assert.Equal("Offer call", written.Title);
        // Only Speaker 1 gives a name. Ann and Speaker 2 keep their labels.
        Assert.Equal(["Ann", "Rita", "Speaker 2"], written.Transcript.Segments.Select(s => s.Speaker));
        Assert.Equal("## Next steps\n- Rita: I'm Rita, I send the offer today.", written.Transcript.Summary);
        // The markdown file is rewritten with the new speaker name at the turn's 0:03 timestamp.
        Assert.Contains("**Rita** _[0:03]_", File.ReadAllText(written.MarkdownPath));
    }

    [Fact]
    public async Task AnInterruptedMeetingIsFoundOnceAndFinishedFromItsSavedAudio()
    {
        Sandbox.Fresh();
        var directory = Path.Combine(Paths.Recordings, "crashed");
        Directory.CreateDirectory(directory);
        new RecordingSession { Title = "Stand-up", StartedAt = Started, Mode = MeetingMode.InPerson }.Save(directory);
        // Disposing the writer closes the file before Scan asks for its duration.
        using (var wav = new WavWriter(Path.Combine(directory, "local.wav"))) wav.Write(Make.Speech(0.5, 1.5, 1));
        // The database is disposed before the live session opens the same directory.
        using (var db = new MeetingDatabase(directory, "crashed"))
        {
            db.CreateMeeting("Stand-up", Started, "Ann");
            var segment = new AudioSegmentRecord { Source = AudioTrack.Microphone, StartMs = 200, EndMs = 2500 };
            db.Insert(segment);
            db.Enqueue(JobKind.Transcription, segment.Id, segment.Id);
        }
        // The duration callback reports how much saved audio each file holds, and returns null for
        // a file that is not there.
        List<MeetingRecovery.Interrupted> Scan() => MeetingRecovery.Scan(Paths.Recordings, p => File.Exists(p) ? WavFile.DurationSeconds(p) : null);

        var meeting = Assert.Single(Scan());
        // AvailableMs comes from the saved audio's duration, and PendingSegments counts the one
        // queued transcription job.
        Assert.Equal(("crashed", "Stand-up", MeetingMode.InPerson, 3000, 1),
            (meeting.Id, meeting.Title, meeting.Mode, meeting.AvailableMs, meeting.PendingSegments));
        // A second scan finds nothing, so one crash is offered for recovery only once.
        Assert.Empty(Scan());
        using var live = new LiveMeetingSession(meeting.Directory, meeting.Id, meeting.Title, meeting.StartedAt, "Ann",
            new PlaceTranscriber(), TranscriptionLanguage.English, mode: meeting.Mode);
        // Resuming transcribes the queued segment from saved audio. It starts at 200 ms, so it
        // reads "at 0".
        await live.ResumeAfterCrashAsync(meeting.AvailableMs);
        Assert.Equal("I began at 0", Assert.Single(live.Turns).RawText);
        Assert.Equal(MeetingStatus.Complete, live.Database.Status());
    }
}
