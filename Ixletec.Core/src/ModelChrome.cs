using System.Linq;
using System.Text.RegularExpressions;
using static System.StringSplitOptions;

namespace Ixletec.Core;

/// <summary>
/// Deterministic cleanup of model output: fences, a leading shape name or subject
/// line and wrapping quotes go, and the formatting touches a dictated message gets
/// are applied.
/// </summary>
public static class ModelChrome
{
    /// <summary>
    /// Every character of the set is trimmed from both ends, in any order and any number; the set
    /// is not matched as a sequence.
    /// </summary>
    private static string TrimSet(string s, string chars) => s.Trim(chars.ToCharArray());

    /// <summary>
    /// Order matters: fences go before the shape-name and subject checks, so those see the answer's
    /// real first line, and quotes go only after both are removed.
    /// </summary>
    public static string Strip(string raw)
    {
        var t = raw.Trim();

        // A fenced block around the whole answer. The markers go, the contents stay.
        if (t.StartsWith("```"))
        {
            // Only fence lines at the very start and, after trailing blank lines, at the very end
            // go; a fence line inside the block stays.
            var inner = t.Split('\n')
                .SkipWhile(l => l.StartsWith("```"))
                .Reverse()
                .SkipWhile(l => l.StartsWith("```") || l.Length == 0)
                .Reverse();
            t = string.Join("\n", inner);
        }

        // A first line that is only the name of a shape, together with the blank
        // lines after it.
        var lines = t.Split('\n').ToList();
        if (lines.Count > 0)
        {
            // "**Email**" and "# email" both reduce to "email" and match a shape name
            // case-insensitively.
            var bare = TrimSet(lines[0], " *_#`").ToLowerInvariant();
            if (Enum.GetNames<PolishInstructions.Shape>().Any(n => n.ToLowerInvariant() == bare))
            {
                lines.RemoveAt(0);
                while (lines.Count > 0 && lines[0].Trim(' ', '\t').Length == 0) lines.RemoveAt(0);
                t = string.Join("\n", lines);
            }
        }

        // A "Betreff:" or "Subject:" first line, together with the blank lines after it.
        lines = t.Split('\n').ToList();
        if (lines.Count > 0)
        {
            // Only the first line is checked; a subject line further down stays.
            var w = lines[0].ToLowerInvariant();
            if (w.StartsWith("betreff:") || w.StartsWith("subject:"))
            {
                lines.RemoveAt(0);
                while (lines.Count > 0 && lines[0].Trim(' ', '\t').Length == 0) lines.RemoveAt(0);
                t = string.Join("\n", lines);
            }
        }

        // Trimming here makes the quote check see the answer's real first and last characters.
        t = t.Trim();

        // Quote marks around the whole answer: "x", 'x', “x” and „x“ all read as a
        // wrapped message.
        if (t.Length > 1 && "\"'“„".Contains(t[0]) && "\"'”“".Contains(t[^1]))
            t = t[1..^1];

        // Trailing whitespace, including a stray "\r" from CRLF output, is removed per line so the
        // later blank-line checks see truly empty lines.
        t = string.Join("\n", t.Split('\n').Select(l => Regex.Replace(l, @"\s+$", "")));

        // The chat-line join runs before the salutation step, otherwise "Hi," would first be given
        // a blank line and be kept as a salutation.
        t = ChatLineAfterBareGreeting(t.Trim());
        t = BlankLineAfterSalutation(t);
        t = SignOffBlock(t);
        t = SplitLongParagraphs(t);
        // Runs after the splitting steps so the body index found here is the same one the final
        // capitalisation skips.
        t = LowercaseGermanBodyStart(t);
        t = RoundBullets(t);
        t = NumberOrdinalBullets(t);
        t = CurrencySymbol(t);
        // Capitalisation comes last, so bullets numbered or rebuilt above are capitalised too.
        return CapitaliseLineStarts(t);
    }

