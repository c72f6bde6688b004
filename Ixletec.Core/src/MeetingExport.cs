using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixletec.Core;

/// <summary>
/// Exporting a meeting as a document: the meeting's details, the agent's summary and optionally the transcript.
///
/// The content is shaped once into a <see cref="Document"/>; markdown and HTML are sinks onto it. The HTML form is
/// the one printed to PDF. <see cref="MarkdownBlock"/> supplies the block grammar for the notes.
/// </summary>
public static class MeetingExport
{
    /// <summary>
    /// The formats a meeting can be exported to.
    /// </summary>
    public enum Format { Pdf, Markdown }

    public static string Title(this Format f) => f == Format.Markdown ? "Markdown" : "PDF";
    public static string Extension(this Format f) => f == Format.Markdown ? "md" : "pdf";

    public sealed record Turn(string Speaker, string Time, string Text);

    /// <summary>
    /// The document an export renders — a shape, not a string, so the markdown sink and the HTML sink serialise
    /// the same content.
    /// </summary>
    public sealed record Document(string Title, List<string> Details, string Notes, List<Turn> Turns)
    {
        public Document(string title, List<string> details, string notes) : this(title, details, notes, new List<Turn>()) { }
    }

    public static Document For(MeetingTranscript transcript, bool includeTranscript = true, CultureInfo? culture = null)
    {
        // The start time is shown in local time with the full date and short time pattern of the
        // given culture, or the current culture when none is passed.
        var details = new List<string> { transcript.StartedAt.LocalDateTime.ToString("f", culture ?? CultureInfo.CurrentCulture), MeetingQuestionPrompt.Spoken(transcript.Duration) };
        // The attendee line is left out entirely when nobody was recorded, rather than shown
        // empty.
        if (transcript.Participants.Count > 0) details.Add(string.Join(", ", transcript.Participants));

        var turns = includeTranscript
            ? TranscriptExporter.Turns(transcript.Segments).Select(t => new Turn(t.Speaker, TranscriptExporter.Timestamp(t.Start), t.Text)).ToList()
            : new List<Turn>();
        return new Document(transcript.Title, details, MarkdownBlock.CleanedSummary(transcript.Summary ?? ""), turns);
    }

    /// <summary>
    /// A filesystem-safe name for the saved file. Meeting subjects contain characters Windows rejects, so they are
    /// replaced rather than validated and failed.
    /// </summary>
    public static string FileName(string title, Format format)
    {
        // Path separators, wildcards, quotes, angle brackets and line breaks become spaces, so
        // "Q3: plan/review" gives "Q3  plan review".
        var cleaned = Regex.Replace(title, @"[/\\:?%*|""<>\n\r\t]", " ").Trim();
        // A title made only of rejected characters or whitespace falls back to "Meeting".
        return (cleaned.Length == 0 ? "Meeting" : cleaned) + "." + Extension(format);
    }

    // ── Markdown ──────────────────────────────────────────────────────────────────────
    // The markdown export keeps the agent's syntax. Links into the app are stripped, since they cannot resolve
    // outside it; links to the web survive.

    public static string Markdown(Document document)
    {
        var sb = new StringBuilder($"# {document.Title}\n\n");
        if (document.Details.Count > 0) sb.Append(string.Join(" · ", document.Details)).Append("\n\n");

        var notes = WithoutAppLinks(document.Notes).Trim();
        if (notes.Length > 0) sb.Append(notes).Append("\n\n");

        if (document.Turns.Count > 0)
        {
            sb.Append("## Transcript\n\n");
            foreach (var turn in document.Turns)
                sb.Append($"**{turn.Speaker}** _[{turn.Time}]_\n\n{turn.Text}\n\n");
        }

        // Trimming drops the blank line after the last section, and the single newline leaves the
        // file ending on one line break.
        return sb.ToString().Trim() + "\n";
    }

    // ── Shared transform ──────────────────────────────────────────────────────────────
    // Inline spans: web links, bold, italic and code.

    static readonly Regex InlinePattern = new(
        @"\[(?<lt>[^\]]+)\]\((?<lu>https?://[^)\s]+)\)|\*\*(?<b>.+?)\*\*|__(?<b2>.+?)__|(?<![*\w])\*(?!\s)(?<i>.+?)(?<!\s)\*(?![*\w])|(?<![_\w])_(?!\s)(?<i2>.+?)(?<!\s)_(?![_\w])|`(?<c>[^`]+)`");

    /// <summary>
    /// Only the link target decides removal; the bracketed text is kept as plain text.
    /// </summary>
    public static string WithoutAppLinks(string markdown)
    {
        // Links using the app's own scheme or the agent's `phrase:` form are replaced by their text.
        return Regex.Replace(markdown, @"\[([^\]]+)\]\((?:" + Regex.Escape("ixletec") + @"|phrase):[^)\s]*\)", "$1");
    }

