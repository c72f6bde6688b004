namespace Ixletec.Core;

/// <summary>
/// A tiny, dependency-free markdown tokenizer for the building blocks that the
/// endpoint templates actually use.
/// </summary>
public abstract record MarkdownBlock
{
    /// <summary>
    /// Prefix that marks a bullet item as a sub-point. A bullet gets it when its line is
    /// indented by a tab or at least two spaces and follows another item of the same list.
    /// An interior tab, as in an action's "task<tab>assignee<tab>deadline" columns,
    /// stays text.
    /// </summary>
    public const string SubItemMarker = "\t";

    public static List<MarkdownBlock> Parse(string markdown)
    {
        List<MarkdownBlock> blocks = [];
        List<string> bullets = [];
        List<string> paragraph = [];

        void FlushBullets()
        {
            if (bullets.Count > 0)
            {
                blocks.Add(new Bullet(bullets));
                // This assigns a new list instead of clearing the old one, because the Bullet just
                // added keeps a reference to it.
                bullets = [];
            }
        }

        void FlushParagraph()
        {
            if (paragraph.Count > 0)
            {
                // A paragraph's source lines are joined with single spaces into one line.
                blocks.Add(new Paragraph(string.Join(" ", paragraph)));
                // This also starts a new list rather than clearing, to match FlushBullets.
                paragraph = [];
            }
        }

        // Only "\r\n" is normalized. A lone '\r' stays in the text.
        foreach (string raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            string line = raw.Trim(' ', '\t');
            if (line.Length == 0)
            {
                FlushBullets();
                FlushParagraph();
                continue;
            }

            if (line.StartsWith("#"))
            {
                FlushBullets();
                FlushParagraph();
                // The level counts every leading '#', so "#Title" without a space is also a
                // heading. A line of only '#' characters adds no block but still ends the current
                // list and paragraph.
                int level = line.TakeWhile(c => c == '#').Count();
                string text = line.TrimStart('#').Trim(' ', '\t');
                if (text.Length > 0)
                {
                    blocks.Add(new Heading(level, text));
                }
                continue;
            }

            // A marker needs its following space, so "-5" or "**bold**" stays paragraph text.
            string? bullet = new[] { "- ", "* ", "+ " }.FirstOrDefault(line.StartsWith);
            if (bullet != null)
            {
                FlushParagraph();
                string rest = line[bullet.Length..].Trim(' ', '\t');
                // The indent is read from the raw line because the trimmed line has already lost
                // it.
                string indent = new string(raw.TakeWhile(c => c == '\t' || c == ' ').ToArray());
                bool nested = indent.Contains('\t') || indent.Length >= 2;
                // The first item of a list never becomes a sub-point, even when indented, so a
                // list never starts with the marker. For example, "- a" then "  - b" gives "a" and
                // "\tb".
                bullets.Add(nested && bullets.Count > 0 ? SubItemMarker + rest : rest);
                continue;
            }

            FlushBullets();
            paragraph.Add(line);
        }

        FlushBullets();
        FlushParagraph();
        return blocks;
    }

    /// <summary>
    /// Groups the blocks into the sections opened by `#` and `##` headings. Anything
    /// before the first heading stays at the top level; the inner `###` subheadings
    /// still render, as ordinary headings. Sections without content are dropped.
    /// </summary>
    public static List<Section> Sections(string markdown)
    {
        List<Section> result = [];
        string? title = null;
        List<MarkdownBlock> blocks = [];

        void Flush()
        {
            if (HasContent(blocks))
            {
                result.Add(new Section(title, blocks));
            }
        }

        foreach (MarkdownBlock block in Parse(markdown))
        {
            // Only level 1 and 2 headings open a section. Deeper headings stay among the blocks.
            if (block is Heading { Level: <= 2 } heading)
            {
                Flush();
                title = heading.Text;
                // A new list is needed because the Section added by Flush holds the previous one.
                blocks = [];
                continue;
            }
            blocks.Add(block);
        }
        Flush();
        return result;
    }

    /// <summary>A "## " section that a meeting produced nothing for, such as "## 1. Round:"
    /// followed by "None". It must not cost the user a whole output card,
    /// because there is nothing on it that the user could use.</summary>
    internal static bool HasContent(List<MarkdownBlock> blocks)
    {
        // Headings alone never make a section count as having content, so a section holding only a
        // "###" subheading is dropped.
        return blocks.Any(block => block switch
        {
            Paragraph { Text: var text } => !IsEmptyMarker(text),
            Bullet { Items: var items } => items.Any(item => !IsEmptyMarker(item)),
            _ => false
        });
    }

