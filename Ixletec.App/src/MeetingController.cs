using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Windows.Threading;
using Ixletec.Audio;
using Ixletec.Core;
using Ixletec.Speech;
using Ixletec.Windows;

namespace Ixletec.App;

public sealed class MeetingController : Observable
{
    private readonly AppSettings _settings;
    public MeetingState State { get => _state; private set { Set(ref _state, value); StateChanged?.Invoke(value); } }

    public event Action<MeetingState>? StateChanged;
    public event Action? LiveChanged;
    public event Action? TranscriptsChanged;

    public double Elapsed { get => _elapsed; private set => Set(ref _elapsed, value); }
    public int SpeakerCount { get => _speakerCount; private set => Set(ref _speakerCount, value); }
    public string? SummaryError { get => _summaryError; private set => Set(ref _summaryError, value); }
    /// <summary>Something the person needs to know while a meeting still runs.</summary>
    public string? CaptureWarning { get => _captureWarning; set => Set(ref _captureWarning, value); }
    /// <summary>What the call is recorded from, shown where the person started recording. Not an error.</summary>
    public string? CaptureScopeNotice { get => _captureScopeNotice; private set => Set(ref _captureScopeNotice, value); }
    public float InputLevel { get => _inputLevel; private set => Set(ref _inputLevel, value); }
    public float RemoteLevel { get => _remoteLevel; private set => Set(ref _remoteLevel, value); }
    public LiveActivity Activity { get => _activity; private set => Set(ref _activity, value); }
    public MeetingProgress? Progress { get => _progress; private set => Set(ref _progress, value); }
    public MeetingMode Mode { get => _mode; private set => Set(ref _mode, value); }

    public const string NewNoteTitle = "New note";

    public string Title { get => _title; private set => Set(ref _title, value); }
    public MeetingTranscript? LastTranscript { get; private set; }
    /// <summary>The transcript whose notes are being written.</summary>
    public string? PendingSummaryId { get; private set; }

    /// <summary>The title suggested for a transcript, if one came back.</summary>
    public string? TitleSuggestion(string meetingId) => _titleSuggestions.GetValueOrDefault(meetingId);
    /// <summary>Whether that transcript is waiting on its title, so the editor can tell a name being written from one
    /// that will never come.</summary>
    public bool IsSuggestingTitle(string meetingId) => _suggestingTitles.ContainsKey(meetingId);
    /// <summary>Drops the remembered suggestion once it has been acted on.</summary>
    public void ForgetTitleSuggestion(string meetingId) => _titleSuggestions.TryRemove(meetingId, out _);
    public MeetingWatcher Watcher { get; } = new();

    public bool PolishesLive { get; private set; }
    /// <summary>How far transcription has fallen behind. Zero means it has caught up.</summary>
    public double TranscriptLagSeconds { get; private set; }

    public static MeetingController Shared { get; } = new(AppSettings.Shared);

    public List<MeetingRecovery.Interrupted> Interrupted { get; private set; } = [];

    /// <summary>Segments of at most ten seconds while recording live.</summary>
    private static readonly MeetingConfiguration LiveConfiguration = new() { MaxSegmentSeconds = 10 };

    public List<TurnRecord> LiveTurns { get; private set; } = [];

    /// <summary>What people are saying right now, still being heard.</summary>
    public List<LivePreview> LivePreviews { get; private set; } = [];
    public List<string> LiveSpeakers { get; private set; } = [];
    public List<MeetingStateItem> LiveState { get; private set; } = [];
    public Dictionary<string, string> SpeakerNames { get; private set; } = [];

