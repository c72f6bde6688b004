using System.Linq;

namespace Ixletec.Core;

/// <summary>
/// Diarizes a meeting while it is recorded, so speakers
/// can be named during the meeting instead of after it.
///
/// Windows are produced by <see cref="SlidingDiarization"/>.
/// Each is diarized against the reconciler's known
/// speakers, and its labels are saved as window-local data.
/// </summary>
public sealed class LiveDiarizer
{
    private readonly MeetingDatabase _database;
    private readonly SlidingDiarization _sliding;
    private readonly IAudioWindowProvider _window;
    private readonly Action<Revision> _onRevision;

    /// <summary>Turns revised after a window, together with
    /// the speakers known at that point.</summary>
    public sealed record Revision(
        List<TurnRecord> Turns,
        List<string> Speakers);

    private readonly SemaphoreSlim _running = new(1, 1);

    /// <summary>The audio track this pass diarizes, as chosen
    /// by the meeting mode.</summary>
    private readonly MeetingMode _mode;
    private AudioTrack Track => MeetingModes.DiarizedTrack(_mode);

    private int _nextWindowStartMs;
    private int _windowCounter;

    /// <summary>The recorded length before which no further
    /// attempt is made after the audio of a window was not
    /// available. Ignored when finishing.</summary>
    private int _retryAtMs;
    private const int RetryAfterMs = 5000;

    /// <summary>
    /// Replaced by the candidate copy after each completed window rather than mutated in place.
    /// </summary>
    private SpeakerReconciler _reconciler =
        new(1000);
    private List<SpeakerReconciler.Span> _established = [];

    public LiveDiarizer(
        MeetingDatabase database,
        SlidingDiarization sliding,
        IAudioWindowProvider window,
        MeetingMode mode,
        Action<Revision> onRevision)
    {
        _database = database;
        _sliding = sliding;
        _window = window;
        _mode = mode;
        _onRevision = onRevision;
    }

    /// <summary>
    /// Resume from an existing meeting: the stored speaker
    /// labels are adopted by the reconciler, the stored spans
    /// become the established history, and window numbering
    /// continues after the last stored window.
    /// </summary>
    public void Resume()
    {
        var recorded = _database.SpeakerSegments();
        if (recorded.Count == 0) return;

        _reconciler.Adopt(recorded
            .Select(s => s.SpeakerId)
            .Distinct()
            .OrderBy(s => s, StringComparer.Ordinal));
        _established = recorded
            .Select(s => new SpeakerReconciler.Span(
                s.SpeakerId, s.StartMs, s.EndMs))
            .ToList();
        // Numbering continues after the highest stored window id; windows without speech took no
        // id, so the next start is one stride after the stride boundary holding the earliest span
        // of that last stored window.
        _windowCounter = recorded.Max(s => s.WindowId) + 1;
        int lastStartMs = recorded
            .Where(s => s.WindowId == _windowCounter - 1)
            .Min(s => s.StartMs);
        _nextWindowStartMs =
            (lastStartMs / _sliding.StrideMs + 1) * _sliding.StrideMs;
    }

    /// <summary>
    /// Run every window that now fits inside the audio
    /// recorded so far and whose start has not been diarized,
    /// chronologically. Only one pass runs at a time; with
    /// <paramref name="finishing"/> the final partial window
    /// is included.
    /// </summary>
    public async Task AdvanceAsync(
        int availableMs, bool finishing = false)
    {
        // After the audio of a window was not available, calls below the retry length return at
        // once; finishing ignores that wait.
        if (!finishing && availableMs < _retryAtMs) return;
        // A zero timeout makes an overlapping call return immediately instead of queueing behind
        // the running pass.
        if (!await _running.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            foreach ((int start, int end) window in _sliding.Windows(
                _nextWindowStartMs, availableMs, finishing))
            {
                if (!await RunAsync(window).ConfigureAwait(false))
                {
                    // The audio is not available yet: wait for
                    // more to be recorded before trying again.
                    if (!finishing)
                    {
                        // Returning here leaves the next start unchanged, so the same window is
                        // retried once 5000 ms more has been recorded.
                        _retryAtMs = availableMs + RetryAfterMs;
                        return;
                    }
                    Log.File($"diarization skipped {window.start}-{window.end}ms: audio unavailable");
                }
                // Capped at the recorded length so a finishing pass never starts beyond the audio.
                _nextWindowStartMs = Math.Min(
                    window.start + _sliding.StrideMs, availableMs);
            }
        }
        finally { _running.Release(); }
    }

