namespace Ixletec.Core;

/// <summary>
/// Running speaker identity over overlapping windows of the whole meeting.
///
/// A clustering speaks only for the audio it was given. Windows anchored to
/// one coordinate space from the start overlap, so the speakers of each new
/// window can be reconciled with those of the windows before it.
/// </summary>
public sealed class SlidingDiarization
{
    private readonly MeetingConfiguration _config;
    private readonly IWindowDiarizer _diarizer;

    public SlidingDiarization(IWindowDiarizer diarizer, MeetingConfiguration? config = null)
    {
        _diarizer = diarizer;
        _config = config ?? MeetingConfiguration.Default;
    }

    public int WindowMs => (int)(_config.DiarizationWindowSeconds * 1000);
public int OverlapMs => (int)(_config.DiarizationOverlapSeconds * 1000);
/// <summary>
/// Clamped to at least 1 so an overlap equal to or longer than the window cannot stall the loop in
/// Windows.
/// </summary>
public int StrideMs => Math.Max(1, WindowMs - OverlapMs);

    /// <summary>
    /// Absolute boundaries of the windows that start at or after
    /// <paramref name="fromMs"/>. A full window is emitted only once enough
    /// audio is available for it; the tail waits for
    /// <paramref name="includePartial"/>.
    /// </summary>
    public List<(int StartMs, int EndMs)> Windows(int fromMs, int availableMs, bool includePartial = false)
    {
        var result = new List<(int, int)>();
        // Window starts stay on fromMs plus multiples of the stride, e.g. a 30 s window with 5 s
        // overlap gives starts at 0, 25,000 and 50,000 ms.
        for (var start = Math.Max(0, fromMs); start < availableMs; start += StrideMs)
        {
            var end = start + WindowMs;
            if (end <= availableMs)
            {
                result.Add((start, end));
            }
            else if (includePartial && availableMs - start >= (int)(_config.MinSegmentSeconds * 1000))
            {
                result.Add((start, availableMs));
            }
            // Stop after the first window that runs past the audio; later starts would only be
            // shorter tails.
            if (end > availableMs)
            {break;}
        }
        return result;
    }

    /// <summary>
    /// Diarize one window and reconcile it against the meeting so far.
    /// <paramref name="speechSpans"/> is absolute; the returned spans are too.
    /// </summary>
    public async Task<List<SpeakerReconciler.Span>> DiarizeAsync(
        (int StartMs, int EndMs) window,
        float[] samples,
        List<SpeakerReconciler.Span> speechSpans,
        List<SpeakerReconciler.Span> established,
        SpeakerReconciler reconciler,
        double sampleRate = 16_000d,
        CancellationToken ct = default)
    {
        // Speech spans that only partly lie inside the window are kept whole; any span that
        // touches the window counts.
        var inWindow = speechSpans.Where(s => s.EndMs > window.StartMs && s.StartMs < window.EndMs).ToList();
        if (inWindow.Count == 0)
{return new List<SpeakerReconciler.Span>();}

        var local = await _diarizer.ClusterAsync(samples, window.StartMs, inWindow, sampleRate, ct).ConfigureAwait(false);
        if (local.Count == 0)
{return new List<SpeakerReconciler.Span>();}

        var overlapStart = window.StartMs;
        // Only spans in the leading overlap are passed as priors, since earlier windows have no
        // audio after that point; a window shorter than the overlap is clamped to its own end.
        var overlapEnd = Math.Min(window.StartMs + OverlapMs, window.EndMs);
        var priors = established.Where(s => s.EndMs > overlapStart && s.StartMs < overlapEnd).ToList();
        return reconciler.Reconcile(local, priors);
    }

    /// <summary>
    /// Relabel turns that came from the diarized track by overlap with the
    /// spans that cover them, each to the speaker it overlaps most.
    ///
    /// A turn whose best speaker covers less than
    /// <paramref name="minimumOverlap"/> of it is left pending rather than
    /// labelled wrong: an unknown speaker is a gap, a wrong one is a false
    /// statement.
    /// </summary>
    public static List<TurnRecord> Attribute(
        IEnumerable<TurnRecord> turns,
        List<SpeakerReconciler.Span> spans,
        double minimumOverlap = 0.2,
        MeetingMode mode = MeetingMode.Online)
        => turns.Select(turn =>
        {
            // Turns from other tracks keep their speaker untouched.
            if (turn.Source != MeetingModes.DiarizedTrack(mode))
{return turn;}

            var votes = new Dictionary<string, int>();
            foreach (var span in spans)
            {
                var shared = Math.Max(0, Math.Min(span.EndMs, turn.EndMs) - Math.Max(span.StartMs, turn.StartMs));
                if (shared > 0)
                {
                    votes[span.Label] = votes.GetValueOrDefault(span.Label) + shared;
                }
            }
            (string Label, int Overlap)? best = null;
            foreach (var (label, overlap) in votes)
            {
                // On a tie the first label seen in dictionary order keeps the vote.
                if (overlap > (best?.Overlap ?? 0))
                {
                    best = (label, overlap);
                }
            }

            // At least 1 ms, so a zero-length turn cannot divide by zero.
            var duration = Math.Max(1, turn.EndMs - turn.StartMs);
            // With the default 0.2, a 5,000 ms turn needs at least 1,000 ms under one speaker to
            // be labelled.
            if (best is not { } found || (double)found.Overlap / duration < minimumOverlap)
            {
                return turn with { SpeakerId = "PENDING", Attribution = AttributionSource.Unknown, State = TurnState.Provisional };
            }

            return turn with { SpeakerId = found.Label, Attribution = AttributionSource.VoiceSeparation, State = TurnState.Final };
        }).ToList();

