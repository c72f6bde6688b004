namespace Ixletec.Core;

/// <summary>
/// The meeting figures on the statistics page, counted from the transcripts kept on this PC.
/// </summary>
public static class MeetingStats
{
    /// <param name="YourShare">Part of everything said that the person using this said; null when
    /// nothing was said.</param>
    public sealed record Totals(int Meetings, double Seconds, double AverageSeconds, double? YourShare);

    public sealed record DayTotal(DateTime Day, int Meetings, double Seconds);

    /// <param name="App">Null for meetings recorded before the app was noted.</param>
    public sealed record AppTotal(string? App, int Meetings, double Seconds);

    /// <summary>The meetings started at or after <paramref name="since"/>; all of them without it.</summary>
    private static List<MeetingTranscript> Since(IEnumerable<MeetingTranscript> meetings, DateTimeOffset? since) =>
        meetings.Where(m => since is null || m.StartedAt >= since).ToList();

    public static Totals Summary(List<MeetingTranscript> meetings, DateTimeOffset? since, string localUserName)
    {
        var counted = Since(meetings, since);
        var seconds = counted.Sum(m => m.Duration);
        var spoken = counted.SelectMany(m => m.Segments).Where(s => s.End > s.Start).ToList();
        var talk = spoken.Sum(s => s.End - s.Start);
        var yours = spoken.Where(s => s.Speaker == localUserName).Sum(s => s.End - s.Start);
        return new Totals(counted.Count, seconds, counted.Count == 0 ? 0 : seconds / counted.Count,
            talk > 0 ? yours / talk : null);
    }

    /// <summary>
    /// Meetings per local day over the last <paramref name="days"/> days, oldest first, with the
    /// days without one included.
    /// </summary>
    public static List<DayTotal> PerDay(List<MeetingTranscript> meetings, int days) =>
        Enumerable.Range(0, days).Reverse()
            .Select(offset =>
            {
                var day = DateTime.Today.AddDays(-offset);
                var on = meetings.Where(m => m.StartedAt.LocalDateTime.Date == day).ToList();
                return new DayTotal(day, on.Count, on.Sum(m => m.Duration));
            })
            .ToList();

    /// <summary>Meetings and their time per call app, the longest first.</summary>
    public static List<AppTotal> ByApp(List<MeetingTranscript> meetings, DateTimeOffset? since) =>
        Since(meetings, since)
            .GroupBy(m => string.IsNullOrEmpty(m.App) ? null : m.App)
            .Select(g => new AppTotal(g.Key, g.Count(), g.Sum(m => m.Duration)))
            .OrderByDescending(a => a.Seconds)
            .ToList();
}