    /// <summary>The phrases an endpoint writes when there is nothing to report. An item
    /// that consists of nothing but such a phrase is not an item: the word is not
    /// worth a row.</summary>
    private static readonly string[] EmptyWords =
        ["", "none", "n/a", "na", "nothing", "keine", "keiner", "keines", "nichts", "entfällt", "–", "—"];

    public static bool IsEmptyMarker(string text)
    {
        // The characters are trimmed from both ends, so "**None.**" becomes "none" and "(keine)"
        // becomes "keine". Text made only of these characters trims to nothing and counts as
        // empty.
        string lowered = text.Trim().Trim(".*_-–—:()".ToCharArray())
            .Trim(' ', '\t').ToLowerInvariant();
        if (EmptyWords.Contains(lowered))
        {
            return true;
        }
        // Sentence forms such as "Keine expliziten Aufgaben, Entscheidungen oder Fragen
        // mit Zuweisung oder Besprechung identifiziert" count as empty too.
        return IsNothingStatement(lowered);
    }

    /// <summary>
    /// Recognizes a short statement that says there is nothing of a known kind - "Keine
    /// expliziten Aufgaben, Entscheidungen oder Fragen mit Zuweisung oder Besprechung
    /// identifiziert". Short and anchored at the start: a sentence that merely starts
    /// with "keine" but goes on to report something, like
    /// "Keine Entscheidung blockiert den Rollout", contains none of the framework words
    /// and stays content.
    /// </summary>
    internal static bool IsNothingStatement(string lowercased)
    {
        // The length cap keeps long sentences as content even if they start with a negation.
        if (lowercased.Length >= 120
            || !new[] { "keine ", "kein ", "no ", "none " }.Any(lowercased.StartsWith))
        {
            return false;
        }

        string[] kinds =
        [
            "aufgabe", "schritt", "entscheidung", "frage",        // task, step, decision, question
            "task", "step", "decision", "action", "maßnahme",
            "question", "follow-up", "todo"
        ];
        string[] frame =
        [
            "zugewiesen", "besprochen", "vereinbart", "festgelegt", "getroffen", "genannt",
            "assigned", "discussed", "identified", "agreed", "made", "raised", "mentioned"
        ];

        // A sentence needs both a kind word and a frame word. "keine entscheidung blockiert den
        // rollout" has a kind word but no frame word, so it stays content.
        return kinds.Any(lowercased.Contains) && frame.Any(lowercased.Contains);
    }

    /// <summary>
    /// Renders the cleaned markdown: empty markers dropped, blank lines between sections.
    /// </summary>
    public static string CleanedSummary(string markdown)
    {
        return string.Join("\n\n", Sections(markdown).Select(section =>
        {
            List<string> lines = [];
            if (section.Title != null)
            {
                // Section titles are always written back as "##", even if the source used "#".
                lines.Add("## " + section.Title);
            }
            foreach (MarkdownBlock block in section.Blocks)
            {
                switch (block)
                {
                    case Heading heading:
                        lines.Add(new string('#', heading.Level) + " " + heading.Text);
                        break;
                    case Paragraph paragraph:
                        lines.Add(paragraph.Text);
                        break;
                    case Bullet bullet:
                        lines.AddRange(bullet.Items.Where(item => !IsEmptyMarker(item))
                            // A sub-point keeps its indent.
                            .Select(item => item.StartsWith(SubItemMarker)
                                ? "  - " + item[SubItemMarker.Length..]
                                : "- " + item));
                        break;
                }
            }
            return string.Join("\n", lines);
        }));
    }

    public sealed record Heading(int Level, string Text) : MarkdownBlock;
    public sealed record Paragraph(string Text) : MarkdownBlock;
    public sealed record Bullet(List<string> Items) : MarkdownBlock
    {
        /// <summary>
        /// Records compare lists by reference, so this compares the items in order. Without it, two
        /// equal Bullets would never be equal.
        /// </summary>
        public bool Equals(Bullet? other) => other is not null && Items.SequenceEqual(other.Items);

        /// <summary>
        /// Equal item sequences always have the same count, so this hash agrees with Equals.
        /// </summary>
        public override int GetHashCode() => Items.Count;
    }
    public sealed record Section(string? Title, List<MarkdownBlock> Blocks);
}
