using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;
using Ixletec.Core;

namespace Ixletec.App;

/// <summary>
/// Renders a finished meeting and its transcript into a shareable file, on the machine. PDF is
/// produced by MigraDoc over PDFsharp, with fonts read from the system's own fonts folder. Markdown is
/// written directly, since it is a format the person may keep editing themselves. Composing a
/// document is the job of Core's MeetingExport.
/// </summary>
public static class DocumentSaver
{
    /// <summary>An icon button offering the operation, for a document-toolbar slot.</summary>
    public static Button Button(Func<string> name, Func<bool, MeetingExport.Document> document,
        bool offersTranscript = true)
    {
        Button? button = null;
        // The click lambda reads the button after this assignment completes, which is why the
        // variable is declared first and captured rather than initialised inline.
        button = Ui.IconButton("\uE72D", "Export as PDF or Markdown",
            () => Ui.With(Menu(name(), document, offersTranscript), m =>
            {
                // Anchoring to the button makes the menu drop below it instead of opening at the
                // pointer.
                m.PlacementTarget = button;
                m.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                m.IsOpen = true;
            }), 15);
        return button;
    }

    public static ContextMenu Menu(string name, Func<bool, MeetingExport.Document> document,
        bool offersTranscript = true)
    {
        var menu = new ContextMenu();
        foreach (var item in Items(name, document, offersTranscript)) menu.Items.Add(item);
        return menu;
    }

    /// <summary>The menu's items, for a menu somebody else builds — a detail header's overflow.</summary>
    public static IEnumerable<object> Items(string name, Func<bool, MeetingExport.Document> document,
        bool offersTranscript = true)
    {
        var settings = AppSettings.Shared;

        foreach (var format in new[] { MeetingExport.Format.Pdf, MeetingExport.Format.Markdown })
        {
            var entry = new MenuItem { Header = $"Export as {MeetingExport.Title(format)}…" };
            // The setting is read at click time, not when the menu is built, so flipping the
            // toggle below affects the next export from this same open menu.
            entry.Click += (_, _) => Save(name, format, document(offersTranscript && settings.ExportIncludesTranscript));
            yield return entry;
        }

        // Without a transcript there is nothing for the toggle to control, so neither the
        // separator nor the toggle is shown.
        if (!offersTranscript) yield break;

        yield return new Separator();
        var toggle = new MenuItem
        {
            Header = "Include the transcript",
            IsCheckable = true,
            IsChecked = settings.ExportIncludesTranscript,
            StaysOpenOnClick = true,
        };
        toggle.Checked += (_, _) => settings.ExportIncludesTranscript = true;
        toggle.Unchecked += (_, _) => settings.ExportIncludesTranscript = false;
        yield return toggle;
    }

    // ---- composing the file ------------------------------------------------

    /// <summary>Ask where to put the file — a prompt, not a confirmation — then write it there.</summary>
    public static void Save(string name, MeetingExport.Format format, MeetingExport.Document document)
    {
        var save = new SaveFileDialog
        {
            Title = $"Export as {MeetingExport.Title(format)}",
            FileName = MeetingExport.FileName(name, format),
            DefaultExt = "." + MeetingExport.Extension(format),
            Filter = format == MeetingExport.Format.Pdf ? "PDF (*.pdf)|*.pdf" : "Markdown (*.md)|*.md",
            AddExtension = true,
            OverwritePrompt = true,
        };
        // Falls back to null when no window is active, which shows the dialog without an owner
        // rather than failing.
        var window = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        // ShowDialog returns a nullable bool; cancel and closing the dialog both leave without
        // writing anything.
        if (save.ShowDialog(window) != true) return;

        try
        {
            if (format == MeetingExport.Format.Markdown)
                File.WriteAllText(save.FileName, MeetingExport.Markdown(document), new System.Text.UTF8Encoding(false));
            else
                Pdf(document, save.FileName);
            Log.File($"export: {MeetingExport.Title(format)} written ({document.Turns.Count} turns)");
        }
        catch (Exception ex)
        {
            // The full exception goes to the log while the person only sees its message.
            Log.File($"export: {MeetingExport.Title(format)} failed: {ex}");
            Dialogs.Tell("The file could not be saved", ex.Message);
        }
    }

    // ---- the PDF, composed by MigraDoc -------------------------------------

    private static bool _fontsReady;

