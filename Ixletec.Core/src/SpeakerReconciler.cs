namespace Ixletec.Core;

/// <summary>
/// One window's votes, reconciled against the speakers already known.
///
/// Every window clusters on its own, and a cluster id is local to that
/// window: what one window calls Speaker 2 is not what the previous
/// window called Speaker 2. Reconciling two sets of spans is not
/// comparing labels, it is checking which of them cover the same
/// audio and resolving each to one identity.
/// </summary>
public sealed class SpeakerReconciler
{
    /// <summary>
    /// Milliseconds of agreement required to reuse a speaker id.
    ///
    /// Two speakers take their turns close together, so a short overlap
    /// between the windows that cover both of them is common, and threading
    /// two strangers together is the same error as splitting one of them.
    /// </summary>
public int MinimumAgreementMs { get;set; }

    /// <summary>
    /// A speaker is given at most one two-digit counter. Letting a window
    /// mint them independently was how the same person came out as two.
    /// </summary>
    private readonly HashSet<string> _assigned = new();
/// <summary>
/// Starts at 1, so the first minted speaker is SPEAKER_01; Adopt only ever raises it.
/// </summary>
private int _nextNumber = 1;

    public List<string> KnownSpeakers { get; private set; } = new();
public SpeakerReconciler(int minimumAgreementMs = 1_000)
{
MinimumAgreementMs = minimumAgreementMs;
}

    /// <summary>
    /// A working copy for a speculative pass.
    ///
    /// The provisional window reconciles against what the final window has
    /// established so far without advancing the counter of the original.
    /// Reusing a label costs nothing when the final pass gives the spans
    /// different boundaries, because attribution is by overlap, not by id.
    /// </summary>
    public SpeakerReconciler Copy()
    {
        // The label set, the known list and the counter are copied, so minting in the copy leaves
        // the original's counter and lists untouched.
        var copy = new SpeakerReconciler(MinimumAgreementMs) { _nextNumber = _nextNumber, KnownSpeakers = new List<string>(KnownSpeakers) };
        copy._assigned.UnionWith(_assigned);
        return copy;
    }

    /// <summary>
    /// Relabel the spans of one window and assign new ids where a new speaker
    /// is found. <paramref name="established"/> is everything assigned so far,
    /// including the halves of this meeting decoded before.
    /// </summary>
    public List<Span> Reconcile(List<Span> window, List<Span> established)
    {
        // Labels come in order of first appearance, so new speakers are minted in the order they
        // first speak, not in dictionary order.
        var labels = OrderedLabels(window);
        if (labels.Count == 0)
{return new List<Span>();}

        // Agreement as total overlapping milliseconds, not as a vote over speech
        // time: a cluster relabelled over another speaker's frames has also
        // agreed with them there.
        var candidates = new List<(string Local, string Global, int Overlap)>();
        foreach (var local in labels)
        {
            var overlap = new Dictionary<string, int>();
            foreach (var span in window.Where(s => s.Label == local))
            {
                foreach (var prior in established)
                {
                    var shared = span.OverlapMs(prior);
                    if (shared > 0)
                    {
                        // Overlap is summed per established label across all spans of this local
                        // cluster, e.g. 600 ms plus 500 ms with SPEAKER_01 gives 1,100 ms, which
                        // passes the default 1,000.
                        overlap[prior.Label] = overlap.GetValueOrDefault(prior.Label) + shared;
                    }
                }
            }
            foreach (var (globalLabel, ms) in overlap)
            {
                if (ms >= MinimumAgreementMs)
                {
                    candidates.Add((local, globalLabel, ms));
                }
            }
        }

        // Greedy by agreement, one global id per local id and the reverse.
        var mapping = new Dictionary<string, string>();
        var taken = new HashSet<string>();
        // The ordinal tie-break on the local label keeps the result deterministic when two
        // candidates share the same overlap.
        foreach (var candidate in candidates.OrderByDescending(c => c.Overlap).ThenByDescending(c => c.Local, StringComparer.Ordinal))
        {
            // A local id keeps its strongest match, and a global id already claimed is not given
            // to a second cluster in the same window.
            if (mapping.ContainsKey(candidate.Local) || taken.Contains(candidate.Global))
{continue;}
            mapping[candidate.Local] = candidate.Global;
            taken.Add(candidate.Global);
        }
        foreach (var local in labels)
        {
            if (!mapping.ContainsKey(local))
{mapping[local] = Mint();}
        }

        // Every label in the window is in the mapping, so the fallback to the spans' own label
        // does not apply to them.
        return window.Select(s => new Span(mapping.GetValueOrDefault(s.Label, s.Label), s.StartMs, s.EndMs)).ToList();
    }

    /// <summary>
    /// Record that these ids are already in use, for the halves of the meeting
    /// decoded before, so a window cannot mint the same number again.
    /// </summary>
    public void Adopt(IEnumerable<string> labels)
    {
        foreach (var label in labels)
        {
            if (_assigned.Add(label))
            {
                KnownSpeakers.Add(label);
                // Newly adopted labels may already populate positions the
                // system would count next; advance the counter past them so
                // the next minted speaker does not collide.
                if (Number(label) is { } number)
                {
                    // Adopting SPEAKER_07 on a fresh reconciler sets the counter to 8, so the next
                    // minted label is SPEAKER_08.
                    _nextNumber = Math.Max(_nextNumber, number + 1);
                }
            }
        }
    }

    private string Mint()
    {
        var label = Name(_nextNumber++);
        _assigned.Add(label);
        KnownSpeakers.Add(label);
        return label;
    }

    private static List<string> OrderedLabels(List<Span> window)
    {
        var labels = new List<string>();
        foreach (var span in window.OrderBy(s => s.StartMs))
        {
            if (!labels.Contains(span.Label))
{labels.Add(span.Label);}
        }
        return labels;
    }

public static string Name(int number) => $"SPEAKER_{number:00}";

    internal static int? Number(string label)
    {
        // Labels with no numeric part after the last underscore give null and leave the counter
        // alone.
        var tail = label.Split('_').LastOrDefault();
        return int.TryParse(tail, out var value) ? value : null;
    }

    public readonly record struct Span(string Label, int StartMs, int EndMs)
    {
        /// <summary>
        /// Inverted spans count as zero long rather than negative.
        /// </summary>
        public int DurationMs => Math.Max(0, EndMs - StartMs);

/// <summary>
/// Touching spans share no time, so spans ending at 1,000 and starting at 1,000 overlap by 0.
/// </summary>
public int OverlapMs(Span other) => Math.Max(0, Math.Min(EndMs, other.EndMs) - Math.Max(StartMs, other.StartMs));
    }
}
