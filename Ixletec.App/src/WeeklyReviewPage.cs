/*
 * Builds a week-in-review page from a TranscriptStore and the shared WeeklyReviewModel, with a
 * fixed header and a scrolling body. Both are rebuilt whenever the model raises Changed. The week
 * arrows, the "This week" link and the write buttons only act on the model, and the redraw comes
 * back through OnChanged. The week's meetings are read two ways: Stored lists and counts the
 * meetings recorded in the shown week, while Meetings is what a review is written from and what
 * the saved fingerprint is checked against.
 */
using System.Windows;
using System.Windows.Controls;
using Ixletec.Core;
using static System.Windows.Controls.DockPanel;

namespace Ixletec.App;

/// One week in review
///
/// The review is one document a week. It is written from the week's meetings by the text model when
/// somebody asks for it, and kept once written. The page moves from week to week, up to the week still
/// being lived in, and says when the week's meetings changed after the review was written.
public sealed class WeeklyReviewPage
{
    readonly TranscriptStore _store;
    readonly Action _back;
    readonly Action<string> _open;
    readonly WeeklyReviewModel _model;
    readonly StackPanel _header = new() { Margin = new Thickness(40, 26, 40, 8) };
    readonly StackPanel _content = new() { Margin = new Thickness(40, 14, 40, 40), MaxWidth = 820,
                                           HorizontalAlignment = HorizontalAlignment.Left };

    public WeeklyReviewPage(TranscriptStore store, Action back, Action<string> open)
    {
        // The model is the shared instance rather than one owned by this page, which is why the
        // handler below is removed when the root unloads.
        _store = store; _back = back; _open = open; _model = WeeklyReviewModel.Shared;
        Root = new DockPanel();
        SetDock(_header, Dock.Top);
        Root.Children.Add(_header);
        Root.Children.Add(Ui.Scroll(_content));
        _model.Changed += OnChanged;
        // Without this, the shared model would hold on to a page that has left the screen and keep
        // rebuilding it on every change.
        Root.Unloaded += (_, _) => _model.Changed -= OnChanged;
        // A new page always starts on the week containing today, wherever the shared model was
        // left.
        _model.Show(WeeklyReview.Containing(DateTime.Now));
        // Rendered directly so the page has content before any Changed arrives.
        Render();
    }

    public DockPanel Root { get; }

    /// The meetings recorded in the week being shown, which is what the model is asked about.
    List<StoredTranscript> Stored => _store.Transcripts
        .Where(t => _model.Week.Contains(t.Date)).OrderBy(t => t.Date).ToList();

    /// The meetings as the review sees them, chosen from the whole library for the week being shown.
    List<MeetingLibraryContext.Entry> Meetings => WeeklyReview.Meetings(
        _store.Transcripts.Select(t => new MeetingLibraryContext.Entry(t.Id, t.Transcript)), _model.Week);

    /// Whether the week on the screen includes today and is still being lived in.
    bool IsCurrentWeek => _model.Week.Start >= WeeklyReview.Containing(DateTime.Now).Start;

    /// Whether the week's meetings changed since the review was written.
    bool Outdated => _model.Saved is { } saved
        && saved.Fingerprint != WeeklyReview.Fingerprint(Meetings);

    public void Render()
    {
        // Each part clears its panel before rebuilding, so calling Render again replaces the page
        // instead of adding to it.
        RenderHeader();
        RenderContent();
    }

    void RenderHeader()
    {
        _header.Children.Clear();
        var week = _model.Week;

        var row = new DockPanel();
        if (_model.Saved is { } saved)
        {
            // Copying and saving appear only once a review exists. The saved document is named by
            // the week key, and its count is the number of meetings the review was written from,
            // not the number now in the week.
            var copying = Ui.Row(2,
                Ui.IconButton("\uE8C8", "Copy the review", () => Ui.CopyText(saved.Markdown), 15),
                DocumentSaver.Button(() => "Week in review " + WeeklyReview.Key(week),
                    _ => new MeetingExport.Document("Week in review",
                        new List<string> { WeeklyReview.Span(week), Count(saved.MeetingIds.Count) },
                        saved.Markdown)));
            // The copy buttons are docked right before the back button is added, so the back
            // button takes the remaining space on the left.
            SetDock(copying, Dock.Right);
            row.Children.Add(copying);
        }
        var back = Ui.LabeledIconButton("\uE72B", "All meetings", _back, "OutlineButton");
        back.HorizontalAlignment = HorizontalAlignment.Left;
        row.Children.Add(back);
        _header.Children.Add(row);

        _header.Children.Add(Ui.Title("Week in review", 32).With(t => t.Margin = new Thickness(0, 14, 0, 4)));
        _header.Children.Add(Ui.Text("What the week's meetings decided, who took on what, and what is still open.",
            13.5, muted: true, wrap: true));

        // Which week this is, with buttons to the week before and the week after.
        var earlier = Ui.IconButton("\uE76B", "The week before", () => _model.Move(-1), 12);
        var later = Ui.IconButton("\uE76C", "The week after", () => _model.Move(1), 12);
        // IsCurrentWeek compares starts with >=, so any week from the current one on counts, and
        // "The week after" cannot move past the present.
        later.IsEnabled = !IsCurrentWeek;
        // When the label already equals the span, the second line is just the count, such as "3
        // meetings"; otherwise it is the span, a dot and the count.
        var weeks = Ui.Stack(1,
            Ui.Text(WeeklyReview.Label(week), 14.5, FontWeights.SemiBold),
            Ui.Text(WeeklyReview.Label(week) == WeeklyReview.Span(week) ? Count(Stored.Count)
                : WeeklyReview.Span(week) + " · " + Count(Stored.Count), 12.5, muted: true));
        weeks.MinWidth = 190;
        // The "This week" link is passed as null when the current week is already shown.
        var navigation = Ui.Row(6, earlier, weeks, later,
            IsCurrentWeek ? null : Ui.Plain(
                Ui.Text("This week", 12.5, wrap: true).With(t => t.SetResourceReference(
                    TextBlock.ForegroundProperty, "Accent")),
                () => _model.Show(WeeklyReview.Containing(DateTime.Now))));
        navigation.Margin = new Thickness(0, 14, 0, 0);
        _header.Children.Add(navigation);
    }

