namespace Ixletec.Core;

/// <summary>
/// A few lines of a saved note: what the meetings list shows about one, and the
/// day a meeting belongs to.
/// </summary>
public static class NotePresentation
{
    /// <summary>A line has to say something before it can stand as a preview.</summary>
    public const int MeaningfulLength = 45;

    /// <summary>
    /// The meeting's own sentences, clipped to what one line holds.
    /// </summary>
    public static string Preview(string markdown)
    {
        // Bold, underline and code marks are removed before lengths are measured.
        var stripped = System.Text.RegularExpressions.Regex.Replace(markdown, @"\*\*|__|`", "");
        var lines = stripped.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                            .Select(l => l.Trim())
                            .Where(l => l.Length > 0).ToList();
        // Prose lines come first; only a note with none shows up to three of
        // its bullet points instead.
        var sentences = lines.Where(l => !IsHeading(l) && !IsBullet(l) && l.Length >= MeaningfulLength).ToList();
        // At most two prose lines, with a blank line between them.
        if (sentences.Count > 0) return string.Join("\n\n", sentences.Take(2));
        // Bullets under 12 characters are skipped, and each remaining bullet gets one uniform
        // marker.
        var bullets = lines.Where(IsBullet).Where(l => l.Length >= 12)
            .Select(l => "• " + l.TrimStart('-', '*', '•', ' ')).ToList();
        // A note with neither usable prose nor bullets previews as empty.
        return bullets.Count > 0 ? string.Join("\n", bullets.Take(3)) : "";
    }

    /// <summary>
    /// A meeting's day, relative when near at hand: "Today", "Yesterday", then
    /// the weekday, then the date.
    /// </summary>
    public static string DayLabel(DateTimeOffset date, DateTimeOffset? now = null)
    {
        var day = date.LocalDateTime.Date;
        // Days are counted between local calendar dates, not by 24-hour spans, so late last night
        // is Yesterday.
        int days = (((now ?? DateTimeOffset.Now).LocalDateTime.Date) - day).Days;
        if (days == 0) return "Today";
        if (days == 1) return "Yesterday";
        // Two to six days back shows the weekday; future dates and a week or more back show the
        // date.
        if (days > 1 && days < 7) return date.LocalDateTime.ToString("dddd", System.Globalization.CultureInfo.CurrentCulture);
        return date.LocalDateTime.ToString("ddd, d MMM", System.Globalization.CultureInfo.CurrentCulture);
    }

    internal static bool IsHeading(string l) => l.StartsWith("#");
    /// <summary>
    /// A bold line starting with ** would count as a bullet, but bold marks are removed first in
    /// Preview.
    /// </summary>
    internal static bool IsBullet(string l) => l.StartsWith("-") || l.StartsWith("*") || l.StartsWith("•");
}
