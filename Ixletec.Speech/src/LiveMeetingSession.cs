/*
 * Runs one meeting live. Audio chunks from capture are queued and fed in order to a transcriber
 * and a diarizer, which write turns and speaker revisions into a per-meeting database; each turn,
 * revision or preview change triggers a refresh that republishes turns, speakers, overview state
 * and lag through Changed. When a text model is given, two timers start background passes that
 * tidy new turns and fold them into a running meeting overview, with at most one task of each kind
 * at a time. FinishAsync or ResumeAfterCrashAsync drains the queue and finalises the transcript
 * before the meeting is marked complete.
 */
using Ixletec.Audio;
using Ixletec.Core;
using System.Threading.Channels;

namespace Ixletec.Speech;

public sealed partial class LiveMeetingSession : IDisposable
{
    private readonly ISegmentTranscriber _speech;
    public MeetingDatabase Database { get; }
    public AudioRingBuffer LocalRing { get; }
    public AudioRingBuffer RemoteRing { get; }
    public MeetingMode Mode { get; }
    public MicrophoneTimeline? Microphone { get; }
    /// <summary>
    /// Replaced wholesale on every refresh, so a caller holding an older list keeps a stable copy;
    /// echo turns are already filtered out.
    /// </summary>
    public List<TurnRecord> Turns { get; private set; } = new();
    public List<string> Speakers { get; private set; } = new();
    public List<MeetingStateItem> State { get; private set; } = new();
    public event Action? Changed;

    /// <summary>
    /// Latest unsettled text per audio track, written by Apply under _gate; readers outside the
    /// lock should use PreviewSnapshot.
    /// </summary>
    public Dictionary<AudioTrack, LivePreview> Previews { get; } = new();
    /// <summary>
    /// Audio captured minus the end of the latest turn, in seconds, never negative.
    /// </summary>
    public double SecondsBehind { get; private set; }
    public const double CleanInterval = 6;       // seconds between clean-up passes

    private readonly LiveTranscriber _transcriber;
    private readonly LiveDiarizer _diarizer;
    private readonly MeetingConfiguration _config;
    private readonly IMeetingTextModel? _textModel;
    private Timer? _cleanTimer, _stateTimer;
    private Task? _cleanTask, _stateTask;
    /// <summary>
    /// Per turn id, how many clean-up passes ended with the turn still needing clean-up; a turn
    /// stops being offered once this reaches 2.
    /// </summary>
    private readonly Dictionary<string, int> _cleanAttempts = new();
    private readonly string _localUserName;
    private readonly TranscriptionLanguage _language;
    private readonly DateTimeOffset _startedAt;
    /// <summary>
    /// Ids of every turn already offered to the overview, including those of failed passes.
    /// </summary>
    private readonly HashSet<string> _stateTurnIds = new();

    /// <summary>
    /// Sample count of the diarized track only, read and written with Interlocked because the
    /// ingestion task and refresh callers touch it concurrently.
    /// </summary>
    private long _newestSamples;
    /// <summary>
    /// True exactly when a text model was supplied, which is also the only case in which the
    /// clean-up and overview timers exist.
    /// </summary>
    public bool Polishes => _textModel is not null;

    // One lock for everything the ingestion thread, the previews and the clean-up
    // timer share. Nothing lands once finishing has begun.
    private readonly object _gate = new();
    private bool _finishing;

    // The person's own dictionary, read for every clean-up pass.
    private Vocabulary _vocabulary = new();
    public Vocabulary Vocabulary { get { lock (_gate) return _vocabulary; } }

    // The latest vocabulary, both for the next clean-up pass and for transcribing
    // the rest of the meeting.
    public void SetVocabulary(Vocabulary vocabulary)
    {
        lock (_gate) _vocabulary = vocabulary;
        // Forwarded to the speech engine only if it implements IVocabularyAware; otherwise the
        // vocabulary reaches only the clean-up passes.
        if (_speech is IVocabularyAware aware)
            aware.SetVocabulary(vocabulary);
    }