    void RenderContent()
    {
        _content.Children.Clear();
        var stored = Stored;

        // An empty week returns early, so it shows no write button and no error notice.
        if (stored.Count == 0)
        {
            _content.Children.Add(Ui.Title("No meetings this week.", 21));
            _content.Children.Add(Ui.Text("Meetings recorded in the week appear here, and the review is "
                + "written from their notes.", 13.5, muted: true, wrap: true)
                .With(t => t.Margin = new Thickness(0, 6, 0, 0)));
            return;
        }

        // While the shown week is being written, only its meetings are listed.
        if (_model.IsWritingShownWeek)
        {
            // This branch also returns before AddFailure, so no error is shown while a write is
            // running.
            _content.Children.Add(Ui.Row(10, Ui.Sparkle(13, "Accent"),
                Ui.Text("Reading " + Count(stored.Count) + "…", 14.5, muted: true, wrap: true)));
            AddMeetingList(stored);
            return;
        }
        else if (_model.Saved is { } saved)
        {
            // The banner holds the Update button. "Write again" below is added only when the
            // review is not outdated, so at most one rewrite button appears.
            if (Outdated)
                _content.Children.Add(Ui.Card(Ui.Leading(10, Ui.Icon("\uE72C", 14, "Accent"),
                    Ui.Row(12, Ui.Text("The week's meetings changed since this was written.", 13.5, wrap: true),
                        WriteButton("Update"))), 12, "Lavender")
                    .With(c => c.Margin = new Thickness(0, 0, 0, 14)));
            // Titles by id let the markdown show meetings by title and open them through _open;
            // ToDictionary throws if two transcripts share an Id.
            var titles = _store.Transcripts.ToDictionary(t => t.Id, t => t.Title);
            _content.Children.Add(MarkdownView.Render(saved.Markdown, titles, _open, 15));
            _content.Children.Add(Ui.Text($"Written {saved.Written.LocalDateTime:g} from {Count(saved.MeetingIds.Count)}.",
                12.5, muted: true, wrap: true).With(t => t.Margin = new Thickness(0, 16, 0, 8)));
            if (!Outdated)
                _content.Children.Add(WriteButton("Write again"));
        }
        else
        {
            AddMeetingList(stored);
            // Without a usable text model, the write button is replaced by a link to the settings
            // window.
            if (_model.CanWrite)
            {
                _content.Children.Add(WriteButton("Write the review", prominent: true)
                    .With(b => b.Margin = new Thickness(0, 18, 0, 6)));
                _content.Children.Add(Ui.Text("Written from the meetings' notes by your text model. Kept here once written.",
                    12.5, muted: true, wrap: true));
            }
            else
            {
                _content.Children.Add(Ui.Row(12,
                    Ui.Text("Choose a text model to write a review of the week.", 13.5, muted: true, wrap: true),
                    Ui.Outline("Choose model", () => WindowsHost.ShowSettings())).With(r => r.Margin = new Thickness(0, 18, 0, 0)));
            }
        }

        // Reached only from the saved and not-yet-written branches.
        AddFailure();
    }

    void AddFailure()
    {
        if (_model.Error is { } failure)
            _content.Children.Add(Ui.Notice(failure, alert: true)
                .With(n => n.Margin = new Thickness(0, 12, 0, 0)));
    }

    void AddMeetingList(List<StoredTranscript> stored)
    {
        _content.Children.Add(Ui.SectionLabel("This week's meetings")
            .With(t => t.Margin = new Thickness(0, 14, 0, 8)));
        foreach (var meeting in stored)
        {
            var button = Ui.Plain(Ui.Row(10, Ui.Icon("\uE8BD", 13, "Accent"),
                Ui.Text($"{meeting.Title}  ·  {meeting.Date.LocalDateTime:dddd}", 14)), () => _open(meeting.Id));
            button.Padding = new Thickness(14, 10, 14, 10);
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            // Each meeting is a card that opens that meeting by id; the weekday is taken from its
            // local date.
            _content.Children.Add(Ui.Card(button, 2, "Surface")
                .With(c => c.Margin = new Thickness(0, 0, 0, 6)));
        }
    }

    Button WriteButton(string title, bool prominent = false)
    {
        // The review is written from Meetings, the selection from the whole library, and not from
        // the Stored list shown on the page.
        var button = Ui.LabeledIconButton("\uE945", title,
            () => _model.WriteAsync(Meetings), prominent ? "FilledButton" : "OutlineButton");
        button.HorizontalAlignment = HorizontalAlignment.Left;
        // Disabled while any write is in progress, even one for another week, and whenever the
        // model cannot write.
        button.IsEnabled = _model.Writing is null && _model.CanWrite;
        return button;
    }

    /// <summary>
    /// BeginInvoke queues Render on the UI thread, so Changed can be raised from any thread; every
    /// change queues one full rebuild.
    /// </summary>
    void OnChanged() => Application.Current.Dispatcher.BeginInvoke(Render);
    void Unloaded(object? _, RoutedEventArgs _1) => _model.Changed -= OnChanged;

    /// <summary>
    /// Count(1) gives "1 meeting", and Count(0) gives "0 meetings".
    /// </summary>
    static string Count(int n) => n == 1 ? "1 meeting" : $"{n} meetings";
}
