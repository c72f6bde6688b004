namespace Ixletec.App;

using Ixletec.Core;
using Ixletec.Speech;
using Ixletec.Windows;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

/// <summary>
/// Push-to-talk dictation: hold the hotkey, speak, release, and the polished
/// text is pasted where the cursor was. A double tap switches to hands-free
/// mode, which stops after a stretch of silence or after ten minutes.
///
/// The overlay pill, the menu icon and the main window all observe the same
/// properties, so the three can never disagree about what is happening.
/// </summary>
public sealed class DictationController : Observable
{
    readonly AppSettings _settings;
    readonly MicRecorder _recorder = new() { KeepWarm = true };
    readonly HotkeyMonitor _hotkey;
    readonly TextInjector _injector = new();
    readonly PushToTalkGesture _gesture = new();
    readonly DispatcherTimer _meter;

    /// <summary>
    /// Fires when the gesture needs another look - a pending tap that
    /// turned out to be nothing, or a double tap that never came.
    /// </summary>
    DispatcherTimer? _gestureExpiry;
    DispatcherTimer? _noticeDismissal;

    WhisperEngine? _engine;
    ParakeetTranscriber? _parakeet;
    TextInjector.Target? _pendingTarget;
    Stopwatch2? _watch;
    HandsFreeSilence? _handsFreeSilence;

    /// <summary>When the current state was entered (UTC), to age out a stuck state.</summary>
    DateTime? _stateEnteredAt;

    /// <summary>True while <see cref="WarmUpAsync"/> is downloading rather than starting up.</summary>
    bool _fetchingModel;

    /// <summary>Cancels the in-flight transcription + polish when the user cancels.</summary>
    CancellationTokenSource? _processing;

    const double MinimumUtterance = 0.35;          // below this is a stray click, not speech
    const double PolishTimeout = 20;               // cleanup must never leave the user waiting
    const double HandsFreeLimit = 600;			   // a runaway hands-free session recorded for hours will end itself.

    static double Now => MicRecorder.Clock;

    public static DictationController Shared { get; } = new(AppSettings.Shared);

    public DictationStore Store { get; }

    // ── Observable state ──────────────────────────────────────────────

    public DictationState State
    {
        get => _state;
        private set
        {
            // Every non-Idle state restarts its age on each assignment, including a Notice
            // replaced by another Notice; RecoverIfStuck measures from here.
            _stateEnteredAt = value is DictationState.Idle ? null : DateTime.UtcNow;
            Set(ref _state, value);
            StateChanged?.Invoke(value);
        }
    }

    /// <summary>Raised whenever <see cref="State"/> changes. Drives the overlay.</summary>
    public event Action<DictationState>? StateChanged;

    public float Level { get => _level; private set => Set(ref _level, value); }
    public double Elapsed { get => _elapsed; private set => Set(ref _elapsed, value); }
    public bool ModelReady { get => _modelReady; private set => Set(ref _modelReady, value); }
    public bool ModelLoading { get => _modelLoading; private set => Set(ref _modelLoading, value); }
    public bool MicLive { get => _micLive; private set => Set(ref _micLive, value); }
    public bool HandsFree { get => _handsFree; private set => Set(ref _handsFree, value); }
    public bool HotkeyActive { get => _hotkeyActive; private set => Set(ref _hotkeyActive, value); }
    public string? LastError { get => _lastError; set => Set(ref _lastError, value); }
    public string? DownloadText { get => _downloadText; private set => Set(ref _downloadText, value); }
    public string? ActiveMicrophone { get => _activeMicrophone; private set => Set(ref _activeMicrophone, value); }

    /// <summary>
    /// The language the last utterance was actually spoken in.
    ///
    /// Whisper reveals this when the user's transcription language is Automatic:
    /// a one-word reply, which it transcribes in the wrong language on its own,
    /// is then cleaned up in the language the app has just heard. Null until
    /// something has been dictated.
    /// </summary>
    public TranscriptionLanguage? LastDetectedLanguage { get; private set; }

    /// <summary>
    /// Whether the first-run setup window is open. The hotkey must work while
    /// the window is closed: people read the text, close it, and dictate.
    /// </summary>
    public Func<bool> SetupIsOpen { get; set; } = () => false;

    /// <summary>Called when the hotkey is pressed while setup has not been finished.</summary>
    public Action? ShowSetup { get; set; }