    /// <summary>
    /// A currency name right after an amount to its symbol: "30 Euro" becomes
    /// "30 €", "30 Dollar" "30 $", "15.50 USD" "15.50 $". Only after a digit, so
    /// "ein Euro" stays a word.
    /// </summary>
    internal static string CurrencySymbol(string text)
    {
        // The space before the name is optional, so "30EUR" also becomes "30 €"; \b keeps "Europa"
        // unchanged.
        var euro = Regex.Replace(text, @"(?<=[0-9])\s*(Euro|euros|EUR)\b", " €");
        // "$$" is the replacement escape for a literal "$"; a single "$" would start a group
        // reference.
        return Regex.Replace(euro, @"(?<=[0-9])\s*(Dollar|dollars|USD)\b", " $$");
    }

    /// <summary>
    /// Upper-cases the first letter of a line that starts a sentence: the first
    /// line, a line after a blank line, and any bullet ("• ", "- ", "* ") or
    /// numbered item. The body line after a salutation keeps its case. A first
    /// word that looks like code (containing "(", "_", "=", "/" or "`") or an
    /// abbreviation with inner full stops is left as it is.
    /// </summary>
    internal static string CapitaliseLineStarts(string text)
    {
        var lines = text.Split('\n');
        var salutationBody = SalutationBodyIndex(lines);
        for (var i = 0; i < lines.Length; i++)
        {
            // The body line after a salutation keeps its case so that LowercaseGermanBodyStart's
            // lowering survives.
            if (i == salutationBody) continue;
            var line = lines[i];
            var indent = line.Length - line.TrimStart(' ', '\t').Length;
            var lead = line[indent..];
            if (lead.Length == 0) continue;

            var bullet = "";
            // No break: only one marker can match, since each starts with a different character.
            foreach (var marker in new[] { "• ", "- ", "* " })
                if (lead.StartsWith(marker)) { bullet = marker; lead = lead[marker.Length..]; }
            if (bullet.Length == 0)
            {
                var m = NumberMarker.Match(lead);
                if (m.Success) { bullet = m.Value; lead = lead[m.Length..]; }
            }

            // A plain line directly under non-blank text continues a paragraph and is not a
            // sentence start; bullets always are.
            if (i > 0 && lines[i - 1].Trim(' ', '\t').Length != 0 && bullet.Length == 0) continue;
            var word = new string(lead.TakeWhile(c => !char.IsWhiteSpace(c)).ToArray());
            if (word.Any(c => "(_=/`".Contains(c))) continue;
            // An initial with full stops ("J. R. R.") is a name, not a sentence start.
            if (word.Length > 0 && word[..^1].Contains('.')) continue;
            // Only lower-case starts change, so digits, symbols and capitals are left alone.
            if (lead.Length == 0 || !char.IsLower(lead[0])) continue;
            lines[i] = indent == 0
                ? bullet + char.ToUpper(lead[0]) + lead[1..]
                : line[..indent] + bullet + char.ToUpper(lead[0]) + lead[1..];
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Index of the body line when the first line is a short salutation ending in
    /// "," followed by a blank line. Null for any other text.
    /// </summary>
    private static int? SalutationBodyIndex(string[] lines)
    {
        if (lines.Length < 3) return null;
        var first = lines[0].Trim(' ', '\t');
        // The 40-character limit keeps a long first sentence ending in a comma from being read as
        // a salutation.
        if (!first.EndsWith(",") || first.Length > 40 || lines[1].Trim(' ', '\t').Length != 0) return null;
        for (var j = 2; j < lines.Length; j++)
            if (lines[j].Trim(' ', '\t').Length > 0) return j;
        return null;
    }

    /// <summary>
    /// After a salutation ending in a comma, a German body starts in lower case:
    /// when its first word is one of <see cref="NeverNouns"/>, that word's first
    /// letter is lowered. Any other first word, which may be a noun, keeps its case.
    /// </summary>
    internal static string LowercaseGermanBodyStart(string text)
    {
        var lines = text.Split('\n');
        var bodyIndex = SalutationBodyIndex(lines);
        if (bodyIndex is not int i) return text;
        var line = lines[i];
        var indent = line.Length - line.TrimStart(' ').Length;
        var lead = line[indent..];
        // RemoveEmptyEntries handles runs of spaces; an all-space line yields null and the text is
        // returned.
        var first = lead.Split(' ', 2, RemoveEmptyEntries).FirstOrDefault();
        if (first is null) return text;
        var word = TrimSet(first, ":,.");
        if (!NeverNouns.Contains(word.ToLowerInvariant())) return text;
        // Only the first letter changes: lead[1..] keeps the rest, including any trailing
        // punctuation removed from the lookup word.
        lines[i] = line[..indent] + word[..1].ToLowerInvariant() + lead[1..];
        return string.Join("\n", lines);
    }

    /// <summary>
    /// List items marked with "- ", "* ", dashes or a middle dot get the app's
    /// bullet, "•".
    /// </summary>
    internal static string RoundBullets(string text) => string.Join("\n", text.Split('\n').Select(line =>
    {
        var indent = line.Length - line.TrimStart(' ', '\t').Length;
        var lead = line[indent..];
        foreach (var dash in new[] { "- ", "* ", "– ", "— ", "· " })
            if (lead.StartsWith(dash)) return line[..indent] + "• " + lead[dash.Length..];
        return line;
    }));

    /// <summary>
    /// Bullets that count through a list with spelled-out ordinals ("• first, …",
    /// "• zweitens …") become a numbered list "1. …", "2. …". Only when there are
    /// two to six bullets and each one, after an optional "and"/"then", opens on
    /// the ordinal of its own position; otherwise the text stays as it is.
    /// </summary>
    internal static string NumberOrdinalBullets(string text)
    {
        var lines = text.Split('\n');
        var items = Enumerable.Range(0, lines.Length)
            .Where(i => lines[i].StartsWith("• ")).ToList();
        // More bullets than ordinal rows cannot be numbered, so seven or more leave the text
        // unchanged.
        if (items.Count < 2 || items.Count > Ordinals.Length) return text;
        var words = new List<string>();
        for (var k = 0; k < items.Count; k++)
        {
            var item = lines[items[k]][2..];
            foreach (var lead in new[] { "and ", "und ", "then ", "dann " })
                if (item.ToLowerInvariant().StartsWith(lead)) item = item[lead.Length..];
            var word = new string(item.TakeWhile(char.IsLetter).ToArray());
            // Items are checked against their own position, so "second, first" or a skipped
            // ordinal leaves the whole list unchanged.
            if (!Ordinals[k].Contains(word.ToLowerInvariant())) return text;
            item = item[word.Length..];
            var rest = new string(item.SkipWhile(c => c is ' ' or ',' or ':').ToArray());
            // A bullet holding only the ordinal has nothing to number, so the list is left
            // unchanged.
            if (rest.Length == 0) return text;
            words.Add(char.ToUpper(rest[0]) + rest[1..]);
        }
        for (var k = 0; k < items.Count; k++)
            lines[items[k]] = $"{k + 1}. {words[k]}";
        return string.Join("\n", lines);
    }

    // Accepted counter words per list position.
    internal static readonly string[][] Ordinals =
    {
        new[] { "first", "firstly", "erstens" },
        new[] { "second", "secondly", "zweitens" },
        new[] { "third", "thirdly", "drittens" },
        new[] { "fourth", "fourthly", "viertens" },
        new[] { "fifth", "fifthly", "fünftens" },
        new[] { "sixth", "sechstens" },
    };

    // A sentence end followed by whitespace and a capital letter or an opening quote.
    private static readonly Regex SentenceBreak =
        new(@"(?<=(?:\p{L}{2}|[€%)""“”»])[.!?])\s+(?=[\p{Lu}„""])");

    /// <summary>
    /// A paragraph of five or more sentences is broken into blank-line separated
    /// paragraphs of at most four sentences each, spread as evenly as possible.
    /// Paragraphs that already hold line breaks, bullets, numbered items or
    /// inline code are left alone.
    /// </summary>
    internal static string SplitLongParagraphs(string text) =>
        string.Join("\n\n", text.Split("\n\n").Select(paragraph =>
        {
            // NumberMarker is anchored at the start, so only a paragraph opening with "1. " or "2)
            // " counts as numbered.
            if (paragraph.Contains('\n') || paragraph.StartsWith("• ") || NumberMarker.IsMatch(paragraph) || paragraph.Contains('`'))
                return paragraph;
            var segments = SentenceBreak.Replace(paragraph, "\n").Split('\n');
            if (segments.Length < 5) return paragraph;
            // Rounding up gives at most four sentences per group: 9 sentences give 3 groups of 3,
            // 10 give groups of 4, 3 and 3.
            var groups = (segments.Length + 3) / 4;
            var parts = new List<string>();
            var start = 0;
            for (var g = 0; g < groups; g++)
            {
                // The first remainder groups get one extra sentence: 10 over 3 groups gives 4, 3,
                // 3.
                var size = segments.Length / groups + (g < segments.Length % groups ? 1 : 0);
                parts.Add(string.Join(" ", segments[start..(start + size)]));
                start += size;
            }
            return string.Join("\n\n", parts);
        }));

    /// <summary>
    /// German words that open a body in lower case after a salutation: pronouns,
    /// articles, adverbs, verbs and the like - never nouns.
    /// </summary>
    internal static readonly HashSet<string> NeverNouns = new()
    {
        "kurze", "kurzes", "kurzer", "nur",
        "ich", "wir", "das", "die", "der", "den", "dem", "hier", "anbei",
        "danke", "vielen", "bitte", "wegen", "bezüglich",
        "heute", "morgen", "gestern", "wollte", "wollt", "kannst", "könntest", "hättest", "hast",
        "gibt", "es", "mir", "mich", "wie", "wann", "warum", "ob",
        "damit", "falls", "sobald", "leider", "gerne", "gern", "sorry",
        "schnelle", "schnelles", "wichtig", "wichtige",
    };

    /// <summary>
    /// A message of exactly two lines whose first line is a bare greeting with a
    /// comma ("Hi,", "Moin,") becomes one chat line: "Hi, see you at six".
    /// </summary>
    internal static string ChatLineAfterBareGreeting(string text)
    {
        // Blank lines are dropped before counting, so "Hi,", a blank line and a body still make
        // two lines.
        var lines = text.Split('\n').Select(l => l.Trim(' ', '\t')).Where(l => l.Length > 0).ToList();
        if (lines.Count != 2 || !lines[0].EndsWith(",")) return text;
        if (!BareGreetings.Contains(lines[0][..^1].ToLowerInvariant())) return text;
        var second = lines[1];
        // A second line that is a bullet, a numbered item or a sign-off stays on its own line.
        var bare = TrimSet(second, " ,.!").ToLowerInvariant();
        if (second.StartsWith("• ") || NumberMarker.IsMatch(second) ||
            GermanSignOffs.Contains(bare) || EnglishSignOffs.Contains(bare)) return text;
        return lines[0] + " " + second;
    }

    /// <summary>
    /// A short salutation line ending in a comma ("Hallo Anna,", "Dear team,")
    /// directly followed by the body gets a blank line after it. Greetings on the
    /// same line as the body, and salutations already followed by a blank line,
    /// are untouched.
    /// </summary>
    internal static string BlankLineAfterSalutation(string text)
    {
        var lines = text.Split('\n').ToList();
        if (lines.Count < 2) return text;
        var first = lines[0].Trim(' ', '\t');
        // A salutation that already has a blank line after it is skipped, so running this twice
        // adds only one.
        if (!first.EndsWith(",") || first.Length > 40 || lines[1].Trim(' ', '\t').Length == 0) return text;
        var words = first[..^1].Split(' ', RemoveEmptyEntries);
        // At most three words: "Hallo Anna Maria," qualifies, while a longer opener such as "Sehr
        // geehrte Frau Dr. Weber," is left alone.
        if (words.Length > 3 || words.Length == 0 ||
            !SalutationOpeners.Contains(words[0].ToLowerInvariant())) return text;
        lines[0] = first;
        lines.Insert(1, "");
        return string.Join("\n", lines);
    }

    private static readonly string[] SalutationOpeners =
        { "hallo", "hi", "hey", "moin", "servus", "liebe", "lieber", "guten", "sehr", "dear", "hello" };

    /// <summary>One to three words, each starting with a capital letter.</summary>
    private static bool IsCapitalisedName(string name, out string[] words)
    {
        words = name.Split(' ', RemoveEmptyEntries);
        // An empty name gives no words and fails the length check before w[0] is read.
        return words.Length is >= 1 and <= 3 && words.All(w => char.IsUpper(w[0]));
    }

    /// <summary>
    /// A sign-off on the last line or the one directly above it opens a block:
    /// a blank line goes in front unless one is there already. A German sign-off
    /// loses its trailing punctuation, an English one ending in a full stop gets a
    /// comma instead, and a name after it loses its full stop.
    /// </summary>
    internal static string SignOffBlock(string text)
    {
        static string Bare(string l) => TrimSet(l, " ,.!").ToLowerInvariant();
        var lines = text.Split('\n').ToList();
        // The second-to-last line is tried first, so a sign-off followed by a name wins over a
        // name that happens to match. Index 0 is excluded so lines[i - 1] always exists.
        int? index = new[] { lines.Count - 2, lines.Count - 1 }
            .Where(i => i >= 1 && (GermanSignOffs.Contains(Bare(lines[i])) || EnglishSignOffs.Contains(Bare(lines[i]))))
            .Select(i => (int?)i)
            .FirstOrDefault();
        if (index is not int i) return text;

        // "Viele Grüße" stands without punctuation; "Best regards." ends in a comma.
        var line = lines[i].Trim(' ', '\t');
        if (GermanSignOffs.Contains(Bare(line)))
            line = TrimSet(line, " ,.!");
        else if (line.EndsWith("."))
            line = line[..^1] + ",";
        lines[i] = line;

        // A name after the sign-off drops its full stop.
        if (i + 1 < lines.Count)
        {
            var after = lines[i + 1].Trim(' ', '\t');
            if (after.EndsWith(".") && IsCapitalisedName(after, out _))
                lines[i + 1] = after[..^1];
        }

        // The blank line is inserted last, so indexes i and i + 1 used above still point at the
        // sign-off and the name.
        if (lines[i - 1].Trim(' ', '\t').Length > 0) lines.Insert(i, "");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// When the dictation ends on a sign-off but the answer adds a capitalised
    /// name on the line after its own sign-off, that name was not dictated and the
    /// line goes: an unknown name is worse than none.
    /// </summary>
    public static string DropUndictatedClosingName(string text, string dictation)
    {
        var spoken = TrimSet(dictation.ToLowerInvariant(), " ,.!\n");
        var signOffs = GermanSignOffs.Union(EnglishSignOffs).ToHashSet();
        // Matching a whole word at the end keeps "the best" from counting while "thanks, best"
        // does.
        if (!signOffs.Any(s => spoken == s || spoken.EndsWith(" " + s))) return text;
        var lines = text.Split('\n').ToList();
        while (lines.Count > 0 && lines[^1].Trim(' ', '\t').Length == 0) lines.RemoveAt(lines.Count - 1);
        if (lines.Count < 2) return text;
        var last = TrimSet(lines[^1], " ,.!\n");
        if (!signOffs.Contains(TrimSet(lines[^2], " ,.!\n").ToLowerInvariant()) ||
            !IsCapitalisedName(last, out _) || signOffs.Contains(last.ToLowerInvariant())) return text;
        lines.RemoveAt(lines.Count - 1);
        return string.Join("\n", lines);
    }

    private static readonly Regex NumberMarker = new(@"^[0-9]+[.)] ");

    private static readonly HashSet<string> BareGreetings = new()
    {
        "hi", "hey", "hallo", "hello", "moin", "servus",
        "hallo zusammen", "hi zusammen", "hey zusammen", "hi all", "hi everyone",
    };

    internal static readonly HashSet<string> GermanSignOffs = new()
    {
        "viele grüße", "beste grüße", "liebe grüße", "herzliche grüße", "schöne grüße",
        "freundliche grüße", "mit freundlichen grüßen", "mit besten grüßen", "viele liebe grüße",
        "gruß", "grüße", "lg", "vg",
    };

    internal static readonly HashSet<string> EnglishSignOffs = new()
    {
        "best", "best regards", "kind regards", "regards", "warm regards", "cheers",
        "best wishes", "all the best", "sincerely", "yours sincerely", "many thanks",
    };
}