    /// <summary>
    /// A span of a line's text. The underscore forms of bold and italic are folded into the same flags as the
    /// asterisk forms.
    /// </summary>
    public sealed record Span(string Text, bool Bold = false, bool Italic = false, bool Code = false, string? Link = null);

    public static List<Span> Inline(string markdown)
    {
        // App links are stripped first, so only http and https links reach the pattern and become
        // link spans.
        var source = WithoutAppLinks(markdown);
        var spans = new List<Span>();
        var last = 0;
        foreach (Match m in InlinePattern.Matches(source))
        {
            // Text between matches becomes a plain span, so concatenating the spans' text
            // reproduces the source minus its markup.
            if (m.Index > last) spans.Add(new Span(source[last..m.Index]));
            if (m.Groups["lt"].Success) spans.Add(new Span(m.Groups["lt"].Value, Link: m.Groups["lu"].Value));
            else if (m.Groups["b"].Success || m.Groups["b2"].Success) spans.Add(new Span(m.Groups["b"].Success ? m.Groups["b"].Value : m.Groups["b2"].Value, Bold: true));
            else if (m.Groups["i"].Success || m.Groups["i2"].Success) spans.Add(new Span(m.Groups["i"].Success ? m.Groups["i"].Value : m.Groups["i2"].Value, Italic: true));
            else spans.Add(new Span(m.Groups["c"].Value, Code: true));
            // Matches come in order without overlap, so this offset only moves forward.
            last = m.Index + m.Length;
        }
        // Trailing text after the last match, or the whole source when nothing matched; an empty
        // source yields an empty list.
        if (last < source.Length) spans.Add(new Span(source[last..]));
        return spans;
    }

    // ── HTML ──────────────────────────────────────────────────────────────────────────
    // The PDF path is this document printed to paper.

    public static string Html(Document document)
    {
        string Inl(string md) => string.Concat(Inline(md).Select(s =>
        {
            // Text is encoded before it is wrapped, so tags only ever come from the span flags and
            // never from the notes themselves.
            var text = Encode(s.Text);
            // The link target is encoded too; a quote in the URL would otherwise end the href
            // attribute.
            if (s.Link != null) return $"<a href=\"{Encode(s.Link)}\">{text}</a>";
            if (s.Bold) return "<b>" + text + "</b>";
            if (s.Italic) return "<i>" + text + "</i>";
            if (s.Code) return "<code>" + text + "</code>";
            return text;
        }));

        var body = new StringBuilder($"<h1>{Encode(document.Title)}</h1>\n");
        if (document.Details.Count > 0) body.Append($"<p class=\"details\">{Encode(string.Join(" · ", document.Details))}</p>\n");

        foreach (var block in MarkdownBlock.Parse(document.Notes))
        {
            switch (block)
            {
                case MarkdownBlock.Heading h:
                    // Notes headings render as h2 or h3 only: h1 is taken by the document title,
                    // and anything deeper than 3 is flattened, so a level 1 becomes h2 and a level
                    // 5 becomes h3.
                    var level = $"h{Math.Min(3, Math.Max(2, h.Level))}";
                    body.Append($"<{level}>{Inl(h.Text)}</{level}>\n");
                    break;
                case MarkdownBlock.Paragraph p:
                    body.Append($"<p>{Inl(p.Text)}</p>\n");
                    break;
                case MarkdownBlock.Bullet b:
                    body.Append("<ul>\n");
                    var nest = false;
                    foreach (var item in b.Items.Where(i => !MarkdownBlock.IsEmptyMarker(i)))
                    {
                        // A leading tab marks a second-level item; its tab is dropped and
                        // consecutive tabbed items share one nested list, which is opened on the
                        // first and closed when a top-level item or the end of the block follows.
                        if (item.StartsWith("\t"))
                        {
                            if (!nest) { body.Append("<ul>\n"); nest = true; }
                            body.Append($"<li>{Inl(item[1..])}</li>\n");
                        }
                        else
                        {
                            if (nest) { body.Append("</ul>\n"); nest = false; }
                            body.Append($"<li>{Inl(item)}</li>\n");
                        }
                    }
                    // Closes a nested list still open when the block ends on a tabbed item, so the
                    // outer list's closing tag stays balanced.
                    if (nest) body.Append("</ul>\n");
                    body.Append("</ul>\n");
                    break;
            }
        }

        if (document.Turns.Count > 0)
        {
            body.Append("<h2>Transcript</h2>\n");
            foreach (var turn in document.Turns)
                body.Append($"<p class=\"speaker\"><b>{Encode(turn.Speaker)}</b> <span class=\"time\">{Encode(turn.Time)}</span></p>\n<p class=\"turn\">{Encode(turn.Text)}</p>\n");
        }

        return $"<!doctype html>\n<html><head><meta charset=\"utf-8\"><title>{Encode(document.Title)}</title></head>\n<body>\n{body}</body></html>\n";
    }

    internal static string Encode(string s) => WebUtility.HtmlEncode(s);
}
