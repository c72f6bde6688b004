using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Ixletec.Core;

/// <summary>
/// The live half of the meeting pipeline: takes each audio window as the meeting records, decides
/// when someone has stopped, and transcribes that stretch while the meeting continues.
///
/// Draining one in a while instead of on every window is what decides the quality. A recognizer
/// given one or two seconds at a time guesses each fragment without the words either side of it,
/// and those guesses are what reach the transcript. The same stretch of audio, cut at the pauses
/// and decoded once it is complete, is read as what it is. Nothing about the recording changes;
/// only how much of it the recognizer sees at once, and the cost is that the words appear when
/// the stretch has ended rather than as it is spoken.
/// </summary>
public sealed class LiveTranscriber
{
    private readonly MeetingDatabase _database;
    private readonly ISegmentTranscriber _transcriber;
    private readonly IAudioWindowProvider _window;
    private readonly MeetingMode _mode;
    private readonly Dictionary<AudioTrack, IVoiceActivityDetector> _detectors;
    private bool _retried;
    private readonly Action<Emission> _onTurn;
    private readonly Action<LivePreviewEvent>? _onPreview;

    /// <summary>
    /// What the microphone heard during this meeting, against the same clock as the detectors:
    /// which stretches were dictation and which may be an echo of the call. Null when not given.
    /// </summary>
    private readonly MicrophoneTimeline? _microphone;

    /// <summary>
    /// Whether what is said is in the meeting's language. Null when the transcriber is already
    /// told which language to hear.
    /// </summary>
    private readonly MeetingLanguageGuard? _language;

    private EchoLeftoverGate _echoGate;

    /// <summary>
    /// The one piece of work running at a time: the drain of the queue or a preview. Null when idle.
    /// </summary>
    private Task? _worker;
    private bool _finishing;

    /// <summary>The newest position seen across all the tracks, so every emission can say how far behind the meeting it is.</summary>
    private int _newestMs;

    /// <summary>
    /// How long the stretch still being spoken must have run before it is previewed. A preview is
    /// shown and overwritten, never stored.
    /// </summary>
    public const int PreviewMinimumMs = 800;

    /// <summary>
    /// The floor on how soon the next preview may start.
    /// </summary>
    public const int PreviewIntervalMs = 1000;

    /// <summary>How long a preview took last, in milliseconds — what decides how soon the next one may start.</summary>
    private int _lastPreviewCostMs;

    /// <summary>The spacing between two previews, given how long the previous took to decode.</summary>
    public static int PreviewSpacing(int lastCostMs) =>
        Math.Max(PreviewIntervalMs, lastCostMs * 3);
    private int _statSegments;
    private int _statBoosted;

    // The meeting's own running account, so a meeting that does not transcribe can be told apart
    // from one that slipped off the clock. Totalled under the same lock that guards the queue, and
    // written to the log about once a minute.
    private double _statAudioSeconds;
    private double _statDecodeSeconds;
    private double _statGain;

    /// <summary>
    /// The quietest stretch of speech this meeting was given, reported with the rest of the account.
    /// </summary>
    private float _statPeak = float.MaxValue;

    private DateTime _statSince = DateTime.UtcNow;

    private readonly Func<float[], float[]>? _microphoneCleanup;

    private void Account(AudioSegmentRecord segment, float[] samples, float gain, double decodeSeconds)
    {
        lock (_gate)
        {
            var behind = _newestMs;
            _statSegments++;
            // Samples are taken at 16 kHz throughout, so 32000 samples make 2 s of audio.
            _statAudioSeconds += samples.Length / 16000.0;
            _statDecodeSeconds += decodeSeconds;
            _statGain += gain;
            if (gain > 1.05f) _statBoosted++;
            // This is the lowest first level across the stretches. It is reset to float.MaxValue
            // so the first stretch sets it.
            _statPeak = Math.Min(_statPeak, EmptyDictation.Levels(samples).Item1);
            // The counters keep accumulating until a full minute has passed, then they are logged
            // and reset together. The average gain divides by _statSegments, which is at least 1
            // here.
            if (DateTime.UtcNow - _statSince < TimeSpan.FromSeconds(60)) return;
            Log.File($"meeting transcription: {_statSegments} stretch(es), {_statAudioSeconds:0} s" +
                $" of speech decoded in {_statDecodeSeconds:0.0} s," +
                $" {Math.Max(0, behind - segment.EndMs) / 1000.0:0} s behind;" +
                $" quietest peak {_statPeak:0.0000}, {_statBoosted} made louder" +
                $" (x{_statGain / _statSegments:0.0} on average)");
            _statAudioSeconds = _statDecodeSeconds = _statGain = 0;
            _statSegments = _statBoosted = 0;
            _statPeak = float.MaxValue;
            _statSince = DateTime.UtcNow;
        }
    }

