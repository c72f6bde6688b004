/*
 * Covers the meeting library from end to end: listing, search, folders and deletion, speaker
 * renames and talk share, questions to the meeting assistant, Markdown and Obsidian export, the
 * weekly review, model-bundle downloads, endpoint model listing and the daily usage count. Each
 * test gets its own data folder through Sandbox.Fresh or CloudStandIn.Settings and saves meetings
 * with Make.Meeting. Where a model is asked, the local endpoint's Chat reply pulls its answer out
 * of the prompt, so each assertion proves what the prompt contained.
 */
using System.Text.RegularExpressions;
using Ixletec.Core;
using Ixletec.Speech;
using Xunit;

namespace Ixletec.Tests;

[Collection("data")]
public class LibraryTests
{
    /// <summary>
    /// A fixed Monday morning in UTC that the tests date their meetings from.
    /// </summary>
    private static readonly DateTimeOffset Monday = new(2025, 3, 3, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void TheLibraryListsSearchesFilesInFoldersAndDeletes()
    {
        var settings = Sandbox.Fresh();
        Make.Meeting("acme", "Acme kick-off", Monday, ("Ann", 0, "The budget is approved."));
        Make.Meeting("globex", "Globex review", Monday.AddDays(1), ("Bob", 0, "Budget later."), ("Ann", 3, "Fine."));
        File.WriteAllText(Path.Combine(Paths.Transcripts, "meeting-broken.json"), "{ not json");
        var store = new TranscriptStore();
        store.Reload();
        // Newest first: globex is a day later than acme; the unreadable file is skipped and
        // reported, and loading goes on.
        Assert.Equal(["globex", "acme"], store.Transcripts.Select(t => t.Id));
        Assert.Equal("1 transcript(s) could not be read or exported.", store.LoadError);
        // acme mentions the budget but has no Bob, so every search word must match; case and extra
        // spaces are ignored.
        Assert.Equal(["globex"], store.Filtered(" bob  BUDGET ").Select(t => t.Id));

        // A meeting filed under a customer is in that customer's folder until it is moved; names are unique, ignoring case.
        settings.ObsidianFilings = new() { ["acme"] = new ObsidianFiling { Customer = "acme" } };
        // "ACME" differs from "Acme" only in case, so Create refuses it and returns null.
        settings.EditFolders(f => { f.Create("Acme"); Assert.Null(f.Create("ACME")); });
        // acme is filed under customer "acme", which puts it in the Acme folder without a Move.
        Assert.Equal("Acme", settings.FolderFor("acme")?.Name);
        settings.EditFolders(f => f.Move("globex", f.Create("Customers")!.Id));
        // A new AppSettings read from the settings file sees the move, so EditFolders saves its
        // changes.
        Assert.Equal("Customers", new AppSettings(Paths.SettingsFile).FolderFor("globex")?.Name);
        // Moving to null takes acme out even of its customer's folder, and a rename to a name that
        // exists, ignoring case, fails.
        settings.EditFolders(f => { f.Move("acme", null); Assert.False(f.Rename(f.Ordered.Last().Id, "acme")); });
        Assert.Null(settings.FolderFor("acme"));
        // Transcripts[0] is globex, the newest meeting.
        store.Delete(store.Transcripts[0]);
        Assert.Equal(["acme"], store.Transcripts.Select(t => t.Id));
        Assert.Equal(3, Directory.GetFiles(Paths.Transcripts).Length);
    }

    [Fact]
    public async Task OneMeetingOpenedCanHaveASpeakerRenamedAndBeAskedAbout()
    {
        // The reply is the speaker of the first "[time] Name: text" line in the prompt that
        // mentions the offer.
        using var cloud = new CloudStandIn { Chat = p => Regex.Match(p, @"(?m)^\[[\d:]+\] (\w+): .*offer").Groups[1].Value };
        var settings = cloud.Settings();
        Make.Meeting("rita", "Offer call", Monday, ("Ann", 0, "Who sends it?"), ("Speaker 1", 3, "I send the offer."), ("Speaker 1", 9, "Bye."));
        var store = new TranscriptStore();
        store.Reload();
        // The rename is saved: after Reload the speaker list holds Rita instead of Speaker 1.
        var renamed = store.Update(store.Transcripts[0], t => t.CorrectSpeaker("Speaker 1", "Rita"));
        store.Reload();
        Assert.Equal(["Ann", "Rita"], store.Transcripts[0].Speakers);
        // Rita spoke two 3 s lines, 6 s in all, and Ann one line, 3 s; the larger share comes
        // first.
        Assert.Equal([("Rita", 6.0), ("Ann", 3.0)], TalkShare.Of(renamed.Transcript).Select(v => (v.Speaker, v.Seconds)));

        var assistant = MeetingAssistant.ForMeeting("rita", () => store.Transcripts[0].Transcript, settings);
        await assistant.AskAsync("Who sends the offer?");
        // The answer is Rita only if the prompt carried the renamed speaker taken from the store.
        Assert.Equal("Rita", assistant.Turns.Single().Answer);
    }

    [Fact]
    public async Task AQuestionAcrossMeetingsIsAnsweredFromTheOneThatMatches()
    {
        // The reply is the title of the first meeting whose passages appear in the prompt.
        using var cloud = new CloudStandIn { Chat = p => Regex.Match(p, "### Passages from \"([^\"]+)\"").Groups[1].Value };
        var settings = cloud.Settings();
        Make.Meeting("acme", "Acme kick-off", Monday, ("Ann", 0, "The invoice goes out on Friday."));
        Make.Meeting("globex", "Globex review", Monday, ("Bob", 0, "Nothing about money."));
        var assistant = MeetingAssistant.Library(settings);
        await assistant.AskAsync("When does the invoice go out?");
        var turn = assistant.Turns.Single();
        // Only the invoice meeting's passages were sent, and it is the one source cited.
        Assert.Equal(("Acme kick-off", "acme", null), (turn.Answer, turn.Sources.Single(), turn.Error));
    }

    [Fact]
    public void AMeetingExportsToMarkdownWithoutLinksIntoTheApp()
    {
        Sandbox.Fresh();
        var meeting = Make.Meeting("q3", "Q3: plan/review", Monday, ("Ann", 0, "We ship."), ("Ann", 3, "On Friday."), ("Bob", 65, "Good."));
        meeting.Summary = "## Decisions\n- Ship it ([Kick-off](ixletec://note?id=k1)), see [the plan](https://acme.example/plan)";
        // The colon and the slash each become a space, hence the two spaces after Q3.
        Assert.Equal("Q3  plan review.md", MeetingExport.FileName(meeting.Title, MeetingExport.Format.Markdown));
        var notes = MeetingExport.Markdown(MeetingExport.For(meeting, includeTranscript: false));
        // The in-app ixletec link is reduced to its text while the web link stays; without the
        // transcript the notes end with the summary.
        Assert.EndsWith("## Decisions\n- Ship it (Kick-off), see [the plan](https://acme.example/plan)\n", notes);
        Assert.DoesNotContain("## Transcript", notes);
        // Ann's two lines in a row merge into one paragraph stamped 0:00, and Bob's start at 65 s
        // is written 1:05.
        Assert.EndsWith("## Transcript\n\n**Ann** _[0:00]_\n\nWe ship. On Friday.\n\n**Bob** _[1:05]_\n\nGood.\n", MeetingExport.Markdown(MeetingExport.For(meeting)));
    }

    [Fact]
    public void NotesAreFiledInObsidianUnderTheirCustomerAndAnEditThereIsKept()
    {
        var settings = Sandbox.Fresh();
        var vault = Directory.CreateDirectory(Path.Combine(Paths.Root, "vault")).FullName;
        // An existing letter folder with the customer's folder inside it, where the note should
        // land.
        Directory.CreateDirectory(Path.Combine(vault, "A", "Acme"));
        settings.ObsidianFolder = vault;
        var meeting = Make.Meeting("acme", "ACME kick-off", Monday, ("Ann", 0, "Hello."));
        var filings = settings.ObsidianFilings;
        var filing = filings["acme"] = new ObsidianFiling();

        // The note lands in the existing A/Acme folder, named with day and month before the title;
        // with fresh settings the transcript is left out.
        var filed = Assert.IsType<ObsidianExport.Outcome.Filed>(ObsidianExport.Sync(meeting, filing, vault, settings.ObsidianIncludesTranscript));
        // Writing the filings back saves what Sync recorded on the filing, which the reloaded
        // settings below depend on.
        settings.ObsidianFilings = filings;
        Assert.Equal(Path.Combine(vault, "A", "Acme", $"{Monday.LocalDateTime:dd.MM} ACME kick-off.md"), filed.Path);
        Assert.DoesNotContain("Hello.", File.ReadAllText(filed.Path));

        File.AppendAllText(filed.Path, "my own line");
        var kept = new AppSettings(Paths.SettingsFile).ObsidianFilings["acme"];
        // The note was edited after it was filed, so a plain sync skips it and does not overwrite
        // it.
        Assert.IsType<ObsidianExport.Outcome.Skipped>(ObsidianExport.Sync(meeting, kept, vault, false));
        // force moves the note anyway, to a Globex customer and now with the transcript, under a
        // new "g" letter folder, and the edited original keeps its text.
        var moved = Assert.IsType<ObsidianExport.Outcome.Filed>(ObsidianExport.Sync(meeting, kept, vault, true, "Globex", force: true));
        Assert.StartsWith(Path.Combine(vault, "g", "Globex"), moved.Path);
        Assert.Contains("Hello.", File.ReadAllText(moved.Path));
        Assert.EndsWith("my own line", File.ReadAllText(filed.Path));
    }

    [Fact]
    public void TwoMeetingsOfOneTitleOnOneDayKeepANoteEach()
    {
        Sandbox.Fresh();
        // The vault is two levels above the a/Acme folder created with it.
        var vault = Directory.CreateDirectory(Path.Combine(Paths.Root, "vault", "a", "Acme")).Parent!.Parent!.FullName;
        var morning = Make.Meeting("m1", "Acme sync", Monday, ("Ann", 0, "Morning."));
        var afternoon = Make.Meeting("m2", "Acme sync", Monday.AddHours(5), ("Bob", 0, "Afternoon."));
        ObsidianFiling first = new(), second = new();

        var one = Assert.IsType<ObsidianExport.Outcome.Filed>(ObsidianExport.Sync(morning, first, vault, true));
        var two = Assert.IsType<ObsidianExport.Outcome.Filed>(ObsidianExport.Sync(afternoon, second, vault, true));
        // Same title on the same day but different meetings: each gets its own note.
        Assert.NotEqual(one.Path, two.Path);
        // Syncing again changes nothing and returns an equal outcome.
        Assert.Equal(two, ObsidianExport.Sync(afternoon, second, vault, true));
        ObsidianExport.Sync(afternoon, second, vault, true, "Globex", force: true);
        Assert.Contains("Morning.", File.ReadAllText(one.Path));
        // Moving the afternoon note removes its old file and leaves the morning note in place.
        Assert.False(File.Exists(two.Path));
    }

    [Fact]
    public async Task TheWeeklyReviewIsWrittenFromThatWeeksMeetingsAndKept()
    {
        // The reply wraps a review that lists every "### " heading of the prompt in a markdown
        // code fence, giving Cleaned a fence and a title to strip.
        using var cloud = new CloudStandIn
        {
            Chat = p => "```markdown\n# Review\n## The week\n" + string.Join("\n", Regex.Matches(p, "(?m)^### (.+)$").Select(m => "- " + m.Groups[1].Value)) + "\n```",
        };
        var settings = cloud.Settings();
        // A model name starting with "down" gets a 503 from the endpoint, so NotesModel has to
        // fall back to the text model.
        settings.NotesModel = "down-notes";
        var week = WeeklyReview.Containing(Monday.LocalDateTime.AddDays(2));
        var entries = new[] { ("acme", Monday.AddHours(3)), ("old", Monday.AddDays(-2)) }
            .Select(m => new MeetingLibraryContext.Entry(m.Item1, Make.Meeting(m.Item1, m.Item1 + " meeting", m.Item2, ("Ann", 0, "Hi.")))).ToList();
        // The week holds the Wednesday after Monday; the old meeting, two days before Monday,
        // falls outside it and is dropped.
        var meetings = WeeklyReview.Meetings(entries, week);

        var written = await NotesModel.RunAsync(settings, "Weekly review", async (client, limit, t) =>
            WeeklyReview.Cleaned(await client.CompleteAsync(WeeklyReview.Prompt(meetings, week, "Ann", limit), t)), 240);
        var reviews = new WeeklyReview.Store();
        reviews.Save(new() { Week = WeeklyReview.Key(week), Fingerprint = WeeklyReview.Fingerprint(meetings), Markdown = written });

        // Cleaned removed the fence and the "# Review" line, and only acme made the list.
        Assert.Equal(("2025-W10", "## The week\n- acme meeting"), (WeeklyReview.Key(week), reviews.Load(week)?.Markdown));
        // The first call went to the down model, the second to the configured text model.
        Assert.Equal(["down-notes", "text-model"], cloud.Requests.Select(r => r.Model));
        meetings[0].Transcript.Summary = "Changed.";
        // A changed summary changes the fingerprint, so a saved review can be told apart from the
        // meetings as they now are.
        Assert.NotEqual(reviews.Load(week)?.Fingerprint, WeeklyReview.Fingerprint(meetings));
    }

    [Fact]
    public async Task AModelBundleIsDownloadedFileByFileAndAFailedFileLeavesNothing()
    {
        using var cloud = new CloudStandIn();
        Sandbox.Fresh();
        var bundle = new SpeechModelFiles.Bundle("Tiny", "tiny",
            [("encoder.onnx", new Uri(cloud.Url + "/encoder.onnx")), ("tokens.txt", new Uri(cloud.Url + "/tokens.txt"))], 1_000_000);
        Directory.CreateDirectory(bundle.Directory);
        // tokens.txt already exists, so only the encoder should be fetched.
        File.WriteAllText(bundle.PathOf("tokens.txt"), "kept");
        var reports = new System.Collections.Concurrent.ConcurrentQueue<double>();
        await bundle.DownloadAsync(new Collect<double>(reports.Enqueue));
        Assert.True(bundle.IsDownloaded);
        // The endpoint answers a download with its path repeated 5000 times: the 13 characters of
        // "/encoder.onnx" give 65,000 bytes, and tokens.txt keeps its content.
        Assert.Equal((5000 * "/encoder.onnx".Length, "kept"), (new FileInfo(bundle.PathOf("encoder.onnx")).Length, File.ReadAllText(bundle.PathOf("tokens.txt"))));
        Assert.Equal(1.0, reports.Max());
        // Progress reaches 1.0, and a single request means the existing file was not fetched
        // again.
        Assert.Single(cloud.Requests);

        var missing = bundle.PathOf("missing.bin");
        // The endpoint answers 404 for any path containing "missing", which the downloader throws
        // as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => Downloader.DownloadAsync(new Uri(cloud.Url + "/missing.bin"), missing, null, default));
        // Still only the two bundle files: the failed download left no partial file behind.
        Assert.Equal(2, Directory.GetFiles(bundle.Directory).Length);
    }

    /// <summary>
    /// Forwards each report at once, unlike Progress&lt;T&gt;, which posts through a captured
    /// context or the thread pool and could deliver a report after the await returns.
    /// </summary>
    private sealed class Collect<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    [Fact]
    public async Task TheTextEndpointListsItsTextModelsAndPassesTheConnectionTest()
    {
        // The reply is the text after the prompt's last ": ".
        using var cloud = new CloudStandIn
        {
            Chat = p => p.Split(": ")[^1],
            Models = ["whisper-1", "text-embedding-3", "gpt-5-mini", "llama-3.3-70b-instruct", "GPT-5-MINI"],
        };
        var settings = cloud.Settings(model: "");
        // With an empty model name, the endpoint has a problem to report.
        Assert.NotNull(settings.TextEndpoint.Problem);
        var models = await new CloudClient(settings.TextEndpoint, CredentialStore.Token(settings.TextEndpoint)).ListModelsAsync();
        // The speech and embedding models are left out, and GPT-5-MINI repeats gpt-5-mini when
        // case is ignored.
        Assert.Equal(["gpt-5-mini", "llama-3.3-70b-instruct"], models);
        settings.AdoptModels(models, settings.CloudEndpointUrl);
        // AdoptModels saves its choice: the reloaded settings hold llama-3.3-70b-instruct.
        Assert.Equal("llama-3.3-70b-instruct", new AppSettings(Paths.SettingsFile).SavedEndpoints.Single().Model);
        Assert.Equal("ok", await new CloudClient(settings.TextEndpoint, CredentialStore.Token(settings.TextEndpoint)).TestAsync());
        // The model list is fetched beside the chat URL, under /v1.
        Assert.Equal(["/v1/models", "/v1/chat/completions"], cloud.Requests.Select(r => r.Path));
    }

    [Fact]
    public void TheDailyUsageCountSendsOnlyAnInstallIdThePlatformAndTheVersion()
    {
        var settings = Sandbox.Fresh();
        var id = settings.UsageInstallId();
        // The install id is created once and read back unchanged from the saved settings.
        Assert.Equal(id, new AppSettings(Paths.SettingsFile).UsageInstallId());
        // The body carries only the id, the platform and the version.
        Assert.Equal($$"""{"id":"{{id}}","os":"windows","v":"1.2.3"}""", UsageCount.Body(id, "1.2.3"));
        var now = DateTimeOffset.Now;
        // A count is due only when the first flag is set and no count is recorded for today.
        Assert.Equal([true, false, false], [UsageCount.IsDue(true, null, now), UsageCount.IsDue(true, UsageCount.Day(now), now), UsageCount.IsDue(false, null, now)]);
        // 204 and 410 settle the day's count; 503 does not.
        Assert.Equal([true, true, false], [UsageCount.Settles(204), UsageCount.Settles(410), UsageCount.Settles(503)]);
    }
}