    /// <summary>
    /// Unbounded, so TryWrite succeeds until the writer is completed; after that, new chunks are
    /// dropped without error.
    /// </summary>
    private readonly Channel<(float[] Samples, AudioTrack Source)> _incoming =
        Channel.CreateUnbounded<(float[] Samples, AudioTrack Source)>(new UnboundedChannelOptions { SingleReader = true });
    private readonly object _refreshGate = new();
    private bool _refreshing;
    private bool _refreshAgain;
    private readonly Task _ingestion;
    public LiveMeetingSession(string directory, string meetingId, string title, DateTimeOffset startedAt, string localUserName,
        ISegmentTranscriber speech, TranscriptionLanguage language, IMeetingTextModel? textModel = null,
        MeetingMode mode = MeetingMode.Online, MeetingConfiguration? config = null, string? localTranscriptionPath = null,
        MicrophoneTimeline? microphone = null, Vocabulary? vocabulary = null)
    {
        _config = config ?? MeetingConfiguration.Default;
        _speech = speech;
        _vocabulary = vocabulary ?? new Vocabulary();
        Mode = mode;
        Microphone = microphone;
        _textModel = textModel;
        _language = language;
        _startedAt = startedAt;
        _localUserName = localUserName;
        Database = new MeetingDatabase(directory, meetingId);
        Database.CreateMeeting(title, startedAt, localUserName);
        LocalRing = new AudioRingBuffer(_config.RingBufferSeconds);
        RemoteRing = new AudioRingBuffer(_config.RingBufferSeconds);

        // The microphone may live in a separate transcription mirror. Prefer that
        // file while it exists; otherwise the recording is used.
        string transcriptionMirror = Path.Combine(directory, "local-transcription.wav");
        // An explicit path wins; otherwise the mirror file is used only if it already exists when
        // the session is built, else local.wav.
        string localPath = localTranscriptionPath
                           ?? (File.Exists(transcriptionMirror) ? transcriptionMirror : Path.Combine(directory, "local.wav"));
        var windows = new MeetingAudioWindows(
            new AudioWindowSource(LocalRing, localPath),
            new AudioWindowSource(RemoteRing, Path.Combine(directory, "remote.wav")));

        // Preview events go to Apply and every new turn triggers a refresh; microphone samples are
        // dereverberated with WPE before transcription.
        _transcriber = new LiveTranscriber(Database, speech, windows,
            _ => new VoiceActivityDetector(_config),
            mode, microphone,
            onPreview: Apply,
            onTurn: _ => Refresh(),
            language: new MeetingLanguageGuard(language),
            microphoneCleanup: static samples =>
                Dereverberation.Wpe(samples));

        // Pyannote draws the speaker turns over the acoustic rule; the microphone
        // alone keeps a two-speaker result.
        var pyannote = new PyannoteWindowDiarizer(
            new AcousticWindowDiarizer(), twoSpeakers: MeetingModes.DiarizedTrack(mode) == AudioTrack.Microphone);
        // Each revision of speaker turns triggers a refresh so speaker labels update live.
        _diarizer = new LiveDiarizer(Database, new SlidingDiarization(pyannote, _config),
            windows, mode, onRevision: _ => Refresh());

        // A failed or slow model download must not be able to stop the meeting, so
        // fetch in the background.
        _ = Task.Run(async () =>
        {
            try { if (!PyannoteWindowDiarizer.IsComplete) await PyannoteWindowDiarizer.DownloadAsync().ConfigureAwait(false); }
            catch (Exception ex) { Log.File($"speaker models could not be fetched: {ex.Message}"); }
        });

        // Single consumer, so chunks reach the transcriber in capture order.
        _ingestion = Task.Run(async () =>
        {
            // The loop ends only after the writer is completed and every queued chunk has been
            // read, which is what the finishing paths await.
            await foreach (var (samples, source) in _incoming.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                // Only the diarized track advances the captured-audio clock, so NewestMs measures
                // the track whose turns SecondsBehind is compared against.
                if (source == MeetingModes.DiarizedTrack(Mode))
                    Interlocked.Add(ref _newestSamples, samples.Length);
                _transcriber.Ingest(samples, source);
            }
        });
        // Publishes an initial, possibly empty, state so listeners have lists before any audio
        // arrives.
        Refresh();
        if (_textModel is not null)
        {
            // First clean-up fires after 6 seconds, then every 6 seconds; overlapping ticks are
            // skipped inside CleanNewTurns rather than queued.
            _cleanTimer = new Timer(_ => CleanNewTurns(), null,
                TimeSpan.FromSeconds(CleanInterval), TimeSpan.FromSeconds(CleanInterval));
            var stateInterval = TimeSpan.FromSeconds(_config.IncrementalSummarySeconds);
            _stateTimer = new Timer(_ => UpdateUnderstanding(), null, stateInterval, stateInterval);
        }
    }