    private readonly ProcessAudioTap _tap = new();
    private readonly MicRecorder _mic = new();
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(100) };

    private MeetingState _state = new MeetingState.Idle();
    private LiveMeetingSession? _session;
    private MicrophoneTimeline? _microphoneTimeline;
    private DateTimeOffset _startedAt = DateTimeOffset.Now;
    private double _sessionClock;
    private string? _recordingDirectory;
    private string _meetingTitle = "Meeting";
    private LiveActivity _activity = new LiveActivity.Quiet();
    private string? _autoStopWarning;
    private DateTimeOffset? _lastVoiceAt, _lastTurnAt;
    private int? _tappedPid;
    private MeetingWindow? _tapped;
    private DateTimeOffset _lastRouteCheckAt = DateTimeOffset.MinValue;
    private DateTimeOffset? _lastCallAudioAt;
    private DateTimeOffset _lastCallCheckAt = DateTimeOffset.MinValue;
    private string? _lastCallSignals;
    private string _tappedTitle = "";
    private string _tappedExe = "";
    private CallEndDetector _callEnd = new();
    private const float VoiceLevel = 0.3f;
    private const string MicSilentWarning = "The microphone is not being heard — every sample is silent. Check "
        + "Settings › Privacy & security › Microphone, and that the microphone is not muted.";

    /// <summary>What the meeting is called.</summary>
    private string _title = "Meeting";

    /// <summary>Titles suggested by the model, set from its thread.</summary>
    private readonly ConcurrentDictionary<string, string> _titleSuggestions = new();
    private readonly ConcurrentDictionary<string, byte> _suggestingTitles = new();

    /// <summary>The title for this transcript, generated now rather than when the recording ended.</summary>
    private Task<string?> SuggestTitleNow(MeetingTranscript transcript, TranscriptionLanguage reported)
    {
        var id = transcript.Id;
        // Any of these means no title is asked for. The task completes with null, so awaiting it
        // in WriteNotesAsync never blocks.
        if (id is not { Length: > 0 }
            || _settings.SummaryBackend != SummaryBackend.Endpoint
            || _settings.NotesEndpoint.Problem != null
            || !MeetingTitleRules.ShouldName(Words(transcript), transcript.Duration))
            return Task.FromResult<string?>(null);

        // The clone is named on another thread while the original goes on to have its speakers and
        // notes written, so the two never share edits.
        var draft = transcript.Clone();
        // This is marked before the task starts, so IsSuggestingTitle is already true when the
        // caller raises TranscriptsChanged.
        _suggestingTitles[id] = 0;
        return Task.Run(async () =>
        {
            try
            {
                var name = await NameAsync(draft, reported);
                var offered = MeetingTitleRules.Offered(name, draft.Title);
                // A suggestion is remembered only when Offered accepts it against the draft's
                // title. The raw name is still returned for WriteNotesAsync.
                if (offered != null) _titleSuggestions[id] = offered;
                return name;
            }
            finally
            {
                // This runs in finally, so a failed or empty naming still ends the waiting state
                // and tells the UI.
                _suggestingTitles.TryRemove(id, out _);
                Observable.OnUi(() => TranscriptsChanged?.Invoke());
            }
        });
    }

    /// <summary>The transcript was stored, which settles it: a name it now contains needs no suggestion.</summary>
    private void SettleTitleSuggestion(StoredTranscript saved)
    {
        // A suggestion the stored title already makes redundant is dropped. One that still differs
        // stays for the editor to offer.
        var pending = TitleSuggestion(saved.Id);
        if (pending != null && MeetingTitleRules.Offered(pending, saved.Title) == null)
            ForgetTitleSuggestion(saved.Id);
    }

    private double _elapsed;
    private int _speakerCount;
    private string? _meetingApp;
    private string? _summaryError;
    private string? _captureWarning;
    private string? _captureScopeNotice;
    private float _inputLevel, _remoteLevel;
    private MeetingProgress? _progress;
    private MeetingMode _mode = MeetingMode.Online;

    public bool IsBusy => _state is MeetingState.Recording or MeetingState.Searching or MeetingState.Processing;
    public bool IsRecording => _state is MeetingState.Recording;

    private MeetingController(AppSettings settings)
    {
        _settings = settings;
        // Prevents the watcher from offering to record while this app is itself recording or
        // dictating.
        Watcher.IsSelfRecording = () => IsBusy || DictationController.Shared.State is not DictationState.Idle;
        Watcher.OnAccept = w => { _ = StartAsync(w); };
        _tick.Tick += delegate { Tick(); };
        settings.PropertyChanged += delegate(object? _, PropertyChangedEventArgs e)
        {
            // A vocabulary change reaches a running session immediately. With no session it is
            // picked up at the next start.
            if (e.PropertyName == nameof(AppSettings.Vocabulary))
                _session?.SetVocabulary(settings.Vocabulary);
        };
    }

    public void StartWatching()   { if (_settings.AutoDetectMeetings) Watcher.Start(); }
    public void StopWatching()    => Watcher.Stop();

    /// <summary>Starts from a detected call.</summary>
    public Task StartAsync(MeetingWindow window)
    {
        Log.File($"meeting: recording {window.AppName} (window \"{window.Title}\")");
        _tappedTitle = window.Title;
        return BeginAsync(NewNoteTitle, MeetingMode.Online, window);
    }

    /// <summary>Starts from a button, capturing the call if one is found and otherwise just the microphone.</summary>
    public async Task StartMeetingAsync()
    {
        var call = await Task.Run(MeetingAppFinder.CallInProgress);
        if (call != null) await StartAsync(call);
        else await StartInPersonMeetingAsync();
    }

    /// <summary>Records the people in the room through the microphone alone.</summary>
    public Task StartInPersonMeetingAsync() => BeginAsync(NewNoteTitle, MeetingMode.InPerson, null);

    private async Task BeginAsync(string title, MeetingMode mode, MeetingWindow? tapping)
    {
        // State becomes Searching before the first await, so a second start during set-up is
        // turned away here.
        if (IsBusy) return;
        State = new MeetingState.Searching();
        SummaryError = null;
        SpeakerCount = 0;
        CaptureWarning = null;
        // Say it before recording starts, so an application speaking through another window is not a surprise at the end.
        CaptureScopeNotice = tapping == null ? null
            : "Recording audio from " + tapping.AppName + ", including other tabs or windows that play sound. "
              + "Use a dedicated browser window for the call, or mute other tabs.";
        Mode = mode;
        _meetingApp = tapping == null ? "In person"
            : tapping.Platform == MeetingPlatform.Other ? tapping.AppName : MeetingPlatforms.DisplayName(tapping.Platform);
        _tapped = tapping;
        _tappedPid = tapping?.Pid;
        _tappedExe = tapping == null ? "" : Path.GetFileNameWithoutExtension(tapping.ExecutablePath);
        _callEnd = new CallEndDetector();
        _lastCallAudioAt = null;
        _lastCallSignals = null;

        // Show the live view, so pressing the hotkey with the window in the tray visibly starts something.
        if (_settings.ShowWindowWhenRecording) WindowsHost.ShowMain(Section.Live);

        try
        {
            _startedAt = DateTimeOffset.Now;
            _meetingTitle = title;
            Title = title;
            var directory = Path.Combine(Paths.Recordings, Guid.NewGuid().ToString().ToUpperInvariant());
            Directory.CreateDirectory(directory);
            _recordingDirectory = directory;
            new RecordingSession { Title = _meetingTitle, StartedAt = _startedAt, Mode = mode }
                .Save(directory);

            // What the call comes out of tells us how to keep the microphone from copying it. Only a call is played
            // back; a meeting room has one speaker and nothing to take out.
            var output = MeetingModes.CapturesSystemAudio(mode) ? AudioDevices.DefaultOutputRoute() : null;
            _outputRoute = output;
            _microphoneTimeline = new MicrophoneTimeline(output?.Route ?? MicrophoneTimeline.Route.Speakers);
            _autoStopWarning = null;
            if (output != null) Log.File($"meeting: the call plays on {output.Name} ({output.Route})");

            await StartLiveSessionAsync(directory, mode);
            // The clock is read only after the live session has loaded, so Elapsed and both
            // capture offsets count from when audio is actually taken.
            _sessionClock = MicRecorder.Clock;
            // Removing before adding keeps one handler, however many meetings this shared
            // controller records.
            _mic.CaptureLost -= OnCaptureLost;
            _mic.CaptureLost += OnCaptureLost;
            _mic.PreferredDeviceId = _settings.PreferredMicrophoneUid;
            // Heard while recording, not transcribed afterwards from a file nothing had started writing yet.
            _mic.StartStreaming(Path.Combine(directory, "local.wav"), _sessionClock);

            if (tapping != null)
            {
                // Likewise, one failure handler per tap.
                _tap.Failed -= OnTapFailed;
                _tap.Failed += OnTapFailed;
                try
                {
                    // A failure to start the tap is caught below, and the meeting carries on with
                    // the microphone only.
                    _tap.Start(tapping.Pid, tapping.AppName, _sessionClock, Path.Combine(directory, "remote.wav"));
                    // Only when it could not do better. Recording a browser tab is the intended case and needs nothing.
                    if (_tap.CapturesEverything)
                        CaptureScopeNotice = "Recording everything this PC plays: this version of Windows cannot "
                            + "record one application on its own.";
                }
                catch (Exception e)
                {
                    // Still record what we can: the microphone.
                    CaptureWarning = "Only your microphone is being recorded: " + e.Message;
                    Log.File("call audio unavailable, recording the microphone only: " + e.Message);
                }
            }

            State = new MeetingState.Recording(title);
            _tick.Start();
            Log.File($"meeting recording started ({mode}): {title}");
        }
        catch (Exception e)
        {
            // Whatever got started is stopped and the callbacks are unhooked, so no samples reach
            // a session disposed just below.
            _tick.Stop();
            _tap.Stop();
            _mic.StopStreaming();
            _mic.OnSamples = null;
            _mic.Ring = null;
            _tap.OnSamples = null;
            _tap.Ring = null;
            // The writer owns its file, so disposing here releases the lock on it.
            try { _transcriptionAudio?.Dispose(); } catch { }
            _transcriptionAudio = null;
            _liveEcho = null;
            // If the live session never started, _session is null here and nothing is disposed.
            _session?.Dispose();
            _session = null;
            _microphoneTimeline = null;
            State = new MeetingState.Error(e.Message);
        }
    }

    /// <summary>The recording has stopped for a reason the person did not ask for. Say so and keep what was recorded.</summary>
    private void OnCaptureLost(Exception e)
    {
        Observable.OnUi(async () =>
        {
            // A capture loss after the person already stopped, or a second report of it, is
            // ignored.
            if (!IsRecording) return;
            Log.File("meeting: capture failed (" + e.Message + "); stopping and keeping what was recorded");
            await StopAsync();
            var message = "Recording stopped early: " + e.Message;
            // StopAsync can end Finished, or in an Error of its own. An earlier error message is
            // kept after this one.
            State = State switch
            {
                MeetingState.Finished => State,
                MeetingState.Error er => new MeetingState.Error(message + " " + er.Message),
                _ => new MeetingState.Error(message)
            };
            // On success the transcript exists, so the early stop is reported alongside the notes
            // rather than as a failure.
            if (State is MeetingState.Finished) Note(message);
        });
    }

    /// <summary>The recording itself carries on, so this says the call itself cannot be heard rather than that the
    /// person has to stop anything.</summary>
    private void OnTapFailed(Exception e)
    {
        Log.File("meeting: capturing the call failed: " + e.Message);
        Observable.OnUi(() => CaptureWarning = e.Message);
    }

    /// <summary>Records something that went wrong without losing what is already known. Several things can fail on the
    /// way down, and the first message is not the one that explains the transcript being empty.</summary>
    private void Note(string message) => SummaryError = SummaryError is { Length: > 0 } existing
        ? existing + " " + message : message;

    public async Task StopAsync()
    {
        if (!IsRecording) return;
        // Moving to Processing first makes IsRecording false, so a second StopAsync, or a capture
        // loss during the stop, returns at once.
        State = new MeetingState.Processing("Saving recording…");
        _tick.Stop();

        var remotePath = _tap.Stop();
        var remoteOffset = _tap.StartOffset;
        var localPath = _mic.StopStreaming();
        var localOffset = _mic.StartOffset;
        // This must run after the microphone stops, so the canceller's tail is written before the
        // cleaned file is closed.
        FinishCleanedMicrophone();
        if (_recordingDirectory is { } directory)
        {
            try
            {
                new RecordingSession { Title = _meetingTitle, StartedAt = _startedAt, RemoteOffset = remoteOffset, LocalOffset = localOffset, Mode = Mode }
                    .Save(directory);
            }
            catch (Exception e)
            {
                SummaryError = "Recording metadata could not be saved: " + e.Message;
            }
        }
        // The call's own error comes first when the call is recorded; otherwise the microphone's explains it.
        var audioError = MeetingModes.CapturesSystemAudio(Mode) ? _tap.RecordingError : null;
        // If the call track had no error, or is not recorded, the microphone's error is used.
        audioError ??= _mic.RecordingError;
        if (audioError is { } failed)
        {
            Log.File($"meeting: audio could not be fully saved ({failed.Message}); transcribing what was recorded");
            Note("Audio could not be fully saved: " + failed.Message + ". What was recorded is transcribed; the files are kept in Recordings.");
        }

        try
        {
            // True means the live path settled the meeting, either finished or in error. Only
            // false falls back to transcribing the files.
            if (await FinishLiveSessionAsync()) return;
            await ProcessRecordingAsync(remotePath, localPath, remoteOffset, localOffset);
        }
        finally
        {
            // These are cleared only after processing, because BuildTranscriptAsync reads
            // _microphoneTimeline to drop dictation and echo.
            _microphoneTimeline = null;
            _outputRoute = null;
        }
    }

    // The cleaned microphone is written as it is recorded, so nothing has to be undone afterwards.
    private WavWriter? _transcriptionAudio;
    private LiveEchoCanceller? _liveEcho;

    /// <summary>Takes off whatever is left after the echo canceller has finished and writes the cleaned microphone.</summary>
    private void FinishCleanedMicrophone()
    {
        if (_liveEcho is { } e)
        {
            // The canceller holds back audio while it aligns the two tracks. Finish returns it so
            // the end of the meeting is not lost.
            var rest = e.Finish();
            if (rest.Length > 0)
            {
                try { _transcriptionAudio?.Write(rest); }
                catch (Exception) { }
                _session?.LocalRing.Append(rest);
                _session?.Ingest(rest, AudioTrack.Microphone);
            }
            // At 16 kHz there are 16 samples in a millisecond. For example, a delay of 800 samples
            // logs as 50 ms.
            Log.File(e.MeasuredDelaySamples is { } d
                ? $"echo canceller: the speakers reached the microphone {d / 16} ms later, {e.ErleDb:0.0} dB removed"
                : "echo canceller: the two tracks never lined up, so the microphone was left alone");
        }
        // Disposing closes the WAV file. Any failure is only logged, because the raw local.wav is
        // still on disk.
        try { _transcriptionAudio?.Dispose(); }
        catch (Exception ex) { Log.File("cleaned microphone not fully saved: " + ex.Message); }
        _transcriptionAudio = null;
        _liveEcho = null;
    }

    /// <summary>The language model live naming and polishing use, or null when they should not run.</summary>
    private IMeetingTextModel? LiveTextModel()
    {
        if (_settings.SummaryBackend != SummaryBackend.Endpoint) return null;
        var endpoint = _settings.TextEndpoint;
        return endpoint.Problem == null ? new EndpointMeetingModel(endpoint, CredentialStore.Token(endpoint)) : null;
    }

    /// <summary>The transcriber live transcription uses: Parakeet, falling back to Whisper when Parakeet is
    /// missing or will not load.</summary>
    private async Task<ISegmentTranscriber> MeetingSpeechAsync()
    {
        // Any other model setting goes straight to Whisper.
        if (_settings.MeetingModelRaw == "parakeet-ultra")
        {
            try
            {
                var parakeet = new ParakeetTranscriber();
                await parakeet.LoadAsync();
                return parakeet;
            }
            catch (Exception e)
            {
                Log.File("Parakeet unavailable, meeting uses Whisper: " + e.Message);
            }
        }

        var whisper = new WhisperEngine(_settings.ModelPath(_settings.EffectiveMeetingModelFile));
        await Task.Run(whisper.Load);
        return new WhisperSegmentTranscriber(whisper, _settings.Language, _settings.Vocabulary);
    }

    private async Task StartLiveSessionAsync(string directory, MeetingMode mode)
    {
        _lastVoiceAt = _lastTurnAt = null;
        Activity = new LiveActivity.Quiet();
        LivePreviews = [];
        LiveTurns = [];
        LiveSpeakers = [];
        LiveState = [];
        SpeakerNames = [];

        ISegmentTranscriber? speech = null;
        LiveMeetingSession? live = null;
        try
        {
            speech = await MeetingSpeechAsync();
            var cleanMicrophone = Path.Combine(directory, "local-transcription.wav");
            live = new LiveMeetingSession(
                directory, Path.GetFileName(directory), _meetingTitle, _startedAt,
                _settings.LocalUserName, speech, _settings.Language,
                LiveTextModel(), mode, LiveConfiguration, cleanMicrophone, _microphoneTimeline,
                _settings.Vocabulary);
            live.Changed += ScheduleRefreshLive;
            // 16000 Hz matches the rate every other stage here assumes for microphone samples.
            var transcriptionAudio = new WavWriter(cleanMicrophone, 16000);
            _transcriptionAudio = transcriptionAudio;
            // There is nothing to echo-cancel in a room: one speaker, no parallel stream to remove.
            var echo = MeetingModes.CapturesSystemAudio(mode) ? new LiveEchoCanceller() : null;
            // A new meeting starts without the echo mark, so headphones are trusted again until
            // the canceller shows otherwise.
            _echoMarked = false;

            // The microphone is not a feed of its own in a meeting: its samples leave through the echo canceller and are
            // ingested from there, where they arrive already in step with what the canceller produced. Handing it a ring
            // as well would put one stream in the session twice, once before the echo is gone and again after.
            _mic.Ring = null;
            if (MeetingModes.CapturesSystemAudio(mode))
            {
                // In call mode the remote track feeds both the canceller reference and the
                // session. The reference is pushed first, so Process can use it.
                _tap.Ring = live.RemoteRing;
                _tap.OnSamples = s =>
                {
                    echo?.PushReference(s);
                    live.Ingest(s, AudioTrack.SystemAudio);
                };
            }
            _mic.OnSamples = s =>
            {
                var clean = echo?.Process(s) ?? s;
                // The canceller may return nothing while it buffers. Such a chunk is dropped here
                // and returned later, from Process or Finish.
                if (clean.Length == 0) return;
                // Everything downstream is pointed at this file, so it holds the cleaned microphone.
                try { transcriptionAudio.Write(clean); }
                catch (Exception) { }
                live.LocalRing.Append(clean);
                live.Ingest(clean, AudioTrack.Microphone);
            };
            _liveEcho = echo;
            _session = live;
        }
        catch (Exception e)
        {
            // A recording is worth more than a live transcript. Fall back to transcribing it at the end.
            Log.File("live transcription unavailable, processing at the end instead: " + e.Message);
            _session = null;
            // The session owns the transcriber once constructed. Before that, only the transcriber
            // needs disposing.
            if (live != null) live.Dispose();
            else (speech as IDisposable)?.Dispose();
        }
    }

    private async Task<bool> FinishLiveSessionAsync()
    {
        if (_session is not { } live) return false;
        try
        {
            var steps = MeetingProgress.Finishing(_settings.SummaryBackend == SummaryBackend.Endpoint);
            Report(MeetingProgress.Step.Words, steps);
            await Task.Run(live.FinishAsync);
            RefreshLive();

            var turns = live.Turns;
            // No turns after finishing means live transcription heard nothing. False sends
            // StopAsync on to transcribe the saved files.
            if (turns.Count == 0)
            {
                Log.File("live transcription produced nothing; transcribing the recording instead");
                return false;
            }

            var transcript = new MeetingTimelineReader(live.Database).Transcript(
                Path.GetFileName(_recordingDirectory!), _meetingTitle, _startedAt,
                _settings.LocalUserName, _settings.Language, Mode, live.Microphone, _settings.Vocabulary);
            transcript.App = _meetingApp;
            // Only turns on the diarized track with a settled speaker are counted. PENDING is a
            // placeholder and not a voice.
            SpeakerCount = turns.Where(t => t.Source == MeetingModes.DiarizedTrack(Mode) && t.SpeakerId != "PENDING")
                .Select(t => t.SpeakerId).Distinct().Count();
            LastTranscript = transcript;
            // The transcript is written before any model runs, so a failure in naming or notes
            // never loses it.
            var path = TranscriptExporter.Write(transcript, Paths.Transcripts);
            var saved = StoredTranscript.Snapshot(transcript, path);
            // The title request starts now and runs alongside speaker naming and notes.
            // WriteNotesAsync awaits it last.
            var suggestion = SuggestTitleNow(transcript, _settings.Language);
            TranscriptsChanged?.Invoke();

            // The transcript is already durable; notes are written on top of it when a notes backend is chosen.
            PendingSummaryId = transcript.Id;
            if (_settings.SummaryBackend == SummaryBackend.Endpoint)
                transcript = await WriteNotesAsync(transcript, _settings.Language, steps, suggestion);
            PendingSummaryId = null;
            var written = new TranscriptStore().ApplyGenerated(transcript, saved);
            SettleTitleSuggestion(written);
            LastTranscript = written.Transcript;
            State = new MeetingState.Finished(written.MarkdownPath);
            TranscriptsChanged?.Invoke();
            Log.File($"live transcript written to {Path.GetFileName(written.MarkdownPath)}");
            ObsidianAfterMeeting(written);
            return true;
        }
        catch (Exception e)
        {
            // The transcript was saved before the notes were written, so it stays as stored.
            PendingSummaryId = null;
            // This returns true even on error, so StopAsync does not transcribe the files again
            // after a failed live finish.
            State = new MeetingState.Error(e.Message);
            return true;
        }
        finally
        {
            // This always runs: the capture callbacks are detached and the session disposed,
            // whether the finish succeeded or failed.
            Progress = null;
            _tap.OnSamples = null;
            _tap.Ring = null;
            _mic.OnSamples = null;
            _mic.Ring = null;
            live.Dispose();
            _session = null;
        }
    }

    /// <summary>Names the speakers, writes the notes and, while the title is still automatic, takes the suggested one.</summary>
    private async Task<MeetingTranscript> WriteNotesAsync(MeetingTranscript transcript,
        TranscriptionLanguage reported, IReadOnlyList<MeetingProgress.Step> steps, Task<string?> title)
    {
        Report(MeetingProgress.Step.Speakers, steps);
        transcript = await SpeakerNamer.NameAsync(transcript, _settings);

        Report(MeetingProgress.Step.Notes, steps);
        var summary = await SummariseAsync(transcript, reported);
        if (summary != null) transcript.Summary = summary;

        // The title task is awaited only while the title is still automatic. A title the person
        // set is never replaced.
        if (MeetingTitleRules.IsAutomatic(transcript.Title)
            && await title is { } named) transcript.Title = named;
        return transcript;
    }

    private void Report(MeetingProgress.Step step, IReadOnlyList<MeetingProgress.Step> steps)
    {
        var progress = new MeetingProgress(step, steps);
        Progress = progress;
        // The session's own state, so the hotkey's idea of what is busy covers the long tail after recording stops.
        State = new MeetingState.Processing(progress.Text);
    }

    /// <summary>Words in what anyone actually said.</summary>
    public static int Words(MeetingTranscript t) =>
        t.Segments.Sum(s => s.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);

    /// <summary>Asks for a title, or null when naming fails.</summary>
    private async Task<string?> NameAsync(MeetingTranscript transcript, TranscriptionLanguage reported)
    {
        var language = SpokenLanguage.OfMeeting(transcript, reported, _settings.Language);
        try { return await SuggestTitleAsync(transcript, language, _settings); }
        catch (Exception e)
        {
            Log.File("meeting title: naming failed: " + e.Message);
            return null;
        }
    }

    /// <summary>Asks the notes model for a title for the transcript, or null when there is nothing to name or no
    /// usable answer.</summary>
    public static async Task<string?> SuggestTitleAsync(
        MeetingTranscript transcript, TranscriptionLanguage language, AppSettings settings)
    {
        var text = TranscriptExporter.PlainText(transcript);
        var endpoint = settings.NotesEndpoint;
        // An empty transcript or an endpoint with a problem gives null without contacting the
        // model.
        if (text.Length == 0 || endpoint.Problem != null) return null;
        var client = new CloudClient(endpoint, CredentialStore.Token(endpoint),
            TimeSpan.FromSeconds(75));

        // A local model gets a shortened transcript; a cloud endpoint is the person's deliberate choice and is not
        // cut down.
        var vocabulary = settings.Vocabulary;
        // A model kept on this machine gets at most 8000 characters of transcript. An endpoint
        // that sends data elsewhere gets all of it.
        var characters = endpoint.SendsDataOffMachine ? null : (int?)MeetingTitleRules.LocalLimit;
        var prompt = MeetingTitleRules.Instructions(language, vocabulary) + "\n\n"
                   + MeetingTitleRules.Material(transcript.Summary, text, language, characters);
        // Bounded to a minute.
        var suggested = MeetingTitleRules.Clean(await Deadline.WithTimeout(
            60, "Meeting title", t => client.CompleteAsync(prompt, t)));
        // Matched against the vocabulary, so the name keeps its spelling.
        var name = suggested is { } found ? vocabulary.Apply(found) : null;
        // A null name keeps the current title, and only the log says so.
        Log.File(name == null
            ? "meeting title: no usable answer, keeping \"" + transcript.Title + "\""
            : "meeting title: \"" + name + "\"");
        return name;
    }

    private async Task<string?> SummariseAsync(MeetingTranscript transcript, TranscriptionLanguage reported)
    {
        // The language the meeting was held in, judged from what it sounded like, falling back to the reported
        // language.
        var language = SpokenLanguage.OfMeeting(transcript, reported, _settings.Language);
        var body = TranscriptExporter.PlainText(transcript);
        // Without any text there is nothing to summarise. No error is noted, because the
        // transcript itself explains it.
        if (body.Length == 0) return null;

        // Without a usable endpoint there are no notes; the transcript still stands, since it was saved before any
        // of this ran.
        if (_settings.NotesEndpoint.Problem is { })
        {
            SummaryError = "Notes are written by a language model. Choose one under Settings › Models › Text to get them. "
                         + "The complete transcript has been saved.";
            return null;
        }

        // There are at most two tries. The worst case is two 120-second writes with a minute
        // between them.
        const int attempts = 2;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            var began = DateTimeOffset.Now;
            try
            {
                var summary = await MeetingNotesWriter.WriteAsync(body, language, transcript.StartedAt, _settings, 120);
                Log.File($"meeting summary: written in {(int)(DateTimeOffset.Now - began).TotalSeconds} s, {summary.Length} characters");
                return summary;
            }
            catch (Exception e)
            {
                Log.File($"meeting summary: failed after {(int)(DateTimeOffset.Now - began).TotalSeconds} s "
                         + $"(attempt {attempt}, {body.Length} characters): {e.Message}");

                // Only a failure worth retrying is tried again, after a minute.
                if (attempt == attempts || !Parallelism.IsWorthRetrying(e))
                {
                    Note(e.Message + " The complete transcript has been saved.");
                    return null;
                }
                await Task.Delay(TimeSpan.FromMinutes(1));
            }
        }
        return null;
    }

    /// <summary>Writes the notes again from a transcript as it stands, for one whose notes failed or are simply wrong.</summary>
    public async Task<StoredTranscript?> RewriteNotesAsync(StoredTranscript stored)
    {
        if (_settings.SummaryBackend != SummaryBackend.Endpoint) return null;

        PendingSummaryId = stored.Id;
        // The shared error is cleared only when it belongs to the transcript being rewritten.
        if (LastTranscript?.Id == stored.Id) SummaryError = null;
        TranscriptsChanged?.Invoke();
        try
        {
            var transcript = stored.Transcript.Clone();
            var summary = await SummariseAsync(transcript, _settings.Language);
            // A failed summary keeps the existing notes, since transcript.Summary is left as it
            // was.
            if (summary != null) transcript.Summary = summary;

            // Only somebody still using a recording's own string as its title gets a better one here; one they
            // wrote themselves, or one already given, is not replaced by this.
            if (MeetingTitleRules.IsAutomatic(transcript.Title)
                && MeetingTitleRules.ShouldName(Words(transcript), transcript.Duration)
                && await NameAsync(transcript, _settings.Language) is { } named)
                transcript.Title = named;

            return new TranscriptStore().ApplyGenerated(transcript, stored);
        }
        finally
        {
            // This is cleared even if something throws, so the editor does not show notes being
            // written forever.
            PendingSummaryId = null;
            TranscriptsChanged?.Invoke();
        }
    }

    private async Task ProcessRecordingAsync(string? remotePath, string localPath, double remoteOffset, double localOffset)
    {
        State = new MeetingState.Processing("Reading saved audio…");
        float[] remoteAudio, localAudio;
        try
        {
            (remoteAudio, localAudio) = await Task.Run(() =>
            {
                // A missing file reads as empty audio, so a meeting with only one track still goes
                // on.
                var remote = remotePath is { } tap && File.Exists(tap) ? WavFile.ReadAll(tap) : Array.Empty<float>();
                var localRaw = localPath is { } m && File.Exists(m) ? WavFile.ReadAll(m) : Array.Empty<float>();
                // Echo is taken out only when both tracks have audio. If cancelling gives nothing,
                // the raw microphone is used.
                var local = remote.Length != 0 && localRaw.Length != 0
                    ? EchoCanceller.Cancel(localRaw, remote)?.Item1 ?? localRaw
                    : localRaw;
                return (remote, local);
            });
        }
        catch (Exception e)
        {
            State = new MeetingState.Error("The recording was saved but could not be read back: " + e.Message);
            return;
        }

        // Only when both tracks are empty is there nothing to transcribe.
        if (remoteAudio.Length == 0 && localAudio.Length == 0)
        {
            State = new MeetingState.Error("The recording contains no audio.");
            return;
        }

        // The tracks are 16 kHz, and each starts at its own offset, so the meeting lasts until the
        // later one ends. For example, 320000 samples at offset 1.5 give 21.5 s.
        var duration = Math.Max(remoteAudio.Length / MicRecorder.SampleRate + remoteOffset, localAudio.Length / MicRecorder.SampleRate + localOffset);
        State = new MeetingState.Processing("Transcribing " + Format.Duration(duration) + "…");

        try
        {
            var transcript = await BuildTranscriptAsync(remoteAudio, localAudio, remoteOffset, localOffset, duration);
            LastTranscript = transcript;
            var path = TranscriptExporter.Write(transcript, Paths.Transcripts);
            State = new MeetingState.Finished(path);
            TranscriptsChanged?.Invoke();
        }
        catch (Exception e)
        {
            State = new MeetingState.Error(e.Message);
        }
    }

    // ---------------------------------------------------------------------
    // Transcript construction
    // ---------------------------------------------------------------------

    private async Task<MeetingTranscript> BuildTranscriptAsync(
        float[] remoteAudio, float[] localAudio, double remoteOffset, double localOffset, double duration)
    {
        // Loaded for this meeting only and disposed when it is done.
        var modelPath = _settings.ModelPath(_settings.EffectiveMeetingModelFile);
        // The engine is disposed when this method returns, including when it throws.
        using var whisper = new WhisperEngine(modelPath);
        await Task.Run(whisper.Load);

        // An empty user name gives no prompt.
        var guidance = _settings.LocalUserName.Length == 0 ? null : "Meeting participant: " + _settings.LocalUserName + ".";

        State = new MeetingState.Processing("Transcribing remote audio…");
        var remote = await whisper.TranscribeAsync(remoteAudio, AudioTrack.SystemAudio, remoteOffset, guidance, _settings.Language);

        State = new MeetingState.Processing("Transcribing your microphone…");
        var local = await whisper.TranscribeAsync(localAudio, AudioTrack.Microphone, localOffset, guidance, _settings.Language);

        // Whisper invents speech from silence. Such segments are taken out before anyone can be identified, each
        // track against its own audio.
        var remoteSegments = EmptyDictation.SpeechOnly(remote.Segments, remoteAudio, remoteOffset, MicRecorder.SampleRate);
        var localSegments = EmptyDictation.SpeechOnly(local.Segments, localAudio, localOffset, MicRecorder.SampleRate);
        // The remote track's language is preferred unless nothing was kept from it. The setting is
        // the last resort.
        var language = TranscriptionLanguages.FromDetected(remoteSegments.Count == 0 ? local.Language : remote.Language) ?? _settings.Language;
        if (remoteSegments.Count == 0 && localSegments.Count == 0)
        {
            // The levels say whether anything was captured at all.
            var (peak, average) = EmptyDictation.Levels(localAudio.Length == 0 ? remoteAudio : localAudio);
            throw new PolishException(
                $"No speech was found in this recording. The audio was captured (peak {peak:0.0000}, "
                + $"average {average:0.0000}) but nothing in it was loud enough to transcribe. The recording is kept in Recordings.");
        }

        State = new MeetingState.Processing("Matching speakers…");

        // Microphone segments spoken as dictation are not part of the meeting.
        var timeline = _microphoneTimeline;
        // Segment times are on the meeting clock, but the timeline counts from the start of the
        // microphone file. For example, 12.3 s with an offset of 0.3 s is 12000 ms.
        int MicMs(double s) => (int)((s - localOffset) * 1000);
        // Without a timeline, nothing is treated as dictation and every microphone segment is
        // kept.
        var ownVoice = localSegments.Where(s => !(timeline?.IsDictation(MicMs(s.Start), MicMs(s.End)) ?? false)).ToList();
        // With no timeline, as after a crash, every stretch is treated as possibly echoed.
        bool MayEcho(double start, double end) => timeline?.MayEcho(MicMs(start), MicMs(end)) ?? true;
        var candidates = remoteSegments.Concat(ownVoice);
        var kept = new CrossTalkFilter().Filter(candidates.ToList(), MayEcho);

        State = new MeetingState.Processing("Separating speakers…");
        var separatedTrack = MeetingModes.DiarizedTrack(Mode);
        // The audio, offset and segments chosen here must all come from the same track, or the
        // labels fall at the wrong times.
        var separatedAudio = separatedTrack == AudioTrack.SystemAudio ? remoteAudio : localAudio;
        // The track and its offset name the same file, so they cannot be set independently.
        double separatedOffset = separatedTrack == AudioTrack.SystemAudio ? remoteOffset : localOffset;
        var toSeparate = kept.Where(s => s.Track == separatedTrack).ToList();
        // The speaker model is fetched if it is missing. A failed download is ignored, and
        // clustering goes on with whatever embedder Shared provides.
        if (!SpeechModelFiles.SpeakerEmbedding.IsDownloaded)
            try { await SpeechModelFiles.SpeakerEmbedding.DownloadAsync(); NeuralSpeakerEmbedder.Reload(); } catch (Exception) { }

        var clustering = new SpeakerClustering { LabelPrefix = TranscriptLabels.SpeakerPrefix(language) };
        var labels = await Task.Run(() => clustering.Label(
            toSeparate.Select(s => (s.Start, s.End)).ToList(), separatedAudio, NeuralSpeakerEmbedder.Shared(), MicRecorder.SampleRate, separatedOffset));
        // Labels come back in the same order as toSeparate, so they are paired by position. The
        // start and end times must not repeat within the track, or ToDictionary throws.
        var bySegment = toSeparate.Zip(labels).ToDictionary(p => Key(p.First.Start, p.First.End), p => p.Second);
        SpeakerCount = labels.Distinct().Count();

        var segments = kept.OrderBy(s => s.Start).Select(s =>
        {
            // In modes where the microphone is the local user, microphone segments skip
            // diarization and carry the user's name.
            if (s.Track == AudioTrack.Microphone && MeetingModes.MicrophoneIsLocalUser(Mode))
                return new AttributedSegment(s.Start, s.End, s.Text, _settings.LocalUserName, AttributionSource.LocalMicrophone);
            // A segment that was not separated, because it was on the other track, finds no label
            // and is given the generic remote one.
            var speaker = bySegment.GetValueOrDefault(Key(s.Start, s.End));
            return new AttributedSegment(s.Start, s.End, s.Text,
                speaker ?? TranscriptLabels.RemoteLabel(language),
                speaker == null
                    ? (MeetingModes.MicrophoneIsLocalUser(Mode) ? AttributionSource.SoleRemoteParticipant : AttributionSource.Unknown)
                    : AttributionSource.VoiceSeparation);
        }).ToList();

        var transcript = new MeetingTranscript
        {
            Id = Path.GetFileName(_recordingDirectory!),
            Title = _meetingTitle,
            StartedAt = _startedAt,
            Duration = duration,
            Participants = (MeetingModes.MicrophoneIsLocalUser(Mode) ? [_settings.LocalUserName] : new List<string>())
                .Concat(labels.Distinct().OrderBy(l => l)).ToList(),
            Segments = segments,
            App = _meetingApp
        };
        LastTranscript = transcript;

        var path = TranscriptExporter.Write(transcript, Paths.Transcripts);
        var saved = StoredTranscript.Snapshot(transcript, path);
        // As on the live path, naming starts once the transcript is written and runs alongside the
        // notes.
        var suggestion = SuggestTitleNow(transcript, language);
        TranscriptsChanged?.Invoke();

        // As on the live path, notes are written on top of the saved transcript.
        if (_settings.SummaryBackend == SummaryBackend.Endpoint)
        {
            PendingSummaryId = transcript.Id;
            try { transcript = await WriteNotesAsync(transcript, language,
                      MeetingProgress.Finishing(true), suggestion); }
            finally { PendingSummaryId = null; Progress = null; }
        }
        var written = new TranscriptStore().ApplyGenerated(transcript, saved);
        SettleTitleSuggestion(written);
        ObsidianAfterMeeting(written);
        return written.Transcript;
    }

    /// <summary>
    /// Times are formatted the same way on both sides of the lookup, so an exact double match finds
    /// its label.
    /// </summary>
    private static string Key(double start, double end) => $"{start}-{end}";

    public void ScanForInterruptedMeetings()
    {
        // A track that is missing on disk gives a null duration rather than an error.
        Interrupted = MeetingRecovery.Scan(Paths.Recordings,
            path => File.Exists(path) ? WavFile.DurationSeconds(path) : null);
        if (Interrupted.Count > 0) Log.File($"found {Interrupted.Count} interrupted meeting(s)");
        Raise(nameof(Interrupted));
    }

    public async Task FinishAsync(MeetingRecovery.Interrupted meeting)
    {
        // The recovered meeting reuses the shared session fields, so it cannot run alongside a
        // recording.
        if (IsBusy) return;
        State = new MeetingState.Processing("Finishing the interrupted meeting…");
        // There is no timeline after a crash. FinishLiveSessionAsync reads Microphone from the
        // session instead.
        _microphoneTimeline = null;
        ISegmentTranscriber? speech = null;
        try
        {
            speech = await MeetingSpeechAsync();
            // These fields are set before finishing, because FinishLiveSessionAsync names and
            // files the transcript from them.
            _meetingTitle = Title = meeting.Title;
            _startedAt = meeting.StartedAt;
            _recordingDirectory = meeting.Directory;
            Mode = meeting.Mode;
            var live = new LiveMeetingSession(
                meeting.Directory, Path.GetFileName(meeting.Directory),
                meeting.Title, meeting.StartedAt, _settings.LocalUserName, speech, _settings.Language,
                LiveTextModel(), meeting.Mode, null, null, null, _settings.Vocabulary);
            _session = live;
            // Only the audio known to be on disk, meeting.AvailableMs, is resumed.
            await Task.Run(() => live.ResumeAfterCrashAsync(meeting.AvailableMs));
            if (!await FinishLiveSessionAsync())
                State = new MeetingState.Error("The interrupted meeting had no transcribable audio.");
            // The meeting leaves the list once its finish returns, even if that finish ended in an
            // error state. It stays listed only when an exception is thrown.
            Interrupted.RemoveAll(i => i.Id == meeting.Id);
            Raise(nameof(Interrupted));
        }
        catch (Exception e)
        {
            // FinishLiveSessionAsync disposes a session it was given, so only what never reached it is disposed here.
            if (_session is { } failed) failed.Dispose();
            else (speech as IDisposable)?.Dispose();
            _session = null;
            State = new MeetingState.Error(e.Message);
        }
    }

    public void Discard(MeetingRecovery.Interrupted meeting)
    {
        // Only the entry in the list is removed. Nothing on disk is touched here.
        Interrupted.RemoveAll(i => i.Id == meeting.Id);
        Raise(nameof(Interrupted));
    }

    private int _liveRefreshQueued;
    private void ScheduleRefreshLive()
    {
        // One refresh is queued at most. Turns, partials, speakers and state all arrive at once during a busy stretch,
        // and the UI only needs the latest of them.
        if (Interlocked.Exchange(ref _liveRefreshQueued, 1) == 1) return;
        // The flag is cleared before refreshing rather than after, so a change arriving during
        // RefreshLive queues another refresh instead of being lost.
        Observable.OnUi(() => { Interlocked.Exchange(ref _liveRefreshQueued, 0); RefreshLive(); });
    }

    private void RefreshLive()
    {
        if (_session is not { } live) return;
        var previews = live.PreviewSnapshot();
        // _lastTurnAt moves only when turns or previews actually changed. StopWhenNobodyIsLeft
        // counts that as someone still talking.
        if (!live.Turns.SequenceEqual(LiveTurns) || !previews.SequenceEqual(LivePreviews))
            _lastTurnAt = DateTimeOffset.Now;
        LivePreviews = previews;
        PolishesLive = live.Polishes;
        LiveTurns = live.Turns;
        LiveSpeakers = live.Speakers;
        LiveState = live.State;
        TranscriptLagSeconds = live.SecondsBehind;
        // A failure to read the labels keeps the previous names rather than breaking the refresh.
        try { SpeakerNames = live.Database.Labels(); } catch (Exception) { }
        LiveChanged?.Invoke();
    }

    /// <summary>Gives a voice a name while the person is still there, rather than waiting for the transcript to be written.</summary>
    public void Rename(string speakerId, string name)
    {
        _session?.Rename(speakerId, name);
        RefreshLive();
    }

    /// <summary>How a voice is named while recording, before there is a transcript to turn into one.</summary>
    public string DisplayName(string speakerId) => MeetingTimelineReader.DisplayName(speakerId, SpeakerNames, _settings.LocalUserName, _settings.Language, Mode);

    /// <summary>Turns with another voice inside them. Marked rather than hidden, or a meeting that is going well
    /// would look unexplainably empty.</summary>
    public HashSet<string> OverlappingTurns => MeetingInsight.Overlapping(LiveTurns);

    /// <summary>Separation has settled on one voice for too long a recording, which is what a diarizer that has not
    /// worked looks like.</summary>
    public bool SeparationLooksStuck => MeetingInsight.SeparationLooksStuck(LiveTurns, Mode, Elapsed);

    // ---------------------------------------------------------------------
    // Ticking: levels, elapsed time, and the silence-stopping rules
    // ---------------------------------------------------------------------

    private void Tick()
    {
        // Both are on MicRecorder's clock, so Elapsed starts at zero when capture begins.
        Elapsed = MicRecorder.Clock - _sessionClock;
        InputLevel = _mic.CurrentLevel;
        RemoteLevel = MeetingModes.CapturesSystemAudio(Mode) ? _tap.CurrentLevel : 0;

        var now = DateTimeOffset.Now;
        // A level of 0.3 or more on either side counts as a voice for the silence stop.
        if ((InputLevel >= VoiceLevel || RemoteLevel >= VoiceLevel)) _lastVoiceAt = now;
        var activity = LiveActivity.Resolve(now, _lastVoiceAt, _lastTurnAt, TranscriptLagSeconds);
        if (activity != Activity) Activity = activity;
        CheckCaptureIsBeingHeard();
        FollowOutputRoute();
        // This is not awaited. The _checkingCall flag, set inside before its first await, keeps
        // checks from overlapping.
        StopWhenCallIsOverAsync();

        StopWhenNobodyIsLeft();
    }

    /// <summary>Stops once the call ends, however it ends. The process finding and the audio session listing behind
    /// each signal are synchronous and measurably expensive, so they run off the dispatcher and only one check is
    /// ever in flight — a dialog keeps the timer ticking and would otherwise stack several.</summary>
    private bool _checkingCall;
    private async Task StopWhenCallIsOverAsync()
    {
        if (!IsRecording || !MeetingModes.CapturesSystemAudio(Mode) || _tappedPid is not { } pid || _tapped is not { } tapped)
            return;
        // This flag is only read and written on the dispatcher, so a plain bool is enough.
        if (_checkingCall) return;

        var now = DateTimeOffset.Now;
        // Anything above 0.02 on the call track counts as the call being heard. It stays "audible"
        // for 3 seconds after that.
        if (RemoteLevel > 0.02) _lastCallAudioAt = now;
        // The expensive process checks run at most every 2 seconds, although Tick runs every 100
        // ms.
        if ((now - _lastCallCheckAt).TotalSeconds < 2) return;
        _lastCallCheckAt = now;

        _checkingCall = true;
        try
        {
            var audible = _lastCallAudioAt is { } at && (now - at).TotalSeconds < 3;
            var (closed, exited, usingMic, playing) = await Task.Run(() =>
                (MeetingAppFinder.WindowClosed(_tappedTitle, pid),
                 MeetingAppFinder.HasQuit(pid),
                 MeetingAppFinder.IsUsingMicrophone(tapped),
                 MeetingAppFinder.IsPlayingAudio(pid)));

            var browser = MeetingAppRanker.IsBrowser(_tappedExe);
            // A browser staying open is a tabbed interface, not the call: the tab can close and the browser run on untouched.
            var signals = $"microphone {(usingMic ? "held" : "free")}, output {(playing ? "running" : "stopped")}, {(audible ? "audible" : "silent")}{(closed ? ", window gone" : "")}{(exited ? ", quit" : "")}";
            // The state is logged only when it changes, not every 2 seconds.
            if (signals != _lastCallSignals) { _lastCallSignals = signals; Log.File("meeting: call " + signals); }
            // A browser that quits still counts as the window going away, but not as the
            // application exiting. Its window closing is the stronger signal.
            if (!_callEnd.Observe(usingMic, audible, now, closed || exited, exited && !browser, playing)) return;

            Log.File("meeting: the call is over; stopping the recording");
            await StopAsync();
        }
        catch (Exception e)
        {
            Log.File("call check failed: " + e.Message);
        }
        finally { _checkingCall = false; }
    }

    private void StopWhenNobodyIsLeft()
    {
        if (!IsRecording) return;
        var now = DateTimeOffset.Now;
        // _startedAt is never null, so Max always has a value. The silence is measured from
        // whichever came last: a loud level, a changed turn or preview, or the start.
        var last = new[] { _lastVoiceAt, _lastTurnAt, _startedAt }.Where(d => d != null).Max()!.Value;
        var silenceSeconds = (now - last).TotalSeconds;

        // A setting of zero or less turns the silence stop off. For example, 15 minutes gives a
        // limit of 900 seconds.
        var limit = _settings.MeetingSilenceStopMinutes <= 0 ? (double?)null
            : _settings.MeetingSilenceStopMinutes * 60;
        // MaximumLength is a four-hour ceiling on Elapsed, applied whether or not the silence
        // limit is set.
        var reason = MeetingAutoStop.ReasonFor(Elapsed, silenceSeconds, limit, MeetingAutoStop.MaximumLength);
        if (reason != null)
        {
            Log.File(reason is MeetingAutoStop.Reason.Silence silence
                ? $"meeting: nobody heard for {(int)(silence.Seconds / 60)} minutes; stopping"
                : "meeting: the recording reached its longest length; stopping");
            ClearAutoStopWarning();
            _ = StopAsync();
            return;
        }

        var warning = MeetingAutoStop.Warning(Elapsed, silenceSeconds, limit, MeetingAutoStop.MaximumLength);
        // The warning takes CaptureWarning only when that is empty or still holds the previous
        // auto-stop warning, so a capture problem is never overwritten by a countdown.
        if (warning != null && (CaptureWarning == null || CaptureWarning == _autoStopWarning))
        {
            CaptureWarning = warning;
            _autoStopWarning = warning;
        }
        else if (warning == null) ClearAutoStopWarning();
    }

    private void ClearAutoStopWarning()
    {
        // It is cleared only if what is shown is still this warning. Another message put there
        // since is left alone.
        if (_autoStopWarning != null && CaptureWarning == _autoStopWarning) CaptureWarning = null;
        _autoStopWarning = null;
    }

    /// <summary>Milliseconds of microphone audio recorded so far, for the timeline.</summary>
    private int MicrophoneMs => (int)((MicRecorder.Clock - _sessionClock - _mic.StartOffset) * 1000);

    private OutputRoute? _outputRoute;
    private bool _echoMarked;
    private const double EchoEvidenceDb = 6;

    /// <summary>Notices which output the call came out of while it is recording. Moving a call to other headphones
    /// changes the delay between the two streams, and an echo canceller that measured it once never removes it again.</summary>
    private void FollowOutputRoute()
    {
        if (!IsRecording || !MeetingModes.CapturesSystemAudio(Mode) || _microphoneTimeline is not { } timeline) return;

        // MeasuredDelaySamples only becomes something after the echo canceller first finds the stretch in the
        // microphone that the speakers reach.
        if (_liveEcho is { } echo && echo.MeasuredDelaySamples is not null)
        {
            // This is marked once per output route. When the canceller removes at least 6 dB on
            // headphones, the microphone does hear the call.
            if (echo.ErleDb >= EchoEvidenceDb && timeline.Current == MicrophoneTimeline.Route.Headphones && !_echoMarked)
            {
                _echoMarked = true;
                timeline.MarkEchoHeard();
                Log.File($"meeting: the microphone hears the call ({echo.ErleDb:0.0} dB removed) although it plays on {_outputRoute?.Name ?? "headphones"}; echo filters stay on");
            }
        }

        var now = DateTimeOffset.Now;
        // The device query runs at most every 2 seconds.
        if ((now - _lastRouteCheckAt).TotalSeconds < 2) return;
        _lastRouteCheckAt = now;
        var route = AudioDevices.DefaultOutputRoute();
        // No route, or the same device, means nothing changed and the canceller keeps its
        // measurement.
        if (route == null || route.Id == _outputRoute?.Id) return;

        Log.File($"meeting: the call moved from {_outputRoute?.Name ?? "an unknown output"} to {route.Name} ({route.Route}); the echo canceller starts over");
        _outputRoute = route;
        _echoMarked = false;
        // The route change is stamped at the microphone's current position, so later segments are
        // judged by the new route.
        timeline.SetRoute(route.Route, MicrophoneMs);
        _liveEcho?.Restart();
    }

    /// <summary>Called when dictation capture has begun during a recording.</summary>
    public void DictationBegan()
    {
        // Outside a recording there is no timeline to mark, so dictation at other times is
        // ignored.
        if (IsRecording) _microphoneTimeline?.BeginDictation(MicrophoneMs);
    }

    public void DictationEnded()
    {
        if (IsRecording) _microphoneTimeline?.EndDictation(MicrophoneMs);
    }

    private void CheckCaptureIsBeingHeard()
    {
        if (!IsRecording) return;
        const double SilenceSeconds = 8;
        // A digitally silent microphone means every sample in 8 seconds is zero, not merely a
        // quiet room.
        if (_mic.IsDigitallySilent(SilenceSeconds))
        {
            if (CaptureWarning == null)
                CaptureWarning = "The microphone is not being heard — every sample is silent. Check "
                    + "Settings › Privacy & security › Microphone, and that the microphone is not muted.";
            return;
        }
        // Only the microphone's own warning is cleared here. Other warnings stay until their own
        // condition clears.
        if (CaptureWarning == MicSilentWarning) CaptureWarning = null;
        if (!MeetingModes.CapturesSystemAudio(Mode)) return;
        const double SystemSilenceSeconds = 45;   // calls can be genuinely quiet
        // Nothing from the call at all, quiet or silent — the microphone alone is still a meeting.
        if (_tap.IsSilent(SystemSilenceSeconds))
        {
            if (CaptureWarning == null)
                CaptureWarning = "Nothing is being heard from the call itself — only your microphone is being recorded.";
        }
        else if (_tap.FrameCount > 0 && CaptureWarning != null && CaptureWarning != _autoStopWarning
                 && CaptureWarning.StartsWith("Nothing is being heard"))
            CaptureWarning = null;
    }

    public float HeardLevel => Math.Max(InputLevel, RemoteLevel);

    // ---------------------------------------------------------------------
    // Obsidian
    // ---------------------------------------------------------------------

    private void ObsidianAfterMeeting(StoredTranscript saved)
    {
        // Filing is skipped when no folder is set or the folder has gone.
        if (_settings.ObsidianFolder.Length == 0 || !Directory.Exists(_settings.ObsidianFolder)) return;
        // One filing per transcript, kept in the settings.
        var filings = _settings.ObsidianFilings;
        var filing = filings.GetValueOrDefault(saved.Id) ?? new ObsidianFiling();
        var outcome = ObsidianExport.Sync(saved.Transcript, filing, _settings.ObsidianFolder, _settings.ObsidianIncludesTranscript);
        filings[saved.Id] = filing;
        // The dictionary is assigned back through the setter, so the settings register the change
        // and save it.
        _settings.ObsidianFilings = filings;
        Log.File($"obsidian: {outcome}");
    }
}