    private async Task<bool> RunAsync((int start, int end) window)
    {
        // Only the segments of the diarized track count, so a
        // window without speech on that track is skipped.
        List<AudioSegmentRecord> recorded;
        // A failed segment read counts as handled, so the window is consumed rather than retried.
        try { recorded = _database.Segments(Track); }
        catch (Exception) { return true; }
        var active = recorded
            .Where(s => s.EndMs > window.start && s.StartMs < window.end)
            .Select(s => new SpeakerReconciler.Span(
                "", s.StartMs, s.EndMs))
            .ToList();
        // Returning true here also advances past the window, unlike missing audio, which returns
        // false and is retried.
        if (active.Count == 0) return true;

        float[] samples;
        try { samples = _window.Samples(window.start, window.end, Track); }
        catch (Exception) { return false; }
        if (samples.Length == 0) return false;

        // The id is taken only once audio exists, so windows skipped for lack of speech use no
        // number.
        int id = _windowCounter++;
        // Diarize against a copy of the reconciler state and
        // adopt it only once the pass has completed.
        var candidate = _reconciler.Copy();
        var labeled = await _sliding.DiarizeAsync(
            window, samples, active, _established, candidate).ConfigureAwait(false);
        // Adopted even when no labels came back, since the pass itself completed.
        _reconciler = candidate;
        if (labeled.Count == 0) return true;

        try
        {
            // The stored labels for this window id are replaced, so rerunning a window does not
            // duplicate its spans.
            _database.ReplaceSpeakerSegments(id, labeled.Select(l =>
                new SpeakerSegmentRecord(
                    l.Label, l.StartMs, l.EndMs, id, 1d)));
        }
        catch (Exception) { }

        // Spans inside this window are replaced by its labels;
        // the history stays in chronological order.
        _established.RemoveAll(s =>
            s.StartMs >= window.start && s.EndMs <= window.end);
        _established.AddRange(labeled);
        // New labels are appended after the removal, so sorting restores chronological order for
        // the next window.
        _established.Sort((a, b) => a.StartMs.CompareTo(b.StartMs));

        Publish(window, labeled);
        return true;
    }

    /// <summary>
    /// Attribute the saved turns of the diarized track that
    /// overlap the window to the window's spans, split turns
    /// the spans divide between speakers, store what changed
    /// and publish it as a revision.
    /// </summary>
    private void Publish((int start, int end) window,
        List<SpeakerReconciler.Span> spans)
    {
        List<TurnRecord> turns;
        try { turns = _database.Turns(); }
        catch (Exception) { return; }
        var affected = turns
            .Where(t => t.Source == Track
                && t.EndMs > window.start && t.StartMs < window.end)
            .ToList();
        if (affected.Count == 0) return;

        // Attribute returns one turn per affected turn in the same order, which the loop below
        // relies on by index.
        var named = SlidingDiarization.Attribute(
            affected, spans, 0.2, _mode);

        // A turn whose speech the spans route to more than one
        // voice is split; its cleaned text is cleared.
        var expanded = new List<TurnRecord>();
        var changedFragmented = new List<string>();
        for (int i = 0; i < affected.Count; i++)
        {
            var attributed = named[i];
            // Words are read with a second of margin either side and then narrowed to this turn's
            // own segment.
            var spanWords = TryWords(
                attributed.StartMs - 1000, attributed.EndMs + 1000);
            var words = spanWords
                .Where(w => w.SegmentId == attributed.Id).ToList();
            var split = SlidingDiarization.Split(attributed, words, spans);
            // A turn split into fragments has its cleaned text cleared, since that text belonged
            // to the turn as a whole.
            if (split.Count > 1)
            {
                expanded.AddRange(split);
                changedFragmented.Add(attributed.Id);
            }
            else if (split[0] != affected[i])
            {
                expanded.Add(split[0]);
            }
        }
        if (expanded.Count == 0) return;
        try
        {
            _database.Upsert(expanded);
            foreach (var id in changedFragmented)
                _database.ClearCleanText(id);
        }
        catch (Exception) { }
        // The revision is published even if storing failed, so listeners see the attribution
        // regardless of the write.
        _onRevision(new Revision(expanded, [.. _reconciler.KnownSpeakers]));
    }

    /// <summary>Words around an attribution span, or none if
    /// they cannot be read.</summary>
    private List<WordRecord> TryWords(int from, int to)
    {
        try { return _database.Words(Math.Max(0, from), to); }
        catch (Exception) { return []; }
    }

    /// <summary>
    /// Diarize everything recorded so far as one window.
    /// </summary>
    public async Task DiarizeWholeAsync(int availableMs)
    {
        if (availableMs <= 0
            || !await _running.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            // Window (0, availableMs) is run once; if its audio is unavailable the meeting is
            // still marked consumed up to that length.
            if (!await RunAsync((0, availableMs)).ConfigureAwait(false))
                Log.File("diarization of the whole meeting skipped: audio unavailable");
            // Continue from what was consumed, so a later
            // AdvanceAsync extends from there instead of
            // re-diarizing the whole recording.
            _nextWindowStartMs = availableMs;
        }
        finally { _running.Release(); }
    }

    /// <summary>The reconciler's current known speakers.</summary>
    public List<string> Speakers => [.. _reconciler.KnownSpeakers];
}
