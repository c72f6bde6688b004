using System.Text.RegularExpressions;

namespace Ixletec.Core;

/// <summary>
/// Assembles what the assistant is shown about the user's meetings: brief notes on every meeting plus whichever passages
/// scored highest against the question, under a single character budget. Pure and deterministic - there is no model involved in
/// choosing the passages.
/// </summary>
public static class MeetingLibraryContext
{
    // How many meetings contribute passages, the bounds on each meeting's summary, and the length past which a turn is trimmed.
    private const int ExcerptMeetings = 5, SummaryLimit = 700, FullSummaryLimit = 4000, LongTurn = 500;

    static readonly HashSet<string> StopWords = new()
    {
        "what", "when", "where", "which", "who", "whom", "with", "that", "this", "there", "their", "they", "have",
        "from", "about", "does", "did", "were", "been", "will", "would", "should", "could", "still", "last", "week",
        "meeting", "meetings", "summarise", "summarize", "said", "tell", "please", "anything", "was",
        // German
        "wann", "wer", "wie", "welche", "welcher", "welches", "haben", "hatte", "wurde", "wurden", "noch", "letzte",
        "letzten", "woche", "gesagt", "bitte", "über", "nicht", "eine", "einen", "einem", "einer", "diese", "dieser",
        "dass", "warte", "warten", "zusammen", "fasse"
    };

    public sealed record Entry(string Id, MeetingTranscript Transcript);

    public sealed record Built(string Text, List<string> SourceIds);

    /// <summary>A calendar period named in the question, in local time, with the label the prompt uses for it.</summary>
    public sealed record Period(DateTime Start, DateTime End, string Label)
    {
        /// <summary>
        /// Start and End are local times, so the meeting time is converted to local before
        /// comparing. End is exclusive.
        /// </summary>
        public bool Contains(DateTimeOffset date) => date.LocalDateTime >= Start && date.LocalDateTime < End;
    }

    /// <summary>The Monday of the week containing <paramref name="day"/>.</summary>
    public static DateTime WeekStart(DateTime day)
    {
        var date = day.Date;
        // DayOfWeek counts from Sunday as 0. Shifting by 6 mod 7 gives Monday 0 and Sunday 6, so a
        // Sunday maps back six days to the Monday before it.
        return date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
    }

    /// <summary>
    /// The period the question is about, when it names one. English and German; nothing else is guessed at.
    /// </summary>
    public static Period? PeriodIn(string question, DateTime? now = null)
    {
        var today = (now ?? DateTime.Now).Date;
        // The words are rejoined with single spaces and padded at both ends, so that phrase
        // matches in Any only hit whole words, and "today" does not match inside "todays".
        var text = " " + string.Join(" ", Regex.Split(question.ToLowerInvariant(), @"[^\p{L}\p{Nd}]+").Where(w => w.Length > 0)) + " ";
        bool Any(params string[] phrases) => phrases.Any(p => text.Contains(" " + p + " "));

        // The relative periods most often need the budget redistributed towards them, so these are not left to search scoring.
        if (Any("last week", "previous week", "past week", "letzte woche", "letzten woche", "letzter woche",
            "vergangene woche", "vergangenen woche", "vorige woche", "vorigen woche", "vorwoche"))
        {
            return Week(1, "last week");
        }

        if (Any("this week", "diese woche", "dieser woche", "diesen woche")) return Week(0, "this week");

        if (Any("last month", "previous month", "letzten monat", "letzter monat", "vergangenen monat",
            "vorigen monat", "letztes monat")) return Month(1, "last month");

        if (Any("this month", "diesen monat", "diesem monat")) return Month(0, "this month");

        if (Any("yesterday", "gestern")) return Day(1, "yesterday");

        if (Any("today", "heute", "heutigen")) return Day(0, "today");

        return null;

        Period Week(int back, string label)
        {
            var monday = WeekStart(today).AddDays(-7 * back);
            return new Period(monday, monday.AddDays(7), label);
        }

        Period Month(int back, string label)
        {
            // Going from the first of the month means AddMonths never has to clamp a day, such as
            // the 31st, into a shorter month.
            var first = new DateTime(today.Year, today.Month, 1).AddMonths(-back);
            return new Period(first, first.AddMonths(1), label);
        }

        Period Day(int back, string label)
        {
            var day = today.AddDays(-back);
            return new Period(day, day.AddDays(1), label);
        }
    }