    private readonly Queue<AudioSegmentRecord> _queue = new();
    private readonly List<AudioSegmentRecord> _failed = [];
    private readonly Dictionary<AudioTrack, int> _lastPreviewMs = [];
    private readonly object _gate = new();

    public sealed record Emission(TurnRecord Turn, List<TimedWord> Words, double SecondsBehind);

    public LiveTranscriber(MeetingDatabase database, ISegmentTranscriber transcriber,
        IAudioWindowProvider window, Func<AudioTrack, IVoiceActivityDetector> detectorFor,
        MeetingMode mode = MeetingMode.Online, MicrophoneTimeline? microphone = null,
        Action<LivePreviewEvent>? onPreview = null, Action<Emission>? onTurn = null,
        MeetingLanguageGuard? language = null,
        Func<float[], float[]>? microphoneCleanup = null)
    {
        _microphoneCleanup = microphoneCleanup;
        _database = database;
        _transcriber = transcriber;
        // One decode per stretch when the model hears the language it is to say, the second only
        // to settle what an uncaptured call makes it guess at.
        _language = transcriber.IsToldLanguage ? null : language;
        _window = window;
        _mode = mode;
        _microphone = microphone;
        _onPreview = onPreview;
        // A missing callback becomes a no-op so _onTurn can be called without a null check.
        _onTurn = onTurn ?? (_ => { });
        _detectors = new()
        {
            [AudioTrack.Microphone] = detectorFor(AudioTrack.Microphone),
            [AudioTrack.SystemAudio] = detectorFor(AudioTrack.SystemAudio)
        };
    }

    /// <summary>Feed the audio as it arrives. Cheap: it only looks for where speech stops.</summary>
    public void Ingest(float[] samples, AudioTrack source)
    {
        lock (_gate)
        {
            // Once finishing has begun, audio is ignored so that no stretch can close after the
            // final flush. Tracks without a detector are dropped.
            if (_finishing || !_detectors.TryGetValue(source, out var detector)) return;
            var closed = detector.Append(samples, source);
            // _newestMs is the largest position over both tracks. It never moves back, so a
            // lagging track cannot understate how far behind an emission is.
            _newestMs = Math.Max(_newestMs, detector.PositionMilliseconds);
            foreach (var segment in closed) Enqueue(segment);
            if (closed.Count > 0) StartDraining();
            else SchedulePreview(source);
        }
    }

    private void Enqueue(AudioSegmentRecord segment)
    {
        try
        {
            _database.Insert(segment);
            _database.Enqueue(JobKind.Transcription, segment.Id, segment.Id);
        }
        catch (Exception) { } // Disk full, say. The stretch is still worth attempting.
        // The stretch is queued in memory even if the database write failed, and the later status
        // updates on it may then fail as well.
        _queue.Enqueue(segment);
    }

    /// <summary>
    /// Decodes what is being said right now, while the meeting is still being spoken, so the
    /// transcript is not empty for as long as a speaker talks without pausing.
    ///
    /// Best effort throughout: what it says is shown and overwritten, never kept, so an answer it
    /// got wrong has nothing to undo.
    /// </summary>
    private void SchedulePreview(AudioTrack source)
    {
        // A preview only runs when nothing is queued and no worker is busy, so it never delays a
        // settled stretch. It stops once the meeting is finishing.
        if (_onPreview == null || _worker != null || _queue.Count > 0 || _finishing) return;
        var detector = _detectors[source];
        if (detector.OpenSegmentStartMs is not { } start) return;
        var now = detector.PositionMilliseconds;
        if (now - start < PreviewMinimumMs) return;
        // A track never previewed counts from int.MinValue / 2, far enough back to pass the
        // spacing test, and halving keeps the subtraction from overflowing. With a last preview
        // cost of 500 ms the spacing is max(1000, 1500) = 1500 ms.
        if (now - _lastPreviewMs.GetValueOrDefault(source, int.MinValue / 2) < PreviewSpacing(_lastPreviewCostMs)) return;
        _lastPreviewMs[source] = now;
        _worker = Task.Run(() => RunPreviewAsync(source, start, now));
    }