    /// <summary>
    /// Returns immediately; after FinishAsync, ResumeAfterCrashAsync or Dispose has completed the
    /// writer, chunks are silently discarded.
    /// </summary>
    public void Ingest(float[] samples, AudioTrack source) => _incoming.Writer.TryWrite((samples, source));

    private void Apply(LivePreviewEvent e)
    {
        lock (_gate)
        {
            // Once finishing has started, previews were cleared and must stay empty, so late
            // events are ignored, though a refresh still runs.
            if (_finishing) return;
            switch (e)
            {
                case LivePreviewEvent.Text t: Previews[t.Preview.Source] = t.Preview; break;
                case LivePreviewEvent.Settled s:
                    // A settle removes the preview only if it began before the settled point: a
                    // preview at 4000 ms is dropped by a settle through 5000 ms but kept by one
                    // through 3000 ms.
                    if (Previews.TryGetValue(s.Source, out var p) && p.StartMs < s.ThroughMs) Previews.Remove(s.Source);
                    break;
            }
        }
        Refresh();
    }

    private void CleanNewTurns()
    {
        lock (_gate)
        {
            // At most one clean-up task exists; a tick while one runs, after finishing begins, or
            // without a model does nothing.
            if (_cleanTask is not null || _finishing || _textModel is null) return;
            _cleanTask = Task.Run(async () =>
            {
                try { await RunCleanAsync(_textModel).ConfigureAwait(false); }
                catch (Exception ex) { Log.File($"line cleanup failed: {ex.Message}"); }
                finally
                {
                    // Cleared under the lock so the next timer tick can start a new pass; the
                    // refresh afterwards publishes any cleaned text.
                    lock (_gate) _cleanTask = null;
                    Refresh();
                }
            });
        }
    }

    private async Task RunCleanAsync(IMeetingTextModel model)
    {
        Dictionary<string, int> attempts;
        // A copy is taken so the filter below can run outside the lock.
        lock (_gate) attempts = new Dictionary<string, int>(_cleanAttempts);
        // Skip echo turns: they are left out of the saved transcript.
        var echoes = EchoIds(Database.Turns(), Mode, Microphone);
        // Turns already tried twice or identified as echoes are left out; if nothing remains, the
        // model is not called.
        var pending = Database.TurnsNeedingCleanup().Where(t => attempts.GetValueOrDefault(t.Id) < 2 && !echoes.Contains(t.Id)).ToList();
        if (pending.Count == 0) return;
        await CleanAsync(Database, model, pending, Database.Labels(), _language, Vocabulary).ConfigureAwait(false);
        var still = Database.TurnsNeedingCleanup().Select(t => t.Id).ToHashSet();
        // Only turns the pass did not manage to clean are counted; for example, a turn still
        // pending after its second pass reaches 2, gets its raw text written through SetCleanText,
        // and the attempt filter keeps it out of later passes.
        lock (_gate) foreach (var t in pending.Where(t => still.Contains(t.Id)))
        {
            _cleanAttempts[t.Id] = _cleanAttempts.GetValueOrDefault(t.Id) + 1;
            if (_cleanAttempts[t.Id] >= 2) Database.SetCleanText(t.RawText, t.Id, t.RawText);
        }
    }

