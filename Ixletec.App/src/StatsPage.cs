/*
 * Builds a statistics screen with two cards, one for dictation and one for meetings. Each card
 * shows totals for a chosen period, a per-day bar chart and a per-app breakdown that can be folded
 * away. View hands out one long-lived ContentControl as the host. Choosing a period or opening a
 * fold changes a field and calls Rerender, which rebuilds the whole tree and swaps it into the
 * host. The period field feeds both Since, the cutoff for totals, and ChartDays, the chart width,
 * so both cards read the same span.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Ixletec.Core;

namespace Ixletec.App;

/// <summary>How much dictating and meeting capturing save. Local only: the dictation totals come from
/// the local dictation store, the meeting totals from what you already keep on this computer.</summary>
public sealed class StatsPage
{
    /// <summary>
    /// Each call renders fresh content but returns the same host, so a caller can keep the host in
    /// place while later renders replace only what is inside it.
    /// </summary>
    public UIElement View()
    {
        _host.Content = Render();
        return _host;
    }

    /// <summary>The account of meetings at or after this date, or nothing at all when every meeting counts.</summary>
    DateTimeOffset? Since => _days == 0 ? null : new DateTimeOffset(DateTime.Today.AddDays(-_days + 1));

    /// <summary>How many days the per-day chart shows: at least a week, and at most a month.</summary>
    int ChartDays => _days is > 30 or 0 ? 30 : Math.Max(_days, 7);

    void Rerender()
    {
        // The offset is read from the old ScrollViewer before it is replaced. When the content is
        // anything else, the offset is zero and no restore is scheduled.
        var offset = (_host.Content as ScrollViewer)?.VerticalOffset ?? 0;
        var view = Render();
        _host.Content = view;
        // The new ScrollViewer is only given the old offset after a layout pass, once its new
        // content has a height to scroll through.
        if (view is ScrollViewer scroll && offset > 0) scroll.LayoutUpdated += Restore;

        void Restore(object? sender, EventArgs e)
        {
            // Unsubscribing first makes the restore happen once, so later layout passes do not
            // keep pulling the view back to the saved offset.
            scroll.LayoutUpdated -= Restore;
            scroll.ScrollToVerticalOffset(offset);
        }
    }

    UIElement Render()
    {
        var stack = new StackPanel
        {
            Margin = new Thickness(48, 40, 48, 40),
            MaxWidth = 900,
        };

        var segment = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(2),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        segment.SetResourceReference(Border.BackgroundProperty, "Hover");
        var period = Ui.Row(0, []);
        // A span of 0 stands for all time, which matches the zero case in Since and ChartDays.
        foreach (var (span, label) in new[] { (7, "7 days"), (30, "30 days"), (0, "All time") })
        {
            var item = new RadioButton { Content = label, GroupName = "statsperiod", IsChecked = _days == span };
            item.SetResourceReference(FrameworkElement.StyleProperty, "SegmentItem");
            // The handler is attached after IsChecked is set, so the button already checked for
            // the current period does not fire it during construction and start another render.
            item.Checked += (_, _) => { _days = span; Rerender(); };
            period.Children.Add(item);
        }
        segment.Child = period;

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 22) };
        // The last child of a DockPanel fills the remaining space. The segment is docked right and
        // added before the title, so the title takes whatever width is left.
        DockPanel.SetDock(segment, Dock.Right);
        header.Children.Add(segment);
        header.Children.Add(Ui.Title("Statistics"));
        stack.Children.Add(header);

        stack.Children.Add(DictationCard());
        stack.Children.Add(Ui.With(MeetingsCard(), (Border c) => c.Margin = new Thickness(0, 18, 0, 0)));

        stack.Children.Add(Ui.With(Ui.Text(
            "Time saved is an estimate compared with typing at 40 words per minute.",
            11.5, null, secondary: true, wrap: true), (TextBlock t) => t.Margin = new Thickness(4, 14, 0, 0)));
        return Ui.Scroll(stack);
    }

    Border DictationCard()
    {
        var stats = DictationController.Shared.Store.Stats;
        // Since is null for all time, so the per-app rows then cover every dictation in the store.
        var rows = stats.UsageByApp(Since);

        var card = new StackPanel();
        card.Children.Add(SectionTitle("\uE720", "Dictation"));
        // The empty message depends only on rows within the period. With no dictation in it, the
        // figures, chart and breakdown are all skipped.
        if (rows.Count == 0)
        {
            card.Children.Add(Empty("Dictate something to see your activity here."));
            return Ui.Card(card, 22);
        }

        var words = rows.Sum(u => u.Words);
        var dictations = rows.Sum(u => u.Dictations);
        var saved = rows.Sum(u => u.EstimatedTypingSecondsSaved);

        card.Children.Add(Figures(
            Figure("Words", words.ToString("N0")),
            Figure("Dictations", dictations.ToString("N0")),
            Figure("Time saved", Duration(saved), prominent: true)));

        // The label uses the number of days returned rather than ChartDays. For example, a 7-day
        // period gives ChartDays 7, while 30 days and all time both give 30.
        var days = stats.WordsPerDay(ChartDays, null);
        card.Children.Add(Ui.With(
            Ui.SectionLabel($"Words per day · last {days.Count} days"),
            (TextBlock t) => t.Margin = new Thickness(0, 20, 0, 6)));
        card.Children.Add(Chart(days.Select(d => (d.Day.LocalDateTime, (double)d.Words,
            d.Words == 0 ? $"{d.Day.LocalDateTime:dddd, d MMMM}: nothing dictated"
                         : $"{d.Day.LocalDateTime:dddd, d MMMM}: {d.Words:N0} words")).ToList()));

        // Flooring the largest count at 1 keeps the divisor above zero, so bar fractions stay
        // finite even when every app reports zero words.
        var most = Math.Max(1, rows.Max(u => u.Words));
        card.Children.Add(Folded("By app · " + Apps(rows.Count), _showsDictationApps,
            open => { _showsDictationApps = open; Rerender(); }, () =>
        {
            // This factory runs only when the section is open, because Folded calls it just in
            // that case.
            return Ui.Stack(12, rows.Select(u =>
                AppRow(u.App, $"{u.Words:N0} words · {u.Dictations} dictation{(u.Dictations == 1 ? "" : "s")}",
                    u.Words / (double)most)).ToArray());
        }));
        return Ui.Card(card, 22);
    }

    Border MeetingsCard()
    {
        // The library reads its own files each time it asks for them, so the numbers follow meetings
        // the moment they are recorded, imported or renamed.
        var all = new TranscriptStore();
        // Reload runs on every render, so each period switch or fold toggle re-reads the stored
        // meetings.
        all.Reload();
        var meetings = all.Transcripts.Select(t => t.Transcript).ToList();

        var since = Since;
        // YourShare may come back null. The tile then shows a dash instead of a percentage.
        var summary = MeetingStats.Summary(meetings, since, AppSettings.Shared.LocalUserName);

        var card = new StackPanel();
        card.Children.Add(SectionTitle("\uE8BD", "Meetings"));
        if (summary.Meetings == 0)
        {
            card.Children.Add(Empty("Record a meeting to see how much of your time they take."));
            return Ui.Card(card, 22);
        }

        card.Children.Add(Figures(
            Figure("Meetings", summary.Meetings.ToString("N0")),
            Figure("Total", Duration(summary.Seconds)),
            Figure("Average", Duration(summary.AverageSeconds)),
            Figure("You spoke", summary.YourShare is { } share ? $"{share:P0}" : "–", prominent: true)));

        // The per-day chart takes ChartDays and no cutoff, so it always spans a fixed window
        // whatever the totals above it count.
        var days = MeetingStats.PerDay(meetings, ChartDays);
        card.Children.Add(Ui.With(
            Ui.SectionLabel($"Meetings per day · last {days.Count} days"),
            (TextBlock t) => t.Margin = new Thickness(0, 20, 0, 6)));
        card.Children.Add(Chart(days.Select(d => (d.Day, (double)d.Meetings,
            d.Meetings == 0
                ? $"{d.Day:dddd, d MMMM}: no meetings"
                : $"{d.Day:dddd, d MMMM}: {d.Meetings} {(d.Meetings == 1 ? "meeting" : "meetings")}, {Duration(d.Seconds)}")).ToList()));

        var apps = MeetingStats.ByApp(meetings, since);
        // The breakdown appears only when at least one entry names an app. An entry without one is
        // labelled "Earlier meetings", drawn muted, and left out of the app count in the heading.
        if (apps.Any(a => a.App != null))
        {
            // As with dictation, the largest value is floored at 1 so each bar's fraction
            // a.Seconds / most stays finite.
            var most = Math.Max(1, apps.Max(a => a.Seconds));
            card.Children.Add(Folded("By app · " + Apps(apps.Count(a => a.App != null)), _showsMeetingApps,
                open => { _showsMeetingApps = open; Rerender(); }, () =>
            {
                return Ui.Stack(12, apps.Select(a =>
                    AppRow(a.App ?? "Earlier meetings",
                        $"{a.Meetings} meeting{(a.Meetings == 1 ? "" : "s")} · {Duration(a.Seconds)}",
                        a.Seconds / most, muted: a.App == null)).ToArray());
            }));
        }
        return Ui.Card(card, 22);
    }

    static string Apps(int n) => n == 1 ? "1 app" : $"{n} apps";

    /// <summary>How far back to count, as a number of days; zero for every meeting there is.</summary>
    int _days = 30;

    readonly ContentControl _host = new();

    /// <summary>
    /// These flags live on the page rather than in the tree, so an open breakdown stays open across
    /// the full rebuild that each Rerender does.
    /// </summary>
    bool _showsDictationApps, _showsMeetingApps;

    static UIElement SectionTitle(string glyph, string title) =>
        Ui.With(Ui.Row(8, Ui.Icon(glyph, 15, "Accent"), Ui.Text(title, 17, FontWeights.SemiBold)),
            (StackPanel r) => r.Margin = new Thickness(0, 0, 0, 16));

    static UIElement Empty(string text) =>
        Ui.With(Ui.Text(text, 13, secondary: true, wrap: true), (TextBlock t) =>
        {
            t.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            t.Margin = new Thickness(0, 30, 0, 30);
        });

    static UIElement Figures(params UIElement[] figures)
    {
        // Setting one column per figure gives every tile an equal share of the width, whether a
        // card passes three tiles or four.
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = figures.Length };
        foreach (var figure in figures) grid.Children.Add(figure);
        return grid;
    }

    static Border Figure(string title, string value, bool prominent = false)
    {
        var box = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 10, 0),
            Child = Ui.Stack(6, Ui.Text(title, 12, secondary: true), Ui.Text(value, 23, FontWeights.SemiBold)),
        };
        // The prominent tile takes a different background resource, which sets the headline number
        // apart.
        box.SetResourceReference(Border.BackgroundProperty, prominent ? "Lavender" : "Canvas");
        return box;
    }

    static UIElement Chart(List<(DateTime Day, double Value, string Tip)> days)
    {
        // Heights scale against the largest value, floored at 1. For values 0, 5 and 10, the bars
        // are 2, 55 and 110 pixels tall; a zero day keeps the 2-pixel minimum.
        var max = Math.Max(1, days.Max(d => d.Value));
        var grid = new Grid { Height = 140 };
        // Each day gets an equal star column, so the bars share the width evenly however many days
        // are drawn.
        foreach (var _ in days) grid.ColumnDefinitions.Add(new ColumnDefinition());

        for (var i = 0; i < days.Count; i++)
        {
            var (day, value, tip) = days[i];
            // The 22-pixel bottom margin lifts the bar above the date label, which sits at the
            // bottom of the same grid cell.
            var bar = new Rectangle
            {
                RadiusX = 4,
                RadiusY = 4,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Height = Math.Max(2, 110 * value / max),
                Margin = new Thickness(3, 0, 3, 22),
                ToolTip = tip,
            };
            // Empty days keep their place in the row, so quiet stretches read as what they are. The big
            // relative labels ("last 30 days") count every day, but the axis reads plain calendar
            // dates, and past two weeks only every third one, so they do not run into each other.
            bar.SetResourceReference(Shape.FillProperty, value > 0 ? "Accent" : "Stroke");

            var label = Ui.With(Ui.Text(day.ToString("dd"), 10.5, secondary: true), (TextBlock t) =>
            {
                t.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                t.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            });
            // For 30 days, labels show at indices 0, 3, … 27 and at 29, the last day. Charts of 14
            // days or fewer show every label. Hidden labels still take up their space.
            if (days.Count > 14 && i % 3 != 0 && i != days.Count - 1) label.Visibility = Visibility.Hidden;

            Grid.SetColumn(bar, i);
            Grid.SetColumn(label, i);
            grid.Children.Add(bar);
            grid.Children.Add(label);
        }
        return grid;
    }

    /// <summary>A heading that opens its own account: an app breakdown is long enough to lead with a
    /// number instead of burying it, so it folds.</summary>
    static UIElement Folded(string title, bool open, Action<bool> toggle, Func<UIElement> content)
    {
        var row = new DockPanel();
        var chevron = Ui.With(Ui.Icon("\uE70D", 10), (TextBlock i) =>
        {
            i.FontWeight = FontWeights.SemiBold;
            i.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            i.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            // The chevron is turned 180 degrees when the section is open, and it turns back when
            // the section is closed.
            i.RenderTransform = new RotateTransform(open ? 180 : 0);
        });
        DockPanel.SetDock(chevron, Dock.Right);
        row.Children.Add(chevron);
        row.Children.Add(Ui.With(Ui.Text(title, 12, FontWeights.Medium), (TextBlock t) => t.VerticalAlignment = System.Windows.VerticalAlignment.Center));
        var header = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(12),
            Child = row,
        };
        header.SetResourceReference(Border.BackgroundProperty, "Canvas");
        header.Opacity = 1;
        // The click passes the opposite of the open value captured at build time. This is correct
        // because every toggle triggers a rebuild with the new value.
        var button = Ui.Plain(header, () => toggle(!open));
        button.Padding = new Thickness(0);
        button.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        // Content is built only when open, so a closed breakdown creates no rows at all.
        return Ui.With(Ui.Stack(14, button, open ? content() : null), (StackPanel s) => s.Margin = new Thickness(0, 18, 0, 0));
    }

    static UIElement AppRow(string name, string detail, double fraction, bool muted = false)
    {
        var top = new DockPanel();
        var amount = Ui.Text(detail, 12.5, secondary: true);
        DockPanel.SetDock(amount, Dock.Right);
        top.Children.Add(amount);
        top.Children.Add(Ui.Text(name, 13.5, FontWeights.Medium, secondary: muted));

        var track = new Grid { Height = 6, Margin = new Thickness(0, 5, 0, 0) };
        // The two star columns split the track by fraction. For example, 0.25 gives 0.25* and
        // 0.75*. The 0.01 floor keeps a sliver for a zero value, and the fill sits in the first
        // column.
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.01, fraction), GridUnitType.Star) });
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, 1 - fraction), GridUnitType.Star) });
        // MinWidth keeps the fill visible as a short stub even when its star column works out to
        // almost nothing.
        var fill = new Border { CornerRadius = new CornerRadius(3), MinWidth = 3 };
        fill.SetResourceReference(Border.BackgroundProperty, muted ? "Stroke" : "Accent");
        track.Children.Add(fill);

        return Ui.Stack(0, top, track);
    }

    /// <summary>Above an hour as whole hours and minutes ("8 h 10 min"), below as whole minutes,
    /// which is what the rows and tiles show.</summary>
    static string Duration(double seconds) => seconds >= 3600
        ? $"{(int)(seconds / 3600)} h {(int)(seconds % 3600 / 60)} min"
        : $"{Math.Round(seconds / 60):0} min";
}
