namespace Ixletec.Core;

/// <summary>
/// Overlap and separation checks over a meeting's turns.
/// </summary>
public static class MeetingInsight
{
    /// <summary>Two turns must overlap by at least this much; under it,
    /// turn-boundary timing noise, not real simultaneous speech.</summary>
    public const int OverlapMs = 400;

    /// <summary>Ids of the turns that overlap another turn by at least
    /// <see cref="OverlapMs"/>, unless both are the same speaker on the same
    /// track.</summary>
    public static HashSet<string> Overlapping(List<TurnRecord> turns)
    {
        var overlapping = new HashSet<string>();
        var ordered = turns.OrderBy(t => t.StartMs).ToList();
        for (int i = 0; i < ordered.Count; i++)
        {
            // ordered is by StartMs, so every later turn starts at or after this
            // one and the scan can stop once no turn can still overlap.
            for (int j = i + 1; j < ordered.Count; j++)
            {
                var a = ordered[i];
                var b = ordered[j];
                if (b.StartMs >= a.EndMs) break;
                // Because b starts no earlier than a, the overlap runs from b's start to whichever
                // ends first.
                int overlapMs = Math.Min(a.EndMs, b.EndMs) - b.StartMs;
                if (overlapMs < OverlapMs) continue;
                // The same speaker on the same track is not two people talking
                // at once.
                if (a.Source == b.Source && a.SpeakerId == b.SpeakerId) continue;
                // Both turns are marked, and one turn may be marked by several partners.
                overlapping.Add(a.Id);
                overlapping.Add(b.Id);
            }
        }
        return overlapping;
    }

    /// <summary>
    /// The meeting has been running longer than a short introduction would need
    /// and still every identified voice carries the same label. That is the
    /// engine's one-toned result rather than a quiet room with nobody else in
    /// it.
    /// </summary>
    public static bool SeparationLooksStuck(List<TurnRecord> turns, MeetingMode mode, double elapsed)
    {
        // Only in-person meetings are checked; in other modes a single voice is expected.
        if (mode != MeetingMode.InPerson) return false;
        if (elapsed < 180) return false;
        var identified = turns.Where(t => t.SpeakerId != "PENDING").ToList();
        // Needs at least 6 identified turns after 180 s so that a short opening does not count as
        // stuck.
        return identified.Count >= 6 && identified.Select(t => t.SpeakerId).Distinct().Count() <= 1;
    }
}