    /// <summary>
    /// Writes the already-composed <paramref name="document"/> as PDF through MigraDoc. The resolver
    /// serves Segoe UI from the system's own fonts folder, so the rendering is local and matches the
    /// app's copy.
    /// </summary>
    public static void Pdf(MeetingExport.Document document, string path)
    {
        // PDFsharp's font resolver is global and can be set only once, so this flag keeps a second
        // export from assigning it again.
        if (!_fontsReady)
        {
            GlobalFontSettings.FontResolver = new WindowsFonts();
            _fontsReady = true;
        }

        var pdf = new MigraDocCore.DocumentObjectModel.Document();
        pdf.Info.Title = document.Title;

        var normal = pdf.Styles["Normal"];
        normal.Font.Name = "Segoe UI";
        normal.Font.Size = 10.5;
        normal.Font.Color = new MigraDocCore.DocumentObjectModel.Color(29, 29, 31);
        normal.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
        normal.ParagraphFormat.LineSpacing = 1.2;
        normal.ParagraphFormat.SpaceAfter = Unit.FromPoint(6);

        var section = pdf.AddSection();
        // Metric regions get A4 and the rest US Letter, following the user's Windows region rather
        // than the document's content.
        section.PageSetup.PageFormat = System.Globalization.RegionInfo.CurrentRegion.IsMetric
            ? PageFormat.A4 : PageFormat.Letter;
        section.PageSetup.TopMargin = section.PageSetup.BottomMargin = Unit.FromPoint(54);
        section.PageSetup.LeftMargin = section.PageSetup.RightMargin = Unit.FromPoint(60);

        var title = section.AddParagraph();
        title.Format.Font.Size = 20;
        title.Format.Font.Bold = true;
        title.Format.SpaceAfter = Unit.FromPoint(4);
        title.AddText(document.Title);
        if (document.Details.Count > 0)
        {
            var details = section.AddParagraph(string.Join(" · ", document.Details));
            details.Format.Font.Color = new MigraDocCore.DocumentObjectModel.Color(110, 110, 115);
            details.Format.SpaceAfter = Unit.FromPoint(14);
        }

        // The notes, laid out as the product reads them rather than quoted at their source: headings
        // and bullets from MarkdownBlock, emphasis and code and links from MeetingExport.Inline.
        foreach (var block in MarkdownBlock.Parse(document.Notes))
        {
            switch (block)
            {
                case MarkdownBlock.Heading heading:
                {
                    var paragraph = section.AddParagraph();
                    paragraph.Format.Font.Size = heading.Level <= 2 ? 13.5 : 11.5;
                    paragraph.Format.Font.Bold = true;
                    paragraph.Format.SpaceBefore = Unit.FromPoint(heading.Level <= 2 ? 14 : 10);
                    paragraph.Format.SpaceAfter = Unit.FromPoint(4);
                    // Keeps a heading on the same page as the text that follows it, so a page
                    // never ends on a bare heading.
                    paragraph.Format.KeepWithNext = true;
                    AddInline(paragraph, heading.Text);
                    break;
                }
                case MarkdownBlock.Paragraph paragraph:
                    AddInline(section.AddParagraph(), paragraph.Text);
                    break;
                case MarkdownBlock.Bullet bullet:
                    // Bullets that are only a marker with no text are skipped so they do not print
                    // as empty dots.
                    foreach (var item in bullet.Items.Where(i => !MarkdownBlock.IsEmptyMarker(i)))
                    {
                        // A leading tab marks a second-level item; it is dropped before the text
                        // is laid out, and the item gets a deeper indent and a hollow bullet.
                        var nested = item.StartsWith("\t");
                        var indent = Unit.FromPoint(nested ? 32 : 16);
                        var entry = section.AddParagraph();
                        entry.Format.LeftIndent = indent;
                        // The negative first-line indent pulls the bullet 11 pt back into the
                        // margin, and the tab stop at the indent lines the text up; for a
                        // top-level item the bullet sits at 5 pt and the text at 16 pt.
                        entry.Format.FirstLineIndent = Unit.FromPoint(-11);
                        entry.Format.SpaceAfter = Unit.FromPoint(3);
                        entry.Format.TabStops.AddTabStop(indent);
                        entry.AddText(nested ? "◦\t" : "•\t");
                        AddInline(entry, nested ? item[1..] : item);
                    }
                    break;
            }
        }

        // An empty turn list, including when the transcript was left out, produces no Transcript
        // heading at all.
        if (document.Turns.Count > 0)
        {
            var heading = section.AddParagraph("Transcript");
            heading.Format.Font.Size = 13.5;
            heading.Format.Font.Bold = true;
            heading.Format.SpaceBefore = Unit.FromPoint(16);
            heading.Format.SpaceAfter = Unit.FromPoint(4);
            heading.Format.KeepWithNext = true;

            foreach (var turn in document.Turns)
            {
                var stamp = section.AddParagraph();
                stamp.Format.SpaceBefore = Unit.FromPoint(9);
                stamp.Format.SpaceAfter = Unit.FromPoint(1);
                // Keeps the speaker and time line on the same page as what was said.
                stamp.Format.KeepWithNext = true;
                stamp.AddFormattedText(turn.Speaker, TextFormat.Bold);
                var time = stamp.AddFormattedText("  " + turn.Time);
                time.Color = new MigraDocCore.DocumentObjectModel.Color(142, 142, 147);
                time.Size = 9.5;

                var text = section.AddParagraph(turn.Text);
                text.Format.SpaceAfter = Unit.FromPoint(4);
            }
        }

        // Unicode, so text outside Windows-1252 (the ◦ bullet, many names) keeps its glyphs.
        var pdfRenderer = new PdfDocumentRenderer(true) { Document = pdf };
        pdfRenderer.RenderDocument();
        // The existing file is removed first; the save dialog has already asked the person to
        // confirm overwriting it.
        if (File.Exists(path)) File.Delete(path);
        pdfRenderer.PdfDocument.Save(path);
    }