    private async Task RunPreviewAsync(AudioTrack source, int fromMs, int toMs)
    {
        try
        {
            if (IsDictated(source, fromMs, toMs)) return;
            float[] samples;
            try { samples = _window.Samples(fromMs, toMs, source); }
            catch (Exception) { return; } // The seconds were never captured.
            // Silence is tested on the raw samples before any gain is applied, the same as in the
            // settled pass.
            if (samples.Length == 0 || EmptyDictation.IsMeetingSilence(samples, 16000)) return;
            // The call's own words returning through the speakers would get a line while being
            // heard. The gate does not learn from a preview; only the settled pass teaches it.
            if (IsEchoLeftover(samples, source, fromMs, toMs, learn: false)) return;
            // How long decoding this one took, whatever became of it. A recognizer that runs the
            // speed of the meeting has to be backed off rather than queued behind.
            var decode = Stopwatch.StartNew();
            List<TimedWord> words;
            try
            {
                // Only what is being seen is read: the seconds kept for the settled pass are
                // what it will be given.
                words = await _transcriber.PreviewAsync(
                        RecognitionGain.Apply(samples, out _), source, fromMs)
                    .ConfigureAwait(false);
            }
            catch (Exception) { return; }
            finally { lock (_gate) _lastPreviewCostMs = (int)decode.ElapsedMilliseconds; }
            if (words.Count == 0) return;
            var text = string.Join(" ", words.Select(w => w.Text));
            // Read again once the decode has returned: the speaker may have kept going meanwhile,
            // and a preview is a statement about what is being said now, not what this was started on.
            lock (_gate)
            {
                // Any other start, or none, means this stretch closed or a new one began while
                // decoding, so the text would describe audio that is no longer open.
                if (_detectors[source].OpenSegmentStartMs != fromMs) return;
            }
            if (EmptyDictation.IsMeaningless(text)) return;
            _onPreview?.Invoke(new LivePreviewEvent.Text(new(source, fromMs, text)));
        }
        finally
        {
            lock (_gate)
            {
                // This is cleared under the lock before draining starts, because StartDraining
                // refuses to run while a worker is set.
                _worker = null;
                // The preview held the single worker slot, so stretches that closed while it ran
                // are picked up here rather than waiting for the next window.
                StartDraining();
            }
        }
    }