    DictationState _state = new DictationState.Idle();
    float _level;
    double _elapsed;
    bool _modelReady;
    bool _modelLoading;
    bool _micLive;
    bool _handsFree;
    bool _hotkeyActive;
    string? _lastError;
    string _downloadText = "";
    string? _activeMicrophone;
    Task? _micOpening;

    Guid _requestId = Guid.NewGuid();

    DictationController(AppSettings settings)
    {
        _settings = settings;
        Store = new DictationStore(retentionHours: settings.DictationRetentionHours);

        _hotkey = new HotkeyMonitor(settings.Hotkey, a => Observable.OnUi(a));
        _hotkey.Pressed  += () =>
        {
            Log.File("push-to-talk pressed");
            Apply(_gesture.Press(Now));
        };
        _hotkey.Released += () => Apply(_gesture.Release(Now));
        _hotkey.Escape   += () =>
        {
            if (State is DictationState.Recording) Apply(_gesture.Escape(), escaped: true);
        };

        // A keyboard shortcut pressed while the dictation key is held means the
        // key was only being used as a modifier. Throw the recording away: no
        // meter, no click, no transcription.
        //
        // The drop window is long enough for a two-step chord to finish. The
        // user has to reach the second key, so it takes noticeably longer than
        // one key already held down; 350 ms mistook slow second keys for
        // dictation.
        _hotkey.Chord += () =>
        {
            // Hands-free recordings and any recording past 1.5 s are kept: by then the key was
            // held to speak, not as a modifier.
            if (State is DictationState.Recording && !HandsFree && Elapsed < 1.5)
            {
                Log.File("push-to-talk was a shortcut; cancelled");
                CancelRecording(audible: false);
            }
        };

        _meter = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _meter.Tick += (_, _) => Meter();
    }

    /// <summary>The key that triggers dictation. Read by the overlay to say which key to hold.</summary>
    public HotkeyTrigger CurrentTrigger => _hotkey.Trigger;

    // ── The gesture ───────────────────────────────────────────────────

    void Apply(PushToTalkGesture.Action action, bool escaped = false)
    {
        switch (action)
        {
            case PushToTalkGesture.Action.Start:
                BeginRecording();
                // Nothing happened: the Ready state guard discarded it.
                if (State is not DictationState.Recording) _gesture.Reset();
                break;

            case PushToTalkGesture.Action.Finish:
                EndRecording();
                break;

            case PushToTalkGesture.Action.Lock:
                // A double tap that arrives after the first recording failed or ended has nothing
                // to switch to hands-free, so it only clears the gesture.
                if (State is not DictationState.Recording) { _gesture.Reset(); break; }
                HandsFree = true;
                {
                    var seconds = _settings.HandsFreeSilenceStopSeconds;
                    // A silence setting of zero or less turns off the quiet-stop entirely; only
                    // the HandsFreeLimit of 600 s then ends the session.
                    _handsFreeSilence = seconds <= 0
                        ? null
                        : new HandsFreeSilence(seconds, Now);
                }
                Log.File("hands-free dictation");

                // No sounds, no notification: the pill changes to show it is
                // still listening, and that is the whole signal.
                break;

            case PushToTalkGesture.Action.Cancel:
                CancelRecording(escaped);
                break;
        }

        // Runs after every action, including Cancel, so the expiry timer always matches whether
        // the gesture is still waiting for a second tap.
        ScheduleGestureExpiry();
    }