    /// <summary>Builds the context block for <paramref name="question"/>.</summary>
    /// <param name="meetings">
    /// The transcripts to draw from; SourceIds are the transcript Ids, which is what gets stamped and later resolved.
    /// </param>
    /// <param name="limit">The character budget for the whole block, brief notes and passages together.</param>
    public static Built Build(string question, IEnumerable<Entry> meetings, int limit, DateTime? now = null)
    {
        var ordered = meetings.OrderByDescending(m => m.Transcript.StartedAt).ToList();
        var scope = "";
        var period = PeriodIn(question, now);
        if (period != null)
        {
            var inPeriod = ordered.Where(m => period.Contains(m.Transcript.StartedAt)).ToList();
            // End is exclusive, so one second is taken off to show the last day of the period, not
            // the day after it.
            var range = DayOf(period.Start) + " to " + DayOf(period.End.AddSeconds(-1));
            if (inPeriod.Count == 0)
            {
                // When the named period has no meetings, the overview falls back to all meetings
                // and says so, so the assistant is not handed an empty list.
                scope = $"No meetings were recorded {period.Label} ({range}). The overview below is of all meetings.\n";
            }
            else
            {
                ordered = inPeriod;
                scope = $"The question is about {period.Label} ({range}); these are the {inPeriod.Count} meetings from then.\n";
            }
        }

        var words = Terms(question);
        var ranked = ordered
            .Select(e => (Entry: e, Hits: Score(e.Transcript, words)))
            .Where(x => x.Hits > 0)
            .OrderByDescending(x => x.Hits)
            .Take(ExcerptMeetings)
            .ToList();

        var passages = "";
        var sourceIds = new List<string>();
        // Passages get at most 45% of the budget, and none at all when nothing matched; e.g. limit
        // 10000 gives 4500 characters for passages, leaving at least 5500 for the overview.
        var passageBudget = ranked.Count == 0 ? 0 : limit * 45 / 100;
        foreach (var (entry, _) in ranked)
        {
            var lines = MatchingLines(entry.Transcript, words);
            if (lines.Count == 0) continue;

            var block = $"\n### Passages from \"{entry.Transcript.Title}\" ({Day(entry.Transcript.StartedAt)})\n";
            foreach (var line in lines)
            {
                // The check counts text already accepted plus the block built so far, so a block
                // can stop partway through its lines. A line that would overflow ends the block,
                // and later lines are not tried even if they are shorter.
                if (passages.Length + block.Length + line.Length + 1 > passageBudget) break;
                block = block + line + "\n";
            }

            // A block is kept only if it fits and holds at least one line, which every line has
            // through its "] " timestamp prefix. A heading with no lines is dropped, and its
            // meeting is not listed as a source.
            if (passages.Length + block.Length <= passageBudget && block.Contains("] "))
            {
                passages += block;
                sourceIds.Add(entry.Id);
            }
        }

        var overview = "## Overview\n" + scope;
        var overviewBudget = limit - passages.Length;
        // Each meeting's summary gets an equal share of what the passages left, minus 200 for its
        // heading line, kept within 700..4000. For example, 6000 across 4 meetings gives 1300.
        // With no meetings the divisor is held at 1.
        var summaryLimit = Math.Min(FullSummaryLimit, Math.Max(SummaryLimit, overviewBudget / Math.Max(1, ordered.Count) - 200));
        foreach (var entry in ordered)
        {
            var transcript = entry.Transcript;
            var summary = MarkdownBlock.CleanedSummary(transcript.Summary ?? "");
            var plain = TranscriptExporter.PlainText(transcript);
            // With no summary, the start of the plain transcript stands in for it, at least 300
            // characters and otherwise half the summary limit.
            var notes = summary.Length == 0
                ? plain.Substring(0, Math.Min(Math.Max(300, summaryLimit / 2), plain.Length))
                : summary.Substring(0, Math.Min(summaryLimit, summary.Length));
            var note = $"\n### {transcript.Title} — {Day(transcript.StartedAt)}, {TranscriptExporter.Timestamp(transcript.Duration)}, with {string.Join(", ", transcript.Participants)}\nOpen note: {MeetingNoteLinks.Url(entry.Id).OriginalString}\n{notes}\n";
            // Meetings are newest first, so when the budget runs out the oldest notes are the ones
            // left out.
            if (overview.Length + note.Length > overviewBudget) break;
            overview += note;
        }

        return new Built(passages.Length == 0 ? overview : overview + "\n## Passages\n" + passages, sourceIds);
    }