    /// <summary>
    /// The meeting has ended: cut the stretch still being spoken, and transcribe what the session
    /// left in the queue before the recognizer is released.
    /// </summary>
    public async Task FinishAsync()
    {
        lock (_gate)
        {
            // A second FinishAsync call does not flush again. It only waits for the remaining
            // work.
            if (!_finishing)
            {
                _finishing = true;
                foreach (var (track, detector) in _detectors)
                {
                    var last = detector.Flush(track);
                    if (last != null) Enqueue(last);
                }
            }
        }

        // This loops until the worker and the queue are both empty. Awaiting one worker can leave
        // more work behind, such as stretches queued by a preview's finally or the retried
        // failures.
        for (;;)
        {
            Task? pending;
            lock (_gate)
            {
                // Only when nothing else is waiting, so a transient stumble does not queue the
                // retry ahead of stretches that would succeed.
                if (_worker == null && _queue.Count == 0 && !_retried && _failed.Count > 0)
                {
                    _retried = true;
                    Log.File($"transcribing {_failed.Count} stretch(es) again that failed during the meeting");
                    foreach (var segment in _failed) _queue.Enqueue(segment);
                    _failed.Clear();
                }
                StartDraining();
                pending = _worker;
                if (pending == null && _queue.Count == 0) break;
            }
            if (pending != null) await pending.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Goes back to the stretches a previous session wrote down but never finished, and queues
    /// each one for the recognizer again.
    /// </summary>
    public void ResumeUnfinishedWork()
    {
        var ids = _database.UnfinishedJobs().Where(j => j.Kind == JobKind.Transcription)
            .Select(j => j.Payload).OfType<string>().ToHashSet();
        if (ids.Count == 0) return;
        lock (_gate)
        {
            foreach (var segment in _database.Segments().Where(s => ids.Contains(s.Id)))
                _queue.Enqueue(segment);
            StartDraining();
        }
    }

    private void StartDraining()
    {
        if (_worker != null || _queue.Count == 0) return;
        _worker = Task.Run(DrainAsync);
    }

    private async Task DrainAsync()
    {
        for (;;)
        {
            AudioSegmentRecord segment;
            lock (_gate)
            {
                // The worker is cleared under the same lock that Enqueue and StartDraining use. A
                // stretch queued after this point therefore always starts a new drain.
                if (_queue.Count == 0) { _worker = null; return; }
                segment = _queue.Dequeue();
            }
            try
            {
                await ProcessAsync(segment).ConfigureAwait(false);
                // This is marked complete only when ProcessAsync returns normally. Discarded
                // stretches such as dictation, silence or echo count as complete too.
                _database.Update(segment.Id, JobStatus.Completed);
            }
            catch (Exception e)
            {
                Log.File($"transcription of {segment.Id} ({segment.Source}, {segment.StartMs}-{segment.EndMs} ms) failed: {e.Message}");
                try { _database.Update(segment.Id, JobStatus.Retry, e.Message); }
                catch (Exception) { }
                // Once only, and after the rest of the meeting has been transcribed: a decode that
                // failed may be transient.
                lock (_gate) { if (!_retried) _failed.Add(segment); }
            }
        }
    }

    /// <summary>
    /// Whether a microphone stretch is what the call came out of the speakers as — measured rather
    /// than assumed, because a microphone right beside the speakers would otherwise transcribe
    /// every word of the call twice. Only microphone stretches in a mode that captures the call
    /// are tested, and only where the timeline allows an echo.
    /// </summary>
    private bool IsEchoLeftover(float[] samples, AudioTrack source, int fromMs, int toMs,
        bool learn = true)
    {
        if (source != AudioTrack.Microphone || !MeetingModes.CapturesSystemAudio(_mode)) return false;
        // With no timeline, every microphone stretch is tested. With a timeline, only the spans it
        // allows as echo are tested.
        if (_microphone is { } microphones && !microphones.MayEcho(fromMs, toMs)) return false;
        float[] accompanying;
        try { accompanying = _window.Samples(fromMs, toMs, AudioTrack.SystemAudio); }
        catch (Exception) { return false; } // No call audio to have echoed.
        bool settled;
        lock (_gate)
        {
            // This is read under the lock because the gate is shared by previews and drains. It
            // learns only when learn is true, so previews never shift it.
            settled = _echoGate.IsLeftover(EmptyDictation.Levels(samples).Item2,
                EmptyDictation.Levels(accompanying).Item2, learn);
        }
        if (settled) return true;
        var correlation = EchoLeftoverGate.Correlation(samples, accompanying);
        // A missing correlation or r below FollowingCorrelation keeps the stretch as speech. Only a
        // clear match drops it.
        if (correlation is not { } r || r < EchoLeftoverGate.FollowingCorrelation) return false;
        // What the decision is based on goes to the log, so a correlation that reads wrong can
        // be argued from the file.
        if (learn) Log.File($"microphone {fromMs}-{toMs} ms follows the call (r={r:0.00}): echo");
        return true;
    }

    /// <summary>
    /// The stretch decoded again with up to six seconds before it put back in front, and only the
    /// words of the stretch itself kept. Null when there is not enough before it to borrow.
    /// </summary>
    private async Task<List<TimedWord>?> WithRunUpAsync(AudioSegmentRecord segment, float[] samples)
    {
        // The run-up is at most 6000 ms and stops at 0. A stretch starting at 4000 ms borrows
        // 0–4000.
        var runUpFrom = Math.Max(0, segment.StartMs - 6000);
        // A run-up shorter than 1500 ms is not taken, so a stretch starting before 1.5 s gets
        // null.
        if (segment.StartMs - runUpFrom < 1500) return null;
        float[] beforeCut;
        try { beforeCut = _window.Samples(runUpFrom, segment.StartMs, segment.Source); }
        catch (Exception) { return null; } // Nothing was captured there to attribute.
        // The check counts 16 samples per millisecond at 16 kHz, so 1500 ms must yield at least
        // 24000 samples.
        if (beforeCut.Length < 1500 * 16) return null;
        var (padded, paddingMs) = MeetingLanguageGuard.WithRunUp(beforeCut, samples, 16000);
        // Words are timed from StartMs minus the padding actually used, so the kept words line up
        // with the stretch's own clock.
        return MeetingLanguageGuard.StretchWords(await _transcriber
                .TranscribeAsync(RecognitionGain.Apply(padded, out _), segment.Source, segment.StartMs - paddingMs)
                .ConfigureAwait(false),
            segment.StartMs);
    }

    private static string Short(string text) =>
        text.Length <= 60 ? text : text[..60] + "…";

    /// <summary>
    /// Whether a microphone stretch is dictation, regardless of what comes of transcribing it.
    /// Decided before the transcription rather than from it.
    ///
    /// What the user is dictating belongs on a different surface (the paste target), not in the
    /// meeting transcript. An empty transcript after dictation is the expected outcome.
    /// System audio is never dictation; it is the remote participant / the audio being reviewed.
    /// </summary>
    private bool IsDictated(AudioTrack source, int fromMs, int toMs) =>
        source == AudioTrack.Microphone && (_microphone?.IsDictation(fromMs, toMs) ?? false);

    private async Task ProcessAsync(AudioSegmentRecord segment)
    {
        try
        {
        _database.Update(segment.Id, JobStatus.Running);
        if (IsDictated(segment.Source, segment.StartMs, segment.EndMs))
        {
            Log.File($"segment {segment.Id} discarded: dictated, not said in the meeting");
            return;
        }

        var samples = _window.Samples(segment.StartMs, segment.EndMs, segment.Source);
        // An empty window means nothing was captured there. It counts as done rather than failed.
        if (samples.Length == 0) return;

        // The room a speaker pauses into contains a hiss the gain stage would then bring up to
        // the level of what was said, and the recognizer would put words to it.
        if (EmptyDictation.IsMeetingSilence(samples, 16000))
        {
            Log.File($"segment {segment.Id} discarded: below the speech threshold");
            return;
        }
        // The system track alone is never tested this way: the call itself has to be allowed to
        // come back when it is the only track captured at all.
        if (IsEchoLeftover(samples, segment.Source, segment.StartMs, segment.EndMs))
        {
            Log.File($"segment {segment.Id} discarded: left-over echo of the call");
            return;
        }

        // Cleanup applies only to the microphone, after the echo test, so the comparison with the
        // call uses the raw samples.
        var cleaned = segment.Source == AudioTrack.Microphone
            ? (_microphoneCleanup?.Invoke(samples) ?? samples)
            : samples;

        var louder = RecognitionGain.Apply(cleaned, out var gain);
        // Measured around the decode alone: what the recognizer costs per second of speech.
        var decode = Stopwatch.StartNew();
        var words = await _transcriber.TranscribeAsync(louder, segment.Source, segment.StartMs)
            .ConfigureAwait(false);
        // This is recorded before the empty check, so stretches that yield no words still count
        // toward the decode time.
        Account(segment, samples, gain, decode.Elapsed.TotalSeconds);
        if (words.Count == 0) return;

        var text = string.Join(" ", words.Select(w => w.Text));

        // What a model of the wrong language makes of speech arrives as words none of the
        // meeting is said in. The stretch is decoded once more with the seconds before it, and
        // what that reads is kept instead — or the stretch is dropped when it reads as nothing.
        if (_language?.IsOffLanguage(text) == true &&
            await WithRunUpAsync(segment, samples).ConfigureAwait(false) is { } leading)
        {
            var wider = string.Join(" ", leading.Select(w => w.Text));
            if (leading.Count == 0 || EmptyDictation.IsMeaningless(wider))
            {
                Log.File($"segment {segment.Id} discarded: \"{Short(text)}\" was heard only without the seconds before it");
                return;
            }
            Log.File($"segment {segment.Id}: \"{Short(text)}\" heard with the seconds before it" +
                $" as \"{Short(wider)}\"");
            words = leading;
            text = wider;
        }
        if (EmptyDictation.IsMeaningless(text))
        {
            Log.File($"segment {segment.Id} discarded as subtitle boilerplate: {text[..Math.Min(60, text.Length)]}");
            return;
        }
        _language?.Learn(text);

        // Word times arrive in seconds and are stored as whole milliseconds, truncated. For
        // example, 1.2345 s becomes 1234 ms.
        _database.ReplaceWords(segment.Id, words.Select((w, i) =>
            new WordRecord(segment.Id, i, w.Text, (int)(w.Start * 1000), (int)(w.End * 1000))));

        // The microphone is the local user only when the mode says so; otherwise whoever spoke
        // is still to be attributed, just as on the system track.
        var local = segment.Source == AudioTrack.Microphone && MeetingModes.MicrophoneIsLocalUser(_mode);
        var turn = new TurnRecord
        {
            Id = segment.Id,
            Source = segment.Source,
            SpeakerId = local ? "LOCAL_USER" : "PENDING",
            StartMs = (int)(words[0].Start * 1000),
            EndMs = (int)(words[^1].End * 1000),
            RawText = text,
            State = local ? TurnState.Final : TurnState.Provisional,
            Attribution = local ? AttributionSource.LocalMicrophone : AttributionSource.Unknown
        };
        _database.Upsert([turn]);
        int behind;
        // How far behind the meeting is gets measured at emission time, so it includes the decode
        // just finished.
        lock (_gate) behind = _newestMs;
        _onTurn(new Emission(turn, words, Math.Max(0, behind - segment.EndMs) / 1000.0));
        }
        finally
        {
            // On every path out, so the screen never keeps a preview for a stretch that is gone.
            _onPreview?.Invoke(new LivePreviewEvent.Settled(segment.Source, segment.EndMs));
        }
    }
}
