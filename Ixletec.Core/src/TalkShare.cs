namespace Ixletec.Core;

/// <summary>
/// Who spoke how much in a meeting, counted in seconds of speech: the share bar above a meeting,
/// the speaker lanes under the player, and the voices offered in "Who spoke?".
/// </summary>
public static class TalkShare
{
    /// <summary>A speaker, their part of everything said (0 to 1), and their seconds of speech.</summary>
    public sealed record Voice(string Speaker, double Share, double Seconds);

    /// <summary>Every named speaker, most talkative first.</summary>
    public static List<Voice> Of(MeetingTranscript transcript)
    {
        var seconds = transcript.Segments
            .Where(s => s.Speaker.Length > 0)
            .GroupBy(s => s.Speaker)
            .Select(g => (Speaker: g.Key, Seconds: g.Sum(s => Math.Max(0, s.End - s.Start))))
            .ToList();
        var total = seconds.Sum(v => v.Seconds);
        return seconds
            .Select(v => new Voice(v.Speaker, total > 0 ? v.Seconds / total : 0, v.Seconds))
            .OrderByDescending(v => v.Seconds)
            .ToList();
    }

    /// <summary>The speaker's longest line, to quote and to listen to; null when they said nothing.</summary>
    public static AttributedSegment? Sample(MeetingTranscript transcript, string speaker) =>
        transcript.Segments
            .Where(s => s.Speaker == speaker && s.Text.Trim().Length > 0)
            .MaxBy(s => s.End - s.Start);

    /// <summary>
    /// One lane per speaker, in the order given: the stretches they spoke, as fractions of
    /// <paramref name="span"/> seconds. Lines of the same speaker less than
    /// <paramref name="joinSeconds"/> apart are drawn as one stretch.
    /// </summary>
    public static List<List<(double Start, double End)>> Lanes(
        List<AttributedSegment> segments, List<string> speakers, double span, int joinSeconds)
    {
        var lanes = speakers.Select(_ => new List<(double Start, double End)>()).ToList();
        if (span <= 0) return lanes;
        foreach (var s in segments.OrderBy(s => s.Start))
        {
            var i = speakers.IndexOf(s.Speaker);
            if (i < 0) continue;
            var lane = lanes[i];
            var (start, end) = (Math.Clamp(s.Start / span, 0, 1), Math.Clamp(s.End / span, 0, 1));
            if (lane.Count > 0 && start - lane[^1].End <= joinSeconds / span)
                lane[^1] = (lane[^1].Start, Math.Max(lane[^1].End, end));
            else
                lane.Add((start, end));
        }
        return lanes;
    }
}