    /// <summary>The significant words of the question: four letters or more and not a stop word.</summary>
    public static HashSet<string> Terms(string question) =>
        Regex.Split(question.ToLowerInvariant(), @"[^\p{L}\p{Nd}]+")
            .Where(w => w.Length >= 4 && !StopWords.Contains(w))
            .ToHashSet();

    /// <summary>Drops the last two letters of longer words so inflected forms still match.</summary>
    public static string Stem(string term) => term.Length < 7 ? term : term[..^2];

    static bool Names(string speaker, string term)
    {
        var lower = speaker.ToLowerInvariant();
        // A term matches the whole lowercased name or any single space-separated part of it.
        return lower == term || lower.Split(' ').Contains(term);
    }

    static int Score(MeetingTranscript t, HashSet<string> terms)
    {
        if (terms.Count == 0) return 0;
        var title = t.Title.ToLowerInvariant();
        var summary = (t.Summary ?? "").ToLowerInvariant();
        var body = string.Join(" ", t.Segments.Select(s => s.Text)).ToLowerInvariant();
        return terms.Sum(term =>
        {
            var stem = Stem(term);
            var named = t.Participants.Any(p => Names(p, term));
            // The weights are: title 3, summary 2, a participant named by the term 4, and each
            // body occurrence 1 up to a cap of 5, so a long transcript cannot win on repetition
            // alone.
            return (title.Contains(stem) ? 3 : 0) + (summary.Contains(stem) ? 2 : 0) + (named ? 4 : 0) + Math.Min(5, Count(body, stem));
        });
    }

    static int Count(string haystack, string needle)
    {
        var count = 0;
        var index = 0;
        while ((index = haystack.IndexOf(needle, index, StringComparison.Ordinal)) >= 0)
        {
            count++;
            // Searching resumes after each match, so overlapping occurrences are counted once.
            index += needle.Length;
        }
        return count;
    }

    static List<string> MatchingLines(MeetingTranscript t, HashSet<string> terms)
    {
        var stems = terms.Select(Stem).ToHashSet();
        bool Mentions(string text)
        {
            var lower = text.ToLowerInvariant();
            return stems.Any(lower.Contains);
        }

        var turns = TranscriptExporter.Turns(t.Segments);
        var matching = turns.Where(turn => Mentions(turn.Text)).ToList();
        var byName = matching.Count == 0;
        // When no turn mentions a term, the turns spoken by a person named in the question are
        // used instead.
        if (byName) matching = turns.Where(turn => terms.Any(term => Names(turn.Speaker, term))).ToList();

        return matching.Select(turn =>
        {
            var text = turn.Text;
            if (text.Length > LongTurn)
            {
                // A long turn keeps only its matching sentences. A turn found by speaker name has
                // no matching sentences, so its opening 500 characters are used instead.
                text = byName ? text.Substring(0, LongTurn) + " …" : string.Join(" … ", Sentences(text).Where(Mentions));
            }
            return $"[{TranscriptExporter.Timestamp(turn.Start)}] {turn.Speaker}: {text}";
        }).ToList();
    }

    /// <summary>Splits text into trimmed, non-empty sentences at terminal punctuation.</summary>
    static IEnumerable<string> Sentences(string text) =>
        Regex.Split(text, @"(?<=[.!?])\s+")
            .Select(s => s.Trim()).Where(s => s.Length > 0);

    static string Day(DateTimeOffset d) => DayOf(d.LocalDateTime);

    static string DayOf(DateTime d) => d.ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
}