    void ScheduleGestureExpiry()
    {
        _gestureExpiry?.Stop();
        if (!_gesture.IsAwaitingSecondTap) return;

        _gestureExpiry = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(_gesture.DoubleTapWindow + 0.01),
        };
        _gestureExpiry.Tick += (_, _) =>
        {
            // Each tick stops its own timer: the expiry is one-shot, and Apply may schedule a
            // fresh one.
            _gestureExpiry?.Stop();
            Apply(_gesture.Expire(Now));
        };
        _gestureExpiry.Start();
    }

    /// <summary>
    /// Decode a near-silent clip once so the first real dictation is fast. Idempotent.
    /// </summary>
    public async Task WarmUpAsync()
    {
        ModelLoading = true;

        try
        {
            if (_settings.DictationModelRaw == "parakeet-ultra")
            {
                try
                {
                    var parakeet = new ParakeetTranscriber();

                    await parakeet.LoadAsync(
                        ParakeetTranscriber.IsDownloaded
                            ? null
                            : new Progress<double>(f =>
                                {
                                    DownloadText =
                                        $"Downloading the speech model… {(int)(f * 100)}%";
                                    // Progress only switches the overlay to the download notice
                                    // when the user asked for the download; a background warm-up
                                    // updates DownloadText silently.
                                    if (_fetchingModel) ShowDownload();
                                }));

                    _parakeet = parakeet;
                    ModelReady = true;
                    // Whisper is skipped once Parakeet is loaded; on a failed Parakeet load the
                    // catch falls through to loading Whisper.
                    return;
                }
                catch (Exception ex)
                {
                    Log.File("Parakeet unavailable for dictation, using Whisper: " + ex.Message);
                    LastError = "Parakeet v3 could not be loaded. Dictating with Whisper instead.";
                }
            }

            var file = _settings.EffectiveDictationModelFile;
            var path = _settings.ModelPath(file);
            var engine = new WhisperEngine(path);

            try
            {
                await Task.Run(engine.Load);
                _engine = engine;
                ModelReady = true;
                Log.File("model ready: " + file);

                // The check runs only after a successful load; the model stays ready and only a
                // warning is left for the user.
                if (TranscriptionLanguages.RequiresMultilingualModel(_settings.Language)
                    && engine.IsMultilingual == false)
                {
                    LastError = $"{file} cannot transcribe German. "
                              + "Pick a multilingual model under Models.";
                }
            }
            catch (Exception ex)
            {
                ModelReady = false;
                LastError = ex.Message;
                Log.File("model warm-up FAILED: " + ex.Message);
            }
        }
        finally
        {
            ModelLoading = false;
            DownloadText = "";
        }
    }

    /// <summary>Reload the model after the user has finished a download.</summary>
    public async Task ReloadModelAsync()
    {
        ModelReady = false;
        // Both engines are dropped before warming up so TranscribeHereAsync cannot pick a stale
        // Parakeet over the newly chosen model.
        _engine?.Dispose();
        _engine = null;
        _parakeet = null;
        await WarmUpAsync();
    }

    /// <summary>
    /// Ixletec ships no speech model, and until one is present the worst thing
    /// a hotkey press can do is nothing at all, which looks exactly like
    /// Ixletec being broken.
    /// </summary>
    void ExplainMissingModel()
    {
        if (_fetchingModel)
        {
            ShowDownload();
            return;
        }

        // Parakeet dictates without a Whisper file. Until its files are
        // down, offer to fetch them - the same thing the Models list does.
        var parakeet  = _settings.DictationModelRaw == "parakeet-ultra";
        var downloaded = parakeet
            ? ParakeetTranscriber.IsDownloaded
            : _settings.IsDownloaded(_settings.EffectiveDictationModelFile);

        // While a load is already running, only the notice is shown, so repeated key-presses do
        // not start parallel warm-ups.
        if (downloaded || ModelLoading)
        {
            ShowNotice("Loading the speech model…");
            if (!ModelLoading) _ = WarmUpAsync();
            return;
        }

        if (!parakeet)
        {
            ShowNotice("Download a speech model under Settings → Models");
            return;
        }

        if (!Dialogs.Ask(
            "Download the speech model?",
            $"Ixletec needs a speech model before it can dictate. "
          + $"Parakeet v3 is recommended: fast, and it runs on this PC. "
          + $"The download is {Format.Bytes(ParakeetTranscriber.ApproximateBytes)}; you can choose a smaller "
          + $"model under Settings → Models instead.",
            "Download", "Not now"))
            return;

        _fetchingModel = true;
        ShowDownload();

        // The download and load run on the UI thread; "fetching" is cleared
        // only once the load has finished, so progress keeps showing until then.
        _ = Task.Run(async () =>
        {
            await OnUiAsync(WarmUpAsync);
            // Cleared only after the load finishes, so progress shown by ShowDownload keeps
            // replacing the notice until then.
            _fetchingModel = false;
            Observable.OnUi(() => ShowNotice(
                ModelReady ? "Ready — hold the key to dictate"
                           : "The speech model could not be downloaded"));
        });
    }

    /// <summary>
    /// Run on the UI thread.
    /// </summary>
    static Task OnUiAsync(Func<Task> f) => Application.Current.Dispatcher.InvokeAsync(f).Task.Unwrap();

    void ShowDownload()
    {
        // Download progress never displaces a recording, transcription or error; it only takes
        // over an empty or message pill.
        if (State is not (DictationState.Idle or DictationState.Notice)) return;

        _noticeDismissal?.Stop();

        var text = DownloadText.Length > 0
            ? DownloadText
            : "Downloading the speech model…";

        // The state is reassigned only when the text changes, so each percentage step does not
        // restart the state's age or re-raise StateChanged.
        if (State is not DictationState.Notice n || n.Message != text)
            State = new DictationState.Notice(text);
    }

    public void ShowNotice(string text)
    {
        State = new DictationState.Notice(text);

        _noticeDismissal?.Stop();
        _noticeDismissal = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
        _noticeDismissal.Tick += (_, _) =>
        {
            _noticeDismissal?.Stop();
            // A notice replaced by recording or other work in the meantime is left alone.
            if (State is DictationState.Notice) State = new DictationState.Idle();
        };
        _noticeDismissal.Start();
    }

    // ── Hotkey ────────────────────────────────────────────────────────

    public void StartHotkey()
    {
        if (HotkeyActive) return;
        try
        {
            _hotkey.Start();
            HotkeyActive = true;
            // A previous hook failure is cleared once the hook finally starts, since that error no
            // longer applies.
            if (State is DictationState.Error) State = new DictationState.Idle();

            // Open the microphone now, so the first key-press is answered at
            // once instead of after the device has been enumerated.
            _recorder.PreferredDeviceId = _settings.PreferredMicrophoneUid;
            // Not awaited: the hotkey is usable at once, and Start later waits for nothing from
            // this call.
            Task.Run(_recorder.Prepare);
        }
        catch (Exception ex)
        {
            HotkeyActive = false;
            LastError = ex.Message;
            State = new DictationState.Error(ex.Message);
            Log.File("hotkey hook FAILED: " + ex.Message);
        }
    }

    public void StopHotkey()
    {
        _hotkey.Stop();
        HotkeyActive = false;
    }

    public void SetTrigger(HotkeyTrigger trigger)
    {
        _settings.Hotkey = trigger;
        _hotkey.SetTrigger(trigger);
        Raise(nameof(CurrentTrigger));
    }

    void MicOpened()
    {
        // Open failures are swallowed here because the continuation in BeginRecording already
        // reports them; a 5 s ceiling keeps a hung device from freezing the UI thread.
        try { _micOpening?.Wait(TimeSpan.FromSeconds(5)); } catch (Exception) { }
    }

    // ── Recording ─────────────────────────────────────────────────────

    void BeginRecording()
    {
        // A key-down almost always means recording: it is the one thing the
        // hotkey is for. So when an error or a leftover notice is still on
        // screen, dismiss it and record over it rather than refusing.
        RecoverIfStuck();
        // Cleared before the setup and model checks, which may raise a notice of their own.
        if (State is DictationState.Notice) State = new DictationState.Idle();

        if (SetupIsOpen())
        {
            Log.File("push-to-talk during setup; showing setup");
            ShowSetup?.Invoke();
            return;
        }

        // Checked only from Idle, so a missing model is explained before the busy-state check
        // would swallow the press.
        if (State is DictationState.Idle && !ModelReady)
        {
            ExplainMissingModel();
            return;
        }

        if (State is not DictationState.Idle)
        {
            Log.File($"push-to-talk ignored: state={State}");
            return;
        }

        try
        {
            _recorder.PreferredDeviceId = _settings.PreferredMicrophoneUid;

            // The field the user was working in has to be remembered now: by the
            // time they release the key, the overlay we are about to show is
            // in front, and the *overlay* is the foreground window.
            _pendingTarget = TextInjector.Target.Foreground();
            _watch = new Stopwatch2();
            LastError = null;
            MicLive = false;
            State = new DictationState.Recording();
            Elapsed = 0;
            _handsFreeSilence = null;
            MeetingController.Shared.DictationBegan();

            // The sound plays as the recording starts: a click the user has
            // not heard finish, which is when they have learned to speak.
            if (_settings.PlaySounds) Sounds.Start();

            _meter.Start();

            // Some devices take tens of milliseconds to open, and Windows can
            // keep a closed microphone's indicator lit for seconds afterwards.
            // Neither may delay the user's next key-press, so whatever state
            // the open is in when they release the key decides what happens -
            // and a failure is reported rather than lost.
            var recorder = _recorder;
            var opening  = _micOpening = Task.Run(recorder.Start);
            opening.ContinueWith(t => Observable.OnUi(() =>
                {
                    var error = t.Exception?.InnerException;
                    if (error is null)
                    {
                        ActiveMicrophone = recorder.ActiveDeviceName;
                        return;
                    }

                    Log.File("recording could not start: " + error.Message);
                    LastError = error.Message;

                    // Idle is allowed through too, so a recording already ended or cancelled still
                    // shows why the microphone failed.
                    if (!ReferenceEquals(_micOpening, opening)
                        || State is not (DictationState.Recording or DictationState.Idle))
                        return;

                    // An open that failed while still recording leaves the meter, hands-free flag
                    // and gesture running; stopping them here is what lets the next key-press
                    // start cleanly from the Error state.
                    if (State is DictationState.Recording)
                    {
                        StopMeter();
                        HandsFree = false;
                        _gesture.Reset();
                    }
                    State = new DictationState.Error(error.Message);
                }));
        }
        catch (Exception ex)
        {
            Log.File("recording could not start: " + ex.Message);
            LastError = ex.Message;
            State = new DictationState.Error(ex.Message);
        }
    }

    void EndRecording()
    {
        if (State is not DictationState.Recording) return;

        StopMeter();
        HandsFree = false;

        // A missing stopwatch gives a timing that starts here instead of failing the stop.
        var watch = _watch ?? new Stopwatch2();

        // Transcribing needs the audio, so a record that is still opening has to
        // finish before the stop can return. It normally finished while the
        // user was speaking, which is why this is not observably slow.
        MicOpened();
        var samples = _recorder.Stop();
        MeetingController.Shared.DictationEnded();
        _handsFreeSilence = null;
        watch.Mark("record");

        // At 16 kHz, 0.35 s is 5600 samples; fewer ends silently, before the stop sound, so a
        // stray tap makes no noise.
        if (samples.Length / MicRecorder.SampleRate < MinimumUtterance)
        {
            Log.File($"dictation too short: {samples.Length / MicRecorder.SampleRate:0.00}s heard, key held {watch.TotalMs / 1000:0.00}s");
            State = new DictationState.Idle();
            return;
        }

        if (_settings.PlaySounds) Sounds.Stop();

        var target    = _pendingTarget;
        var requestId = Guid.NewGuid();
        _requestId    = requestId;

        State = new DictationState.Transcribing();

        _processing = new CancellationTokenSource();
        // Not awaited: the key release returns at once and ProcessAsync reports through State.
        ProcessAsync(samples, target, requestId, watch, _processing.Token);
    }

    void CancelRecording(bool audible)
    {
        _gesture.Reset();
        _gestureExpiry?.Stop();

        // Gesture state is cleared even when nothing is recording, so a chord or escape can never
        // leave a half-finished tap pending.
        if (State is not DictationState.Recording) return;

        StopMeter();
        HandsFree = false;
        _handsFreeSilence = null;

        // Wait out an open that is still in flight, so one cancel cannot be
        // followed by a recording the user did not ask for.
        MicOpened();

        _recorder.Stop();
        MeetingController.Shared.DictationEnded();
        State = new DictationState.Idle();

        if (audible && _settings.PlaySounds) Sounds.Cancel();
        Log.File("dictation cancelled");
    }

    async Task ProcessAsync(
        float[] samples,
        TextInjector.Target? target,
        Guid requestId,
        Stopwatch2 watch,
        CancellationToken cancel)
    {
        var targetApp = target?.Name;

        // Read once, before anything else: the user's setting may change while
        // this awaits the model or the polisher, and two different values
        // inside one dictation would let the two models disagree.
        var language  = _settings.Language;

        // Both engines missing is reported as an error, not left to TranscribeAsync; a remote
        // speech endpoint is not consulted in that case.
        if (_engine is null && _parakeet is null)
        {
            State = new DictationState.Error("The speech model is not loaded.");
            return;
        }

        // Silence and room noise transcribe as whatever the model last heard -
        // a phrase it was trained on, or worse, nothing at all. Pasting that
        // is the bug where a stretch of quiet produced a fragment of something
        // the user never said. Too short, too quiet, or without a speech-shaped
        // peak: not paste, and nothing goes to the model.
        if (EmptyDictation.IsSilent(samples, MicRecorder.SampleRate))
        {
            var (peak, rms) = EmptyDictation.Levels(samples);
            Log.File($"dictation discarded: no speech (peak {peak:0.00000}, rms {rms:0.00000}, "
                   + $"{samples.Length / MicRecorder.SampleRate:0.0}s)");
            State = new DictationState.Idle();
            return;
        }

        // Leading and trailing silence is what the model spends its time on -
        // Parakeet's cost is proportional to the samples it is given - and what
        // it most readily turns into nothing in particular.
        var speech = SpeechTrim.Trimmed(samples, MicRecorder.SampleRate);
        if (speech.Length < samples.Length)
            Log.File($"dictation trimmed from {samples.Length / MicRecorder.SampleRate:0.0}s to {speech.Length / MicRecorder.SampleRate:0.0}s of speech");

        try
        {
            var result = await Deadline.WithTimeout(120, "Transcription", t => TranscribeAsync(speech, language, t), cancel);

            // The user may have started another recording while this one was
            // still decoding; the newer one owns the overlay now.
            if (_requestId != requestId || cancel.IsCancellationRequested) return;

            watch.Mark("stt");
            var raw = result.Text;

            // No words at all, or only the model's own silence/noise markers.
            // Pasting those ends up as a bracketed noise label or a row of
            // underscores, and an empty paste is indistinguishable from a
            // broken one.
            if (raw.Length == 0 || EmptyDictation.IsMeaningless(raw))
            {
                KeepForDiagnosis(speech, raw.Length == 0 ? "no-words" : "filtered");

                Log.File(raw.Length == 0
                    ? $"dictation discarded: the model heard no words in {speech.Length / MicRecorder.SampleRate:0.0}s"
                    : "dictation discarded as empty: " + raw[..Math.Min(60, raw.Length)]);
                State = new DictationState.Idle();
                return;
            }

            // Record what this dictation actually was before a guess is
            // attempted. This drives follow-up dictations when Settings
            // → Language is Automatic.
            var spoken = SpokenLanguage.Resolve(
                raw, result.Language, _settings.Language, LastDetectedLanguage);

            // Kept only when there is real evidence of the language; otherwise the previous
            // detection stays for the next short reply.
            if (result.Language is not null || SpokenLanguage.Guess(raw) is not null)
                LastDetectedLanguage = spoken;

            Log.File($"dictation language: {TranscriptionLanguages.Raw(spoken)} "
                   + $"(reported {result.Language ?? "nothing"}, setting "
                   + $"{TranscriptionLanguages.Raw(_settings.Language)})");

            var record = new DictationRecord
            {
                Text       = raw,
                TargetApp  = targetApp,
                LatencyMs  = watch.TotalMs,
                Timings    = watch.Summary,

                // Kept so Remaster Last can polish a dictation again in a
                // language Settings → Language has since been switched to.
                Language   = TranscriptionLanguages.WhisperCode(spoken),
            };
            Store.Add(record);

            State = new DictationState.Polishing();

            var polisher = MakePolisher();
            var context  = new PolishContext
            {
                TargetApp   = target?.ExecutableName ?? targetApp,

                // The language actually spoken, not the setting: see SpokenLanguage.
                Language    = spoken,
                Preferences = _settings.PolishPreferences,
            };

            string cleaned;
            try
            {
                cleaned = await Deadline.WithTimeout(PolishTimeout, polisher.Name, t => polisher.PolishAsync(raw, context, t), cancel);
            }
            catch (Exception ex) when (!cancel.IsCancellationRequested)
            {
                Log.File("polish failed, using unchanged text: " + ex.Message);

                LastError = $"{polisher.Name}: {ex.Message} Pasted the plain transcription instead.";
                cleaned   = raw;
            }

            // Checked again after the polish await: the polish can take up to PolishTimeout
            // seconds, long enough for a new recording or a stuck-state reset to have taken over.
            if (_requestId != requestId || cancel.IsCancellationRequested) return;

            // The user's own replacements run last and always apply: "gonna" is
            // exactly what the polish model tends to make sound more natural, so
            // a rule here could not be overridden by it. They are not spelling
            // suggestions - see Vocabulary.Apply.
            var final = _settings.Vocabulary.Apply(cleaned);

            watch.Mark("polish");

            var pasteFailed = false;
            try
            {
                _injector.Inject(final, target);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                pasteFailed = true;
                Log.File("paste: " + ex.Message);
            }

            watch.Mark("inject");

            // The history entry is rewritten with the final text, so an early return after
            // Store.Add leaves the raw transcription in History.
            Store.Update(record with { Text = final, LatencyMs = watch.TotalMs, Timings = watch.Summary });
            Log.File("dictation complete: " + watch.Summary);

            // A failed paste is worth telling the user: the text is in their
            // clipboard, which stops them trying again and losing it.
            if (pasteFailed) ShowNotice("Copied — press Ctrl+V to paste");
            else State = new DictationState.Idle();
        }
        catch (Exception ex)
        {
            // A cancelled dictation was asked to stop, so it owes the user
            // nothing: no error, nothing pasted.
            if (_requestId != requestId || cancel.IsCancellationRequested) return;

            LastError = ex.Message;
            State = new DictationState.Error(ex.Message);
        }
    }

    [System.Diagnostics.Conditional("DEBUG")]
    static void KeepForDiagnosis(float[] samples, string reason)
    {
        try
        {
            var dir = Path.Combine(Paths.Root, "Logs", "Discarded");
            Directory.CreateDirectory(dir);

            var file = Path.Combine(dir,
                $"{DateTime.Now:yyyyMMdd-HHmmss}-{reason}.wav");
            File.WriteAllBytes(file, Ixletec.Audio.WavFile.Encode(samples, 16000));

            // Names start with a sortable timestamp, so sorting descending by name keeps the ten
            // newest files.
            foreach (var old in new DirectoryInfo(dir).GetFiles("*.wav")
                                                      .OrderByDescending(f => f.Name).Skip(10))
                old.Delete();

            Log.File("kept for diagnosis: " + file);
        }
        catch (Exception ex) { Log.File("could not keep the dictation for diagnosis: " + ex.Message); }
    }

    /// <summary>
    /// Speech recognition: here, or on a PC named in Settings → General.
    ///
    /// A remote one is tried first when it is chosen AND its address has been
    /// checked - the same rule the cleanup model uses, for the same reason: a
    /// field still being typed in must not time every dictation out.
    ///
    /// A failed remote falls back HERE, not to a paste of nothing.
    /// </summary>
    async Task<TranscriptionResult> TranscribeAsync(
        float[] samples, TranscriptionLanguage language, CancellationToken cancel)
    {
        var saved = _settings.SpeechEndpoint;
        // An endpoint with a recorded problem is skipped entirely, going straight to this PC.
        if (saved is not null && saved.Endpoint.Problem is null)
        {
            try
            {
                return await new RemoteTranscriber(
                        saved.Endpoint, CredentialStore.Token(saved.Endpoint))
                    .TranscribeAsync(samples, language, cancel);
            }
            catch (Exception ex) when (!cancel.IsCancellationRequested)
            {
                Log.File("remote transcription failed, using the local model: " + ex.Message);
                LastError = $"{saved.DisplayName}: {ex.Message} Transcribed on this PC instead.";
            }
        }

        return await TranscribeHereAsync(samples, language, cancel);
    }

    /// <summary>
    /// Transcription on this PC: Parakeet if it is loaded, otherwise Whisper.
    /// </summary>
    async Task<TranscriptionResult> TranscribeHereAsync(
        float[] samples, TranscriptionLanguage language, CancellationToken cancel)
    {
        // Parakeet has no word list: it writes what it heard.
        if (_parakeet is not null)
        {
            var text = await _parakeet.DictateAsync(samples, cancel);

            // One segment spanning the clip, so the result reflects the actual
            // length of what was transcribed rather than some fixed figure.
            var spanSeconds = samples.Length / MicRecorder.SampleRate;

            // An empty Parakeet result yields no segments, so the caller sees empty text and
            // discards it.
            var segments = text.Length > 0
                ? new List<TranscriptSegment>
                  {
                      new() { Start = 0, End = spanSeconds, Text = text, Track = AudioTrack.Microphone },
                  }
                  : new List<TranscriptSegment>();

            return new TranscriptionResult(segments, TranscriptionLanguages.WhisperCode(language), null);
        }

        if (_engine is null)
            throw new InvalidOperationException("The speech model is not loaded.");

        // Whisper reads it as text written before the recording, so its tokens
        // bias that one recording towards the user's own written forms.
        var prompt = _settings.Vocabulary.WhisperPrompt();

        return await _engine.TranscribeAsync(samples, AudioTrack.Microphone, 0, prompt, language, false, cancel);
    }

    /// <summary>The polisher the current settings choose.</summary>
    public IPolisher MakePolisher()
    {
        if (_settings.DictationIsVerbatim) return new PassthroughPolisher();

        var endpoint = _settings.TextEndpoint;

        // A saved endpoint that has a problem stays saved so it can come back,
        // but it is not "vouched for", and nothing may send the user's speech to it.
        return PolishRouter.Resolve(_settings.PolishBackend, endpoint.Problem is null)
            != PolishBackendKind.Endpoint
            ? new PassthroughPolisher()
            : new EndpointPolisher(endpoint, CredentialStore.Token(endpoint));
    }

    /// <summary>
    /// A state left on screen with no recording behind it.
    ///
    /// The hotkey ignores a fresh press except while Ready, so once an End
    /// has been swallowed or a microphone handle has hung, the key could
    /// never be pressed again.
    ///
    ///   recording     reset at once, in case an End was swallowed and no
    ///                 audio is being captured any more
    ///   transcribing  reset after 125 s, in case the model hangs
    ///   polishing     reset after 35 s
    /// </summary>
    void RecoverIfStuck()
    {
        switch (State)
        {
            // A recording that has outlived its key is a bug, not a recording.
            // Reset it even if its level is not exactly zero - the meter is still
            // ticking after a swallowed End, and that alone is all the evidence
            // the state guard asked for.
            case DictationState.Recording:
                // The open is waited for first so the recorder is not stopped while it is still
                // starting.
                MicOpened();
                _recorder.Stop();
                MeetingController.Shared.DictationEnded();
                _handsFreeSilence = null;
                StopMeter();
                HandsFree = false;
                _gesture.Reset();
                State = new DictationState.Idle();
                return;

            case DictationState.Transcribing:
            case DictationState.Polishing:
                break;

            case DictationState.Error:
            case DictationState.Notice:
                // A message is not work in progress, so it has no reason to
                // outlive the key that raised it.
                State = new DictationState.Idle();
                return;

            default:
                return;
        }

        // A limit of 125 s sits just above the 120 s transcription deadline, so a reset here only
        // happens when that deadline itself failed to end the work; the 35 s polish limit likewise
        // sits above PolishTimeout of 20 s.
        var limit = State is DictationState.Transcribing ? 125 : 35;
        // No entry time means the state was never left Idle through the setter, so nothing can be
        // judged stuck.
        if (_stateEnteredAt is not { } since || (DateTime.UtcNow - since).TotalSeconds <= limit)
            return;

        Log.File($"dictation stuck in {State}; resetting");

        // Cancelling and replacing the request id together makes sure the abandoned ProcessAsync
        // can neither paste nor raise an error when it finally returns.
        _processing?.Cancel();
        _requestId = Guid.NewGuid();

        LastError = "The previous dictation did not finish and was reset. "
                  + "Any transcribed text is in History.";
        State = new DictationState.Idle();
    }

    void Meter()
    {
        Level = _recorder.CurrentLevel;
        Elapsed = _recorder.CurrentDuration;

        if (!MicLive && Elapsed > 0) MicLive = true;

        // Hands-free mode will end itself rather than recording forever.
        if (HandsFree && Elapsed >= HandsFreeLimit)
        {
            Log.File("hands-free dictation reached its limit; finishing");
            _gesture.Reset();
            EndRecording();
            return;
        }

        // Hands-free mode also ends when the user goes quiet. "Hands free" means
        // speaking without holding the key - it was never meant to mean
        // speaking longer than you need to: a recording left running after
        // someone finished used to send whatever it heard, which was usually
        // nothing.
        if (HandsFree && _handsFreeSilence is { } silence)
        {
            if (silence.Observe(Level, Now))
            {
                Log.File($"hands-free dictation: nothing said for "
                       + $"{_settings.HandsFreeSilenceStopSeconds}s; finishing");
                _gesture.Reset();
                EndRecording();
                return;
            }

            // Written back because Observe may have advanced the silence tracker's state, which
            // the pattern match copied out.
            _handsFreeSilence = silence;
        }
    }

    void StopMeter() { _meter.Stop(); Level = 0; }

    // ── Devices ───────────────────────────────────────────────────────

    public List<AudioInputDevice> InputDevices() => AudioDevices.InputDevices();
}