    /// <summary>Composes the markdown inline spans into the paragraph, keeping the style around each.</summary>
    private static void AddInline(MigraDocCore.DocumentObjectModel.Paragraph paragraph, string markdown)
    {
        foreach (var span in MeetingExport.Inline(markdown))
        {
            // The order of checks means a link wins over bold, and bold over italic and code, so a
            // span with more than one style gets only the first that matches.
            if (span.Link is { } target)
            {
                var link = paragraph.AddHyperlink(target, HyperlinkType.Web);
                link.AddFormattedText(span.Text).Color = new MigraDocCore.DocumentObjectModel.Color(112, 90, 166);
            }
            else if (span.Bold)
            {
                paragraph.AddFormattedText(span.Text, TextFormat.Bold);
            }
            else if (span.Italic)
            {
                paragraph.AddFormattedText(span.Text, TextFormat.Italic);
            }
            else if (span.Code)
            {
                var code = paragraph.AddFormattedText(span.Text);
                code.Font.Name = "Consolas";
            }
            else
            {
                paragraph.AddText(span.Text);
            }
        }
    }

    /// <summary>
    /// Serves the Windows fonts by family and style, read off the system's own fonts folder on
    /// demand. An unknown or missing family falls back to Arial; a missing style falls back to the
    /// regular face, with bold and italic simulated.
    /// </summary>
    private sealed class WindowsFonts : IFontResolver
    {
        private static readonly string Folder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        private static readonly Dictionary<string, string[]> Families =
            new(StringComparer.OrdinalIgnoreCase)
            {
                // regular, bold, italic, bold-italic
                ["Segoe UI"] = ["segoeui.ttf", "segoeuib.ttf", "segoeuii.ttf", "segoeuiz.ttf"],
                ["Consolas"] = ["consola.ttf", "consolab.ttf", "consolai.ttf", "consolaz.ttf"],
                ["Arial"] = ["arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf"],
            };

        public string DefaultFontName => "Arial";

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            // The family falls back to Arial when its name is unknown or its regular file is
            // missing, so any request ends up resolved to some face.
            string[] faces = Families.TryGetValue(familyName, out var family)
                && File.Exists(Path.Combine(Folder, family[0]))
                ? family
                : Families["Arial"];

            // Gives an index into the face table in its listed order: 0 regular, 1 bold, 2 italic,
            // 3 bold-italic.
            int faceIndex = (bold ? 1 : 0) + (italic ? 2 : 0);
            string face = faces[faceIndex];
            bool syntheticBold = false, syntheticItalic = false;
            // When the styled file is missing, the regular face is used and PDFsharp is asked to
            // simulate whichever of bold and italic was asked for.
            if (!File.Exists(Path.Combine(Folder, face)))
            {
                face = faces[0];
                syntheticBold = bold;
                syntheticItalic = italic;
            }
            return new FontResolverInfo(face, syntheticBold, syntheticItalic);
        }

        public byte[]? GetFont(string faceName)
        {
            string file = Path.Combine(Folder, faceName);
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }
    }

}
