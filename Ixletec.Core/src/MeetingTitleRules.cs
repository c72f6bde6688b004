namespace Ixletec.Core;

/// <summary>
/// Whether a title is worth showing, cleaning the answer of the model, and
/// what comes back when there is nothing to name a meeting by.
/// </summary>
public static class MeetingTitleRules
{
    /// <summary>The material limit for a local model.</summary>
    public const int LocalLimit = 8000;

    /// <summary>Titles the app gives a meeting on its own.</summary>
    public static readonly HashSet<string> Automatic = new()
    {
        "new note", "meeting", "in-person meeting", "google meet", "zoom",
        "microsoft teams", "teams", "webex", "untitled", "recovered meeting",
    };

    private static readonly string[] BrowserChrome =
    {
        "google chrome", "chromium", "microsoft edge", "brave", "safari",
        "mozilla firefox", "firefox", "arc", "vivaldi", "opera",
    };

    /// <summary>Whether a title is a placeholder rather than a name someone gave.</summary>
    public static bool IsAutomatic(string title)
    {
        // The comparison ignores case and surrounding whitespace; blank titles count as automatic.
        string t = title.Trim().ToLowerInvariant();
        if (t.Length == 0) return true;
        if (Automatic.Contains(t)) return true;
        // Prefix match catches recovered-meeting titles that have a suffix added.
        if (t.StartsWith("recovered meeting")) return true;
        // A window title naming the browser or a browser profile is not the
        // meeting's name.
        return t.Split(['-', '–', '—', '|']).Select(p => p.Trim()).Any(p => BrowserChrome.Contains(p)
            || p.StartsWith("profil ") || p.StartsWith("profile "));
    }

    /// <summary>The model's answer stripped of quotes, markup and labels;
    /// null when it is no name.</summary>
    public static string? Clean(string raw)
    {
        string title = raw.Trim();
        // Only the first non-empty line is kept; any later lines are taken as commentary.
        if (title.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() is { } first) title = first;
        char[] edges = "\"'`*#.,;: \t\r\n".ToCharArray();
        title = title.Trim(edges);
        // Labelled answers happen; the label is narration, not the name.
        foreach (var lead in new string[] { "title:", "titel:" })
            if (title.ToLowerInvariant().StartsWith(lead))
                title = title[lead.Length..];
        title = title.Trim(edges);
        // Over 80 characters is taken as no name.
        if (title.Length == 0 || title.Length > 80) return null;
        // A sentence is not a name.
        return title.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 12 ? null : title;
    }

    /// <summary>
    /// The prompt asking the model for a title, with the vocabulary's clause
    /// appended when there is one.
    /// </summary>
    public static string Instructions(TranscriptionLanguage language, Vocabulary? vocabulary = null)
    {
        string baseLine = language == TranscriptionLanguage.German
            ? "Gib dieser Besprechung einen kurzen Titel wie eine Überschrift: das Thema als eine knappe Wortgruppe, zum Beispiel „Kundenportal Login-Relaunch“, „Rechenzentrum-Migration Planung“ oder „Multi-Region Failover-Planung“. Zwei bis fünf Wörter, höchstens 40 Zeichen. Kein Doppelpunkt, kein Untertitel, keine Aufzählung. Nenne, was diese Besprechung von anderen unterscheidet: Projekt, Kunde, Produkt oder Vorhaben. Keine Zahlen, Beträge oder Bewertungen; Ergebnisse stehen in den Notizen. Allgemeine Wörter wie Besprechung, Meeting, Abstimmung oder Update reichen allein nicht. In der Sprache der Besprechung. Antworte nur mit dem Titel, ohne Anführungszeichen und ohne Punkt."
            : "Give this meeting a short headline-style title: its topic as one compact phrase in Title Case, for example \"Customer Portal Login Relaunch\", \"Data Center Migration Planning\" or \"Multi-Region Failover Planning\". Two to five words, at most 40 characters. No colon, no subtitle, no list. Name what sets this meeting apart: the project, customer, product or plan. No numbers, amounts or verdicts; results are in the notes. Generic words such as meeting, sync, catch-up or update are not enough on their own. In the language of the meeting. Answer with the title alone, no quotation marks and no full stop.";
        // The clause is only added when the vocabulary gives one for this language.
        return vocabulary?.PromptClause(language) is { } clause
            ? (baseLine + " " + clause)
            : baseLine;
    }

    /// <summary>The material the title is to be read from: the rendered notes
    /// followed by the transcript. A note with no notes to read from falls back
    /// to the transcript.</summary>
    public static string Material(string? summary, string transcript, TranscriptionLanguage language,
        int? limit = null)
    {
        // The limit applies to the transcript and the notes separately, so the whole material can
        // reach about twice the limit plus the headings.
        var material = limit is int n ? Excerpt(transcript, n) : transcript;
        if (string.IsNullOrWhiteSpace(summary)) return material;
        bool de = language == TranscriptionLanguage.German;
        // The notes are cut at the limit with no spread, so only their start is kept.
        var condensed = limit is int m ? summary!.Trim()[..Math.Min(m, summary!.Trim().Length)] : summary!.Trim();
        return (de ? "Notizen zur Besprechung:\n" : "Notes of the meeting:\n")
            + condensed
            + (de ? "\n\nTranskript der Besprechung:\n" : "\n\nTranscript of the meeting:\n")
            + material;
    }

    /// <summary>Evenly spaced pieces of a text, from its start to its end,
    /// where a meeting that has gone on for an hour is a fact of its opening
    /// and its conclusion both. Text within the limit goes through whole.</summary>
    public static string Excerpt(string text, int limit, int pieces = 4)
    {
        // With one piece or fewer, a long text is just cut at the limit.
        if (text.Length <= limit || pieces <= 1) return text[..Math.Min(limit, text.Length)];
        int size = limit / pieces;
        // The stride makes the last piece end at the text's end. For example, a text of 10000 with
        // limit 8000 gives pieces of 2000 at 0, 2666, 5332 and 7998.
        int stride = (text.Length - size) / (pieces - 1);
        // The separators are added on top of the limit.
        return string.Join("\n[…]\n", Enumerable.Range(0, pieces).Select(i =>
        {
            int offset = i * stride;
            return text[offset..Math.Min(offset + size, text.Length)];
        }));
    }

    /// <summary>Whether a meeting deserves a title to itself.</summary>
    public static bool ShouldName(int wordCount, double duration)
        => !MeetingSummaryEligibility.TooShort(wordCount, duration);

    /// <summary>A suggestion worth offering: non-empty after trimming, and not
    /// what the title already says.</summary>
    public static string? Offered(string? suggestion, string currentTitle)
    {
        var trimmed = suggestion?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        // Matching ignores case under the current culture, so a suggestion that differs from the
        // title only in case is not offered.
        return string.Equals(trimmed, currentTitle.Trim(), StringComparison.CurrentCultureIgnoreCase)
            ? null : trimmed;
    }
}