    /// <summary>
    /// Split one turn at boundaries where the overlapping speaker changes.
    ///
    /// Splitting on time would cut a sentence in two; words are assigned by
    /// their own overlap and split where that changes, so no word is divided.
    ///
    /// A run shorter than <paramref name="minimumWords"/> words or
    /// <paramref name="minimumMs"/> is a brief interjection: it is absorbed by
    /// a neighbouring run rather than made a turn of its own.
    /// </summary>
    public static List<TurnRecord> Split(
        TurnRecord turn,
        List<WordRecord> words,
        List<SpeakerReconciler.Span> spans,
        int minimumMs = 1_200,
        int minimumWords = 3)
    {
        if (turn.SpeakerId == "PENDING")
{return new List<TurnRecord> { turn };}
        // Fewer than two minimum runs of words cannot yield two valid turns, so the turn is left
        // whole.
        if (words.Count < minimumWords * 2)
{return new List<TurnRecord> { turn };}

        var ordered = words.OrderBy(w => w.StartMs).ThenBy(w => w.Position).ToList();

        // The speaker whose span overlaps the word most; failing that, the
        // span that holds the word's midpoint, if any.
        string? SpeakerAt(WordRecord word)
        {
            (string Label, int Overlap)? best = null;
            foreach (var span in spans)
            {
                // Not clamped at zero here; a negative value fails the positive check just after.
                var shared = Math.Min(span.EndMs, word.EndMs) - Math.Max(span.StartMs, word.StartMs);
                if (shared > 0 && shared > (best?.Overlap ?? 0))
{best = (span.Label, shared);}
            }
            if (best is { } found)
{return found.Label;}

            var midpoint = (word.StartMs + word.EndMs) / 2;
            // With no match, FirstOrDefault gives a default Span whose Label is null, which marks
            // the word as uncovered.
            return spans.FirstOrDefault(s => s.StartMs <= midpoint && midpoint < s.EndMs).Label;
        }

        var labels = ordered.Select(SpeakerAt).ToArray();

        // Words with no covering span take the last speaker heard, so a
        // pause between two speakers does not invent a boundary. Words with
        // nothing heard before them take the next speaker heard, or the
        // turn's own speaker.
        string? carried = null;
        for (var i = 0; i < labels.Length; i++)
        {
            if (labels[i] is not null)
            {
                carried = labels[i];
            }
            else
            {
                labels[i] = carried;
            }
        }
        string? lookahead = null;
        for (var i = labels.Length - 1; i >= 0; i--)
        {
            if (labels[i] is not null)
            {
                lookahead = labels[i];
            }
            else
            {
                // After both passes a word is null only if no word in the turn was covered, and
                // then it takes the turn's speaker.
                labels[i] = lookahead ?? turn.SpeakerId;
            }
        }

        var runs = new List<(string Speaker, int From, int To)>();
        for (var i = 0; i < labels.Length; i++)
        {
            var speaker = labels[i] ?? turn.SpeakerId;
            if (runs.Count > 0 && runs[^1].Speaker == speaker)
            {
                runs[^1] = (speaker, runs[^1].From, i);
                continue;
            }
            runs.Add((speaker, i, i));
        }

        // A run that cannot carry a sentence is an interjection. Absorb the
        // shortest such run first and recount, until every run is long enough.
        bool TooShort((string Speaker, int From, int To) run) =>
            run.To - run.From + 1 < minimumWords || ordered[run.To].EndMs - ordered[run.From].StartMs < minimumMs;

        while (runs.Count > 1)
        {
            // The shortest run that is too short, by word count; runs long enough rank as
            // int.MaxValue, so MinBy ends on a long-enough run only once none is too short.
            var index = Enumerable.Range(0, runs.Count).MinBy(i => TooShort(runs[i]) ? runs[i].To - runs[i].From + 1 : int.MaxValue);
            if (!TooShort(runs[index]))
            {
                break;
            }
            // The first run is merged into the next; any other into the one before it, which keeps
            // its own speaker.
            var into = index == 0 ? 1 : index - 1;
            runs[into] = (runs[into].Speaker, Math.Min(runs[into].From, runs[index].From), Math.Max(runs[into].To, runs[index].To));
            runs.RemoveAt(index);

            // Absorbing one run can make two neighbours one run.
            var merged = new List<(string Speaker, int From, int To)>();
            foreach (var run in runs)
            {
                if (merged.Count > 0 && merged[^1].Speaker == run.Speaker)
                {
                    merged[^1] = (run.Speaker, merged[^1].From, run.To);
                }
                else
                {
                    merged.Add(run);
                }
            }
            runs = merged;
        }

        if (runs.Count <= 1)
{return new List<TurnRecord> { turn with { SpeakerId = runs.FirstOrDefault().Speaker ?? turn.SpeakerId } };}

        return runs.Select((run, number) =>
        {
            var group = ordered.GetRange(run.From, run.To - run.From + 1);
            return new TurnRecord
            {
                Id = number == 0 ? turn.Id : $"{turn.Id}~{number}",
                Source = turn.Source,
                SpeakerId = run.Speaker,
                StartMs = group[0].StartMs,
                EndMs = group[^1].EndMs,
                RawText = string.Join(" ", group.Select(w => w.Text)),
                State = TurnState.Final,
                Attribution = AttributionSource.VoiceSeparation
            };
        }).ToList();
    }
}
