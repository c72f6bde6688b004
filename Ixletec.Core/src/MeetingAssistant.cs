namespace Ixletec.Core;

/// <summary>
/// The assistant's session for one meeting: the questions asked of it this session, what it said,
/// and the state of the field.
///
/// The record is what a request reads from: whatever is captured at the moment it is sent is what
/// the model is handed. A request that started while the meeting was recording would otherwise
/// answer from a transcript several minutes stale, with nothing in the answer saying so.
/// </summary>
public sealed class MeetingAssistant
{
    /// <summary>
    /// Sessions keyed by meeting id, never removed. Access goes through a lock on the dictionary
    /// itself.
    /// </summary>
    private static readonly Dictionary<string, MeetingAssistant> ByMeeting = [];

    private readonly AppSettings _settings;
    private readonly Func<Scope> _scope;

    /// <summary>
    /// What a request may ask of: one meeting, or several, in which case the scope is searched.
    /// </summary>
    public abstract record Scope
    {
        public sealed record Meeting(MeetingTranscript Transcript) : Scope;

        public sealed record Library(List<MeetingLibraryContext.Entry> Meetings, string? Folder = null) : Scope;
    }

    public MeetingAssistant(AppSettings settings, Func<Scope> scope)
    {
        _settings = settings;
        _scope = scope;
    }

    /// <summary>The session for a meeting, kept for the lifetime of the process.</summary>
    public static MeetingAssistant ForMeeting(string id, Func<MeetingTranscript> transcript, AppSettings settings)
    {
        // Two pages opening the same meeting at once must share one session rather than each
        // creating its own.
        lock (ByMeeting)
        {
            if (ByMeeting.TryGetValue(id, out var existing))
            {
                return existing;
            }

            // The transcript is fetched anew on every request, so a meeting still recording is
            // asked about as it stands at that moment.
            var created = new MeetingAssistant(settings, scope: () => new Scope.Meeting(transcript()));
            ByMeeting[id] = created;
            return created;
        }
    }

    /// <summary>
    /// The folder the library page is scoped to, if any. The page sets it when it opens the tab,
    /// so that every request asks of the meetings in the folder the user is looking at.
    /// </summary>
    public static MeetingFolders.Folder? LibraryFolder { get; set; }

    private static MeetingAssistant? _library;

    /// <summary>
    /// The library's session, kept for the lifetime of the process. The library page is itself
    /// created fresh each time the user returns to it, so a session that lived as long as the
    /// page would forget its exchanges, and start without any context, on every visit.
    /// </summary>
    public static MeetingAssistant Library(AppSettings settings) => _library ??= new MeetingAssistant(settings, scope: () =>
    {
        var store = new TranscriptStore();
        store.Reload();
        var folder = LibraryFolder;
        return new Scope.Library(store.Transcripts
            .Where(t => folder is null || settings.FolderFor(t.Id)?.Id == folder.Id)
            .Select(t => new MeetingLibraryContext.Entry(t.Id, t.Transcript))
            .ToList(), folder?.Name);
    });

    /// <summary>One question and its answer. This session's exchanges travel with the next request.</summary>
    public sealed class Turn
    {
        public required string Question { get; init; }

        /// <summary>Where the answer came from, when it came from specific entries rather than the context as a whole.</summary>
        public List<string> Sources { get; set; } = [];

        /// <summary>The answer, or null while it is being written.</summary>
        public string? Answer { get; set; }

        /// <summary>Stable across re-renders, so a page keyed on it keeps the card it built.</summary>
        public Guid Id { get; } = Guid.NewGuid();

        public string? Error { get; set; }
    }

    /// <summary>
    /// Raised when an answer arrives or fails, and when anything else worth redrawing happens.
    /// A request completes on a thread pool thread, and nothing may touch the interface except
    /// from the thread that owns it.
    /// </summary>
    public event Action? Changed;

    /// <summary>The turns so far this session, newest last.</summary>
    public List<Turn> Turns { get; } = [];

    /// <summary>
    /// Only one request runs at a time per session; AskAsync, RetryAsync and Clear do nothing while
    /// this is set.
    /// </summary>
    public bool Asking { get; private set; }

    /// <summary>Whether a question can be asked at all: a usable text model has to be chosen.</summary>
    public bool CanAsk => _settings.SummaryBackend == SummaryBackend.Endpoint && _settings.TextEndpoint.Problem is null;

    public void Clear()
    {
        // Clearing mid-request would remove the turn the running request is about to fill in.
        if (Asking)
        {
            return;
        }
        Turns.Clear();
        Changed?.Invoke();
    }

    /// <summary>Asks a question. The previous exchanges of this session travel with it.</summary>
    public async Task AskAsync(string raw)
    {
        var trimmed = raw.Trim();
        if (trimmed.Length == 0 || Asking)
        {
            return;
        }
        Turns.Add(new Turn { Question = trimmed });
        Changed?.Invoke();
        await AnswerLastAsync().ConfigureAwait(false);
    }

