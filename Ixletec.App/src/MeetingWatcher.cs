using Ixletec.Core;
using Ixletec.Windows;

namespace Ixletec.App;

/// <summary>Watches for a meeting app to start using the microphone, and asks, once, whether the
/// user wants that conversation written down. This only ever offers; recording stays a
/// deliberate act.</summary>
public sealed class MeetingWatcher : Observable
{
    /// <summary>Seconds of microphone activity before it is taken as a call.</summary>
    private const double SettleDelay = 3;
    /// <summary>
    /// Seconds of microphone silence after which the call is taken to be over and a new one may be
    /// offered.
    /// </summary>
    private const double CallEndsAfter = 20;

    /// <summary>The meeting found while the microphone is in use; cleared when the call ends or
    /// the user answers.</summary>
    public MeetingWindow? Pending { get => _pending; private set { if (Set(ref _pending, value)) PendingChanged?.Invoke(value); } }

    public event Action<MeetingWindow?>? PendingChanged;
    public Action<MeetingWindow>? OnAccept { get; set; }
    public Func<bool> IsSelfRecording { get; set; } = () => false;

    private readonly System.Windows.Threading.DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(2) };
    private MeetingWindow? _pending;
    /// <summary>
    /// _evaluating keeps a slow check from overlapping the next two-second tick.
    /// </summary>
    private bool _watching, _answered, _evaluating;
    private DateTimeOffset? _activeSince, _idleSince;
    private MeetingWatcherRules.Decision? _lastDecision;

    public MeetingWatcher()
    {
        _poll.Tick += async (_, __) => await EvaluateAsync();
    }

    public void Start()
    {
        if (_watching) return;
        _watching = true;
        _poll.Start();
        _ = EvaluateAsync();
    }

    public void Stop()
    {
        _watching = false;
        Pending = null;
        _activeSince = _idleSince = null;
        _answered = false;
        _poll.Stop();
    }

    public void Accept()
    {
        if (Pending is not { } meeting) return;
        _answered = true;
        Pending = null;
        OnAccept?.Invoke(meeting);
    }

    public void Dismiss()
    {
        if (Pending != null) _answered = true;
        Pending = null;
    }

    private async Task EvaluateAsync()
    {
        if (_evaluating) return;
        _evaluating = true;
        try
        {
            var now = DateTimeOffset.Now;

            // Meeting windows are only looked for once the microphone has been busy long enough
            // and nothing has been offered or answered yet.
            var couldPrompt = _watching && !IsSelfRecording() && Pending is null && _answered is false
                && _activeSince is { } since && (now - since).TotalSeconds >= SettleDelay;

            // Which process holds the microphone, and its window, are looked up off the UI thread.
            var (active, candidates) = await Task.Run(() =>
            {
                var busy = MicrophoneUsage.AnyOtherInUse();
                var found = busy && couldPrompt ? MeetingAppFinder.Candidates(false).Where(MeetingAppFinder.IsUsingMicrophone).ToList() : new List<MeetingWindow>();
                return (busy, found);
            });

            now = DateTimeOffset.Now;
            // The start of activity is kept while busy and reset on quiet; the start of quiet
            // works the other way round.
            _activeSince = active ? _activeSince ?? now : null;
            _idleSince = active ? null : _idleSince ?? now;

            // The call is over once the microphone has been quiet for a while: the next one is
            // offered again.
            if (MeetingWatcherRules.CallEnded(_idleSince, now, CallEndsAfter))
            {
                if (Pending is not null) Pending = null;
                // Clearing _answered only here means one answer covers the whole call, however
                // long.
                if (_answered) { _answered = false; Log.File("meeting watcher: the call is over; the next one will be offered"); }
            }

            var decision = MeetingWatcherRules.Decide(
                _watching, active,
                _activeSince is { } start ? (now - start).TotalSeconds : 0, SettleDelay,
                IsSelfRecording(), Pending is not null, candidates, _answered);

            // Logged only when the outcome changes, not on every poll.
            if (decision != _lastDecision)
            {
                _lastDecision = decision;
                Log.File($"meeting watcher: {decision.Reason}");
            }

            // Pending is set but never cleared here; it ends with the call, an answer or Stop.
            if (decision is MeetingWatcherRules.Decision.Prompt offer) Pending = offer.Meeting;
        }
        catch (Exception ex) { Log.File($"meeting watcher failed: {ex.Message}"); }
        finally { _evaluating = false; }
    }
}