    /// <summary>
    /// Apply the new turns to the meeting's understanding, incrementally: the saved
    /// state is updated with the turns that ended since the last pass.
    /// </summary>
    private void UpdateUnderstanding(bool finishing = false)
    {
        lock (_gate)
        {
            // Reads as (finishing has begun and this is not the final call) or a pass is running
            // or there is no model; the final call from FinishAsync passes finishing: true to get
            // past the first test.
            if (_finishing && !finishing || _stateTask is not null || _textModel is null) return;
            // Values are captured under the lock so the background task works from a consistent
            // starting point, even if a later pass adds to _stateTurnIds.
            var model = _textModel; var names = Database.Labels(); var sent = new HashSet<string>(_stateTurnIds);
            // Resolves speaker ids to display names using the labels captured at the start of this
            // pass.
            string name(string id) => MeetingTimelineReader.DisplayName(id, names, _localUserName, _language, Mode);
            _stateTask = Task.Run(async () =>
            {
                var slice = new List<TurnRecord>();
                try
                {
                    // The final pass first cleans every remaining non-echo turn, without the
                    // two-attempt limit used by the timer passes.
                    if (finishing)
                    {
                        var echoes = EchoIds(Database.Turns(), Mode, Microphone);
                        await CleanAsync(Database, model,
                            Database.TurnsNeedingCleanup().Where(t => !echoes.Contains(t.Id)).ToList(), names, _language, Vocabulary).ConfigureAwait(false);
                    }
                    // Only turns carrying text that no earlier pass was offered, whole or before a
                    // split into pieces ("id~1"), are sent, so each turn reaches the overview once.
                    slice = WithoutEchoes(Database.Turns(), Mode, Microphone).Where(t => !sent.Contains(t.Id.Split('~')[0]) && t.RawText.Length > 0).ToList();
                    // With no new turns the stored state is left untouched and no model call is
                    // made.
                    if (slice.Count > 0)
                    {
                        var extractor = new MeetingStateExtractor(model);
                        var updated = await extractor
                            .UpdateAsync(Database.State(), slice, name, _language, _startedAt)
                            .ConfigureAwait(false);
                        // The extractor receives the stored state and the new turns, and its
                        // result replaces the stored state.
                        Database.ReplaceState(updated);
                    }
                }
                catch (Exception ex) { Log.File($"meeting overview not updated: {ex.Message}"); }
                finally
                {
                    lock (_gate)
                    {
                        _stateTask = null;
                        // A failed pass still counts the slice it tried, so those turns are not
                        // resent.
                        _stateTurnIds.UnionWith(slice.Select(t => t.Id));
                    }
                    Refresh();
                }
            });
        }
    }

    /// <summary>
    /// Echo filtering applies only in modes that capture system audio; in other modes the list is
    /// returned unchanged.
    /// </summary>
    public static List<TurnRecord> WithoutEchoes(List<TurnRecord> turns, MeetingMode mode, MicrophoneTimeline? microphone = null) =>
        MeetingModes.CapturesSystemAudio(mode) ? new CrossTalkFilter().Filter(turns, microphone) : turns;

    /// <summary>The turns the filter removed.</summary>
    public static HashSet<string> EchoIds(List<TurnRecord> turns, MeetingMode mode, MicrophoneTimeline? microphone = null)
    {
        // All ids minus those the filter kept; empty whenever the mode captures no system audio.
        var echoes = turns.Select(t => t.Id).ToHashSet();
        echoes.ExceptWith(WithoutEchoes(turns, mode, microphone).Select(t => t.Id));
        return echoes;
    }

    public async Task FinishAsync()
    {
        // Setting _finishing first makes Apply and the timer-driven passes stop taking new work
        // before anything is awaited.
        Task? cleanTask; lock (_gate) { _finishing = true; Previews.Clear(); cleanTask = _cleanTask; }
        _cleanTimer?.Dispose(); _cleanTimer = null;
        // A running clean-up gets up to 30 seconds; Settle logs a timeout or failure and returns,
        // so finishing always continues.
        await Settle(cleanTask, 30, "tidying the transcript").ConfigureAwait(false);
        _stateTimer?.Dispose(); _stateTimer = null;
        // Completing the writer lets the ingestion loop end once it has fed every queued chunk;
        // this must precede flushing the transcriber so no audio arrives after it.
        _incoming.Writer.TryComplete();
        await _ingestion.ConfigureAwait(false);
        await _transcriber.FinishAsync().ConfigureAwait(false);
        // Whole-meeting diarization runs up to the captured audio length, after all transcription
        // has landed.
        await _diarizer.DiarizeWholeAsync(NewestMs).ConfigureAwait(false);
        Task? stateTask; lock (_gate) stateTask = _stateTask;
        await Settle(stateTask, 30, "the meeting overview").ConfigureAwait(false);
        // Runs the final clean-up and an overview pass over whatever turns have not yet been sent.
        UpdateUnderstanding(finishing: true);
        lock (_gate) stateTask = _stateTask;
        await Settle(stateTask, 60, "the last tidying pass").ConfigureAwait(false);
        Database.SetStatus(MeetingStatus.Complete, DateTimeOffset.Now);
        Refresh();
    }