    /// <summary>Tries the last question again, after its turn failed.</summary>
    public async Task RetryAsync()
    {
        // Only a last turn with no answer can be retried, which covers a failed turn but also one
        // left unanswered.
        if (Asking || Turns.Count == 0 || Turns[^1].Answer is not null)
        {
            return;
        }
        Turns[^1].Error = null;
        await AnswerLastAsync().ConfigureAwait(false);
    }

    private async Task AnswerLastAsync()
    {
        var index = Turns.Count - 1;
        if (index < 0)
        {
            return;
        }
        var turn = Turns[index];

        // The turn stays in the list with an error, so the user sees why nothing happened and can
        // retry once a model is chosen.
        if (!CanAsk)
        {
            turn.Error = "Choose a text model under Settings › Models › Text to ask questions.";
            Changed?.Invoke();
            return;
        }

        Asking = true;
        Changed?.Invoke();

        try
        {
            // Every earlier turn with an answer is an exchange to build on; the one in flight is not one.
            var history = Turns
                .Take(index)
                .Where(t => t.Answer is not null)
                .Select(t => new MeetingQuestionPrompt.Exchange(t.Question, t.Answer!))
                .ToList();

            var userName = _settings.LocalUserName;
            // Read once, before either attempt, so the notes model and the fallback answer from
            // the same snapshot.
            var scope = _scope();
            var (answer, sources) = await NotesModel.RunAsync(_settings, "Answer", Run).ConfigureAwait(false);
            turn.Answer = answer.Trim();
            turn.Sources = sources;

            // What an attempt is handed is built inside it, since how much of the library fits depends on the limit the endpoint was sized to take.
            async Task<(string, List<string> sources)> Run(CloudClient client, int limit, CancellationToken token)
            {
                switch (scope)
                {
                    case Scope.Meeting meeting:
                        return (await AnswerAsync(turn.Question, meeting.Transcript, history, client, limit, token)
                            .ConfigureAwait(false), []);

                    case Scope.Library library:
                        var context = MeetingLibraryContext.Build(turn.Question, library.Meetings, limit);
                        var prompt = MeetingQuestionPrompt.Library(turn.Question, context.Text, userName,
                            DateTimeOffset.Now, history, library.Folder);
                        return (await client.CompleteAsync(prompt, token).ConfigureAwait(false), context.SourceIds);
                }
                // Only reached if a new kind of Scope is added without a case here.
                throw new InvalidOperationException();
            }
        }
        catch (Exception error)
        {
            // Any failure, including one after both attempts, lands on the turn instead of
            // escaping to the caller.
            turn.Error = error.Message;
        }
        finally
        {
            // Cleared on every path, otherwise a failed request would lock the session against
            // further questions.
            Asking = false;
            Changed?.Invoke();
        }
    }

    private static async Task<string> AnswerAsync(string question, MeetingTranscript transcript,
        List<MeetingQuestionPrompt.Exchange> history, CloudClient client, int limit, CancellationToken ct)
    {
        var full = TranscriptExporter.PlainText(transcript);
        if (full.Length == 0)
        {
            throw new PolishException("This meeting has no transcript to ask about.");
        }
        var summary = MarkdownBlock.CleanedSummary(transcript.Summary ?? "");

        // With the limit sized per endpoint, the same transcript may fit whole for a cloud model
        // but be split for a local one, for example 24000 against 6000 characters.
        var pieces = TranscriptChunker.Split(full, limit);
        if (pieces.Count == 1)
        {
            return await client.CompleteAsync(MeetingQuestionPrompt.Answer(question, transcript.Title, full, excerpts: false,
                summary: summary, startedAt: transcript.StartedAt, duration: transcript.Duration,
                participants: transcript.Participants, history: history), ct).ConfigureAwait(false);
        }

        // A transcript that won't fit is scanned for the pieces that matter, and the answer is
        // written from those. A question that nothing in the transcript matches is answered from
        // the summary alone rather than from nothing.
        var found = new List<string>();
        foreach (var piece in pieces)
        {
            // Each piece is a separate model call, so a long transcript checks between calls
            // rather than only within one.
            ct.ThrowIfCancellationRequested();
            var extracted = MeetingQuestionPrompt.Extracted(
                await client.CompleteAsync(MeetingQuestionPrompt.Extract(question, piece), ct).ConfigureAwait(false));
            // A piece the extractor finds nothing in contributes nothing, and if all pieces come
            // back empty the answer relies on the summary.
            if (extracted is not null)
            {
                found.Add(extracted);
            }
        }

        var pooled = string.Join("\n", found);
        // The extracts from many pieces can together exceed what one request may hold, so the pool
        // is cut to the same limit, keeping the earliest extracts.
        var pool = pooled[..Math.Min(limit, pooled.Length)];
        var prompt = MeetingQuestionPrompt.Answer(question, transcript.Title,
            pool.Length == 0 ? "(nothing in the meeting matched the question)" : pool,
            excerpts: true, summary: summary, startedAt: transcript.StartedAt, duration: transcript.Duration,
            participants: transcript.Participants, history: history);
        return await client.CompleteAsync(prompt, ct).ConfigureAwait(false);
    }
}
