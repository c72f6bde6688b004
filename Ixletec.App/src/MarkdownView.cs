/*
 * Turns a Markdown string into WPF elements. Render and RenderDocument parse the text with
 * MarkdownBlock, and RenderBlocks then lays out headings, paragraphs and bullet rows. Paragraph
 * uses the Inline regex to split each piece of text into bold runs, code runs and hyperlinks.
 * Plain stretches between matches go through AddPlain, which links meeting titles found by
 * MeetingNoteLinks.Annotate, but only when both a title dictionary and an open callback are
 * supplied. Each hyperlink decides what to do only when clicked: seek to a time, open a meeting,
 * or open an http address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Ixletec.Core;
using static Ixletec.App.Ui;

namespace Ixletec.App;

/// <summary>Small dependency-free renderer for the note files Ixletec writes itself and for
/// common assistant formatting such as **bold**, `code`, headings and bullet lists.</summary>
public static class MarkdownView
{
    /// <summary>
    /// Alternation order decides which construct wins where they overlap: bold, then code, then
    /// [label](url), then bare http(s) or ixletec links. Bare URLs stop only at whitespace, so
    /// trailing punctuation becomes part of the link target.
    /// </summary>
    static readonly Regex Inline = new(@"\*\*(?<b>.+?)\*\*|`(?<c>[^`]+)`|\[(?<lt>[^\]]+)\]\((?<lu>[^)\s]+)\)|(?<url>https?://\S+|ixletec://\S+)");

    /// <summary>Renders the shared Markdown subset as a stack of blocks.</summary>
    public static StackPanel Render(string markdown, IReadOnlyDictionary<string, string>? meetingTitles = null, Action<string>? openMeeting = null, double size = 15, Action<double>? seek = null)
        => RenderBlocks(MarkdownBlock.Parse(markdown), meetingTitles, openMeeting, size, seek);

    /// <summary>Top-level Markdown sections rendered as cards with full-width separators and
    /// no inset border.</summary>
    public static StackPanel RenderDocument(string markdown, IReadOnlyDictionary<string, string>? meetingTitles = null, Action<string>? openMeeting = null)
    {
        StackPanel column = new();
        foreach (MarkdownBlock.Section section in MarkdownBlock.Sections(markdown))
        {
            // A separator is added only once a card already exists, so three sections give two
            // separators and nothing sits above the first card.
            if (column.Children.Count > 0)
                column.Children.Add(new Border { Height = 1, Margin = new Thickness(0, 20, 0, 20), Opacity = .8 }
                    .With(b => b.SetResourceReference(Border.BackgroundProperty, "Stroke")));
            // The transparent background makes the whole card area hit-testable, so MouseEnter and
            // MouseLeave fire over the gaps between lines, not just over the text.
            StackPanel card = new() { Background = Brushes.Transparent };
            // A section without a title gets no header or copy button, only its rendered blocks.
            if (section.Title is { } title)
            {
                DockPanel head = new() { Margin = new Thickness(0, 0, 0, 10) };
                // Section symbols so decisions, actions, questions, risks and topics each read apart at a glance.
                TextBlock symbol = Ui.Icon(SymbolFor(title), 12, "Accent").With(i => { i.Width = 16; i.FontWeight = FontWeights.SemiBold; i.Margin = new Thickness(0, 2, 7, 0); i.VerticalAlignment = VerticalAlignment.Top; });
                DockPanel.SetDock(symbol, Dock.Left);
                head.Children.Add(symbol);
                // The header title goes through Paragraph so that links and meeting titles inside
                // it stay clickable. No seek callback is passed, so a time link in a header does
                // nothing.
                head.Children.Add(Paragraph(title, 14, meetingTitles, openMeeting).With((System.Windows.Controls.TextBlock t) =>
                    { t.FontWeight = FontWeights.SemiBold; }));
                // A hover-revealed copy button for this section.
                Button copy = IconButton("\uE8C8", "Copy this section",
                    () => CopyText(title + "\n\n" + PlainText(section.Blocks)), 12);
                // Opacity zero, unlike collapsing the button, keeps its space in the layout, so
                // the title does not shift when the button appears on hover.
                copy.Opacity = 0;
                copy.Padding = new Thickness(8, 2, 8, 2);
                DockPanel.SetDock(copy, Dock.Right);
                // The button is inserted first because the DockPanel gives the remaining space to
                // its last child. The final order is copy, symbol, title, so the title fills the
                // space between the two docked elements.
                head.Children.Insert(0, copy);
                card.Children.Add(head);
                card.MouseEnter += (_, _) => copy.Opacity = 1;
                card.MouseLeave += (_, _) => copy.Opacity = 0;
            }
            // Document mode uses fixed heading and marker sizes with a body size of 14. Because
            // seek is null, a link that resolves to a time position does nothing when clicked.
            card.Children.Add(RenderBlocks(section.Blocks, meetingTitles, openMeeting, 14, null, document: true));
            column.Children.Add(card);
        }
        return column;
    }

    /// <summary>Section symbol for the document header, keyed by the section's own wording.</summary>
    static string SymbolFor(string title)
    {
        // Matching is a case-insensitive substring test, and the first table entry that matches
        // wins. For example, "Decisions and open questions" gets the decision symbol. When no
        // entry matches, FirstOrDefault returns a default tuple whose Symbol is null, and the
        // fallback symbol is used.
        string t = title.ToLowerInvariant();
        return new (string Symbol, string[] Words)[]
        {
            ("\uE930", new[] { "decision", "entscheid", "beschl" }),
            ("\uE9D5", new[] { "action", "next step", "to-do", "todo", "task", "aufgabe", "nächste", "to do" }),
            ("\uE897", new[] { "question", "frage", "offen", "open" }),
            ("\uE7BA", new[] { "risk", "risik", "concern", "bedenken", "problem" }),
            ("\uE787", new[] { "date", "deadline", "termin", "frist", "timeline", "zeitplan" }),
            ("\uE8E4", new[] { "overview", "summary", "überblick", "zusammenfassung", "kurzfassung", "tl;dr" }),
            ("\uE8F2", new[] { "discuss", "topic", "thema", "themen", "besproch", "point", "punkt", "highlight" }),
        }.FirstOrDefault(k => k.Words.Any(t.Contains)).Symbol ?? "\uE8FD";
    }

    /// <summary>Plain text of a section's blocks, for copying a single "topic".</summary>
    static string PlainText(IEnumerable<MarkdownBlock> blocks)
        => string.Join("\n\n", blocks.Select(b => b switch
        {
            MarkdownBlock.Heading h => h.Text,
            MarkdownBlock.Paragraph p => p.Text,
            MarkdownBlock.Bullet l => string.Join('\n', l.Items.Select(i => i.StartsWith("\t") ? $"  - {i[1..]}" : $"- {i}")),
            _ => ""
        }));

    static StackPanel RenderBlocks(IEnumerable<MarkdownBlock> blocks, IReadOnlyDictionary<string, string>? meetingTitles, Action<string>? openMeeting, double size, Action<double>? seek, bool document = false)
    {
        StackPanel panel = new();
        foreach (MarkdownBlock block in blocks)
        {
            if (block is MarkdownBlock.Heading heading)
            {
                // In document mode, level 1 and below are 23 and deeper levels are 17. Otherwise
                // the size is relative: at size 15, a level 2 heading is 19 and a level 3 heading
                // is 16.
                TextBlock title = Paragraph(heading.Text, document ? heading.Level <= 1 ? 23 : 17 : heading.Level <= 2 ? size + 4 : size + 1, meetingTitles, openMeeting, seek);
                title.FontWeight = FontWeights.SemiBold;
                // The first child gets no top margin, so the panel starts flush with its
                // container.
                title.Margin = new Thickness(0, panel.Children.Count == 0 ? 0 : (document ? 12 : 16), 0, 6);
                panel.Children.Add(title);
            }
            else if (block is MarkdownBlock.Paragraph paragraph)
            {
                TextBlock text = Paragraph(paragraph.Text, size, meetingTitles, openMeeting, seek);
                text.Margin = document ? new Thickness(0, 0, 0, 10) : new Thickness(0, 4, 0, 8);
                // In document mode, line height is the size plus 7 (14 gives 21); otherwise it is
                // one and a half times the size (15 gives 22.5).
                text.LineHeight = document ? size + 7 : size * 1.5;
                panel.Children.Add(text);
            }
            else if (block is MarkdownBlock.Bullet bullets)
            {
                // Items that MarkdownBlock.IsEmptyMarker flags are skipped, so they produce no
                // row.
                foreach (string rawItem in bullets.Items.Where(i => !MarkdownBlock.IsEmptyMarker(i)))
                {
                    // A single leading tab marks a nested item. Only that one character is
                    // removed, so this supports one level of indentation.
                    bool child = rawItem.StartsWith("\t");
                    string item = child ? rawItem[1..] : rawItem;
                    Grid row = new()
                    {
                        Margin = document
                            ? new Thickness(child ? 20 : 0, 0, 0, 10)
                            : new Thickness(child ? 22 : 2, 3, 0, 3)
                    };
                    // The fixed first column holds the marker, and the star column lets wrapped
                    // text stay aligned beside it instead of flowing under the bullet.
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(document ? 16 : 18) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    TextBlock marker = Ui.Text(child ? "▪" : "•", document ? child ? 8 : 13 : size, muted: true);
                    // The smaller nested marker is pushed further down so that it lines up with
                    // the first text line.
                    if (document) marker.Margin = new Thickness(0, child ? 5 : 1, 0, 0);
                    TextBlock content = Paragraph(item, size, meetingTitles, openMeeting, seek);
                    content.LineHeight = document ? size + 7 : size * 1.45;
                    Grid.SetColumn(content, 1);
                    row.Children.Add(marker);
                    row.Children.Add(content);
                    panel.Children.Add(row);
                }
            }
        }
        return panel;
    }

    /// <summary>Renders bold, code, Markdown links and bare links; unknown elements stay literal text.</summary>
    public static TextBlock Paragraph(string text, double size, IReadOnlyDictionary<string, string>? meetingTitles = null, Action<string>? openMeeting = null, Action<double>? seek = null)
    {
        TextBlock block = new() { FontSize = size, TextWrapping = TextWrapping.Wrap };
        int index = 0;
        // Regex matches are found left to right and never overlap, so only text outside bold, code
        // and links reaches AddPlain for meeting-title linking.
        foreach (Match match in Inline.Matches(text))
        {
            // Text between the previous match end and this match is emitted as plain text.
            if (match.Index > index) AddPlain(block, text[index..match.Index], meetingTitles, openMeeting);
            if (match.Groups["b"].Success)
                block.Inlines.Add(new Bold(new Run(match.Groups["b"].Value)));
            else if (match.Groups["c"].Success)
                block.Inlines.Add(new Run(match.Groups["c"].Value) { FontFamily = new FontFamily("Cascadia Mono, Consolas") });
            else if (match.Groups["lt"].Success)
                block.Inlines.Add(Link(match.Groups["lt"].Value, match.Groups["lu"].Value, meetingTitles, openMeeting, seek));
            else
                block.Inlines.Add(Link(match.Groups["url"].Value, match.Groups["url"].Value, meetingTitles, openMeeting, seek));
            // The cursor moves past the whole match, including its asterisks, backticks or
            // brackets, which are not rendered.
            index = match.Index + match.Length;
        }
        // Any text after the last match is emitted; with no matches at all, this is the whole
        // string.
        if (index < text.Length) AddPlain(block, text[index..], meetingTitles, openMeeting);
        return block;
    }

    static void AddPlain(TextBlock block, string text, IReadOnlyDictionary<string, string>? titles, Action<string>? open)
    {
        // Without a title dictionary, an open callback or any titles, the text stays a single
        // unlinked run.
        if (titles is null || open is null || titles.Count == 0)
        {
            block.Inlines.Add(new Run(text));
            return;
        }
        int position = 0;
        // Each span is start, length and meeting id. Text before a span is added only when the
        // span starts after the previous one ended.
        foreach ((int start, int length, string id) in MeetingNoteLinks.Annotate(text, titles))
        {
            if (start > position) block.Inlines.Add(new Run(text[position..start]));
            Hyperlink link = new(new Run(text.Substring(start, length)));
            link.SetResourceReference(TextElement.ForegroundProperty, "Accent");
            // The foreach deconstruction creates a fresh id on each pass, so every hyperlink opens
            // its own meeting.
            link.Click += (_, _) => open(id);
            block.Inlines.Add(link);
            position = start + length;
        }
        if (position < text.Length) block.Inlines.Add(new Run(text[position..]));
    }

    static Inline Link(string label, string target, IReadOnlyDictionary<string, string>? titles, Action<string>? open, Action<double>? seek = null)
    {
        Hyperlink link = new(new Run(label));
        link.SetResourceReference(TextElement.ForegroundProperty, "Accent");
        // The target is interpreted only on click, so the callbacks and titles captured at render
        // time are the ones used.
        link.Click += (_, _) =>
        {
            // The checks run in order. First, a target from which MeetingNoteLinks.Seconds yields
            // a value seeks. Next, a target that MeetingNoteLinks.Id resolves against the title
            // keys opens that meeting. Last, a target starting with "http" (which also covers
            // https) opens externally. Anything else does nothing.
            if (Uri.TryCreate(target, UriKind.Absolute, out Uri? uri) && MeetingNoteLinks.Seconds(uri) is { } seconds)
                seek?.Invoke(seconds);
            else if (Uri.TryCreate(target, UriKind.Absolute, out Uri? meeting) && titles is not null && open is not null &&
                MeetingNoteLinks.Id(meeting, titles.Keys.ToHashSet()) is { } id) open(id);
            else if (target.StartsWith("http")) OpenUrl(target);
        };
        return link;
    }
}