    /// <summary>
    /// Waits at most the given seconds and swallows every exception, logging it; a timed-out task
    /// keeps running in the background.
    /// </summary>
    private static async Task Settle(Task? task, double seconds, string what)
    {
        if (task is null) return;
        try { await task.WaitAsync(TimeSpan.FromSeconds(seconds)).ConfigureAwait(false); }
        catch (TimeoutException) { Log.File($"meeting: {what} took longer than {(int)seconds} s; saving without waiting for it"); }
        catch (Exception ex) { Log.File($"meeting: {what} failed: {ex.Message}"); }
    }


    // Called when a previous run died mid-meeting.
    public async Task ResumeAfterCrashAsync(int availableMs)
    {
        // Sets the audio clock from the recorded length, since no chunks were counted in this run.
        NewestMs = availableMs;
        // A failed resume is logged and the meeting is still finalised with what exists.
        try { _transcriber.ResumeUnfinishedWork(); } catch (Exception ex) { Log.File($"resume failed: {ex.Message}"); }
        _incoming.Writer.TryComplete();
        await _ingestion.ConfigureAwait(false);
        await _transcriber.FinishAsync().ConfigureAwait(false);
        await _diarizer.DiarizeWholeAsync(availableMs).ConfigureAwait(false);
        Database.SetStatus(MeetingStatus.Complete, DateTimeOffset.Now);
        Refresh();
    }

    public void Rename(string speakerId, string name) { Database.SetLabel(name, speakerId); Refresh(); }

    // How much audio has been captured, so "behind" means behind the audio and
    // not behind the clock.
    private int NewestMs
    {
        // Converts samples to milliseconds at 16 samples per ms, so 48 000 samples read as 3000
        // ms.
        get => (int)(Interlocked.Read(ref _newestSamples) / 16);   // 16 kHz
        // Inverse of the getter: 3000 ms stores 48 000 samples.
        set => Interlocked.Exchange(ref _newestSamples, value * 16L);
    }

    /// <summary>
    /// Ordered by start time and copied under the lock, so callers can enumerate it safely.
    /// </summary>
    public List<LivePreview> PreviewSnapshot() { lock (_gate) return Previews.Values.OrderBy(p => p.StartMs).ToList(); }

    private void Refresh()
    {
        // Refreshes coalesce: a call arriving while one runs only sets _refreshAgain, and the
        // running caller repeats RefreshNow until no new request came in.
        lock (_refreshGate)
            if (_refreshing) { _refreshAgain = true; return; }
            else _refreshing = true;
        while (true)
        {
            RefreshNow();
            lock (_refreshGate)
            {
                if (!_refreshAgain) { _refreshing = false; break; }
                _refreshAgain = false;
            }
        }
    }
    private void RefreshNow()
    {
        try
        {
            var turns = Database.Turns();
            // With no turns nothing is behind; otherwise, if 12 000 ms is captured and the latest
            // turn ends at 9500 ms, SecondsBehind becomes 2.5.
            int covered = turns.Count == 0 ? NewestMs : turns.Max(t => t.EndMs);
            SecondsBehind = Math.Max(0, NewestMs - covered) / 1000.0;
            Turns = WithoutEchoes(turns, Mode, Microphone);
            State = Database.State();
            var speakers = new List<string>();
            // Built from the unfiltered turns, in first-appearance order, excluding turns whose
            // speaker is still PENDING.
            foreach (var t in turns) if (t.SpeakerId != "PENDING" && !speakers.Contains(t.SpeakerId)) speakers.Add(t.SpeakerId);
            Speakers = speakers;
        }
        catch (Exception ex) { Log.File($"live refresh failed: {ex.Message}"); }
        // Listeners are notified even if reading the database failed, and a throwing listener is
        // logged rather than propagated to the thread that triggered the refresh.
        try { Changed?.Invoke(); } catch (Exception ex) { Log.File($"live refresh listener failed: {ex.Message}"); }
    }
    public void Dispose()
    {
        // Stops the timers and the queue without awaiting ingestion or running tasks, then
        // releases the database and the speech engine when it is disposable.
        _cleanTimer?.Dispose(); _stateTimer?.Dispose();
        _incoming.Writer.TryComplete();
        Database.Dispose();
        (_speech as IDisposable)?.Dispose();
    }
}
