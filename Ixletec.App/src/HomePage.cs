/*
 * Builds the app's start page as a WPF element tree in code and rebuilds it whenever the dictation
 * store, the dictation controller or the shared meeting controller reports a change while the page
 * is visible. Refresh clears the body panel and adds, in order, the greeting, a banner per
 * interrupted meeting, a problem card, the three action tiles, the recent-meetings and
 * weekly-statistics cards, and the searchable dictation history. Saved meetings are read into a
 * TranscriptStore only when marked stale, and the history list panel is kept across refreshes so
 * its measured height can hold the page steady during a search. Events from other threads are
 * marshalled to the UI dispatcher before anything is touched, and View must be called to create
 * the scroll viewer before any event-driven refresh can run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Ixletec.Core;

using static Ixletec.App.Ui;

namespace Ixletec.App;

/// <summary>
/// The start page: a greeting, the main actions, the latest meetings, the week's
/// statistics and the dictation history.
/// </summary>
public sealed class HomePage
{
    /// <summary>
    /// Shared controller instance; its store, flags and error text feed the problem card, the
    /// popover status line, the week card and the history.
    /// </summary>
    private readonly DictationController _dictation = DictationController.Shared;
    /// <summary>
    /// Created lazily on the first View call; until then IsShown is false and every event-driven
    /// refresh is skipped.
    /// </summary>
    private ScrollViewer? _view;
    // The history's height without a search, kept as its minimum while a search
    // filters it, so the page does not jump while typing.
    private double _listHeight;

    /// <summary>
    /// The outer column and the body it holds are created once; Refresh only swaps the body's
    /// children, so the scroll viewer wrapping the column stays the same object.
    /// </summary>
    private readonly Border _column = new() { Padding = new(36, 30, 36, 36), MaxWidth = 1040 };
    private readonly StackPanel _body = new();
    /// <summary>
    /// Kept as a field rather than rebuilt per refresh, so the SizeChanged handler below and its
    /// MinHeight survive each redraw of the page.
    /// </summary>
    private readonly StackPanel _dictations = new();
    /// <summary>
    /// Cache of saved meetings, reloaded by Refresh only when _meetingsLoaded is false.
    /// </summary>
    private readonly TranscriptStore _meetings = new();
    /// <summary>
    /// Current search text; empty means no filter. It outlives the search box, which Refresh
    /// recreates with this text.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// False at start and after TranscriptsChanged; Refresh sets it true after one reload attempt.
    /// </summary>
    private bool _meetingsLoaded;

    public HomePage()
    {
        // The column is wired to the body once here; later work only fills the body.
        _column.Child = _body;

        // Records the list's height only while no search is active, so a filtered render can use
        // the unfiltered height as its floor.
        _dictations.SizeChanged += (_, _) =>
        {
            if (_query.Length == 0) _listHeight = _dictations.ActualHeight;
        };
        // Store changes may arrive off the UI thread, so the refresh is queued on the dispatcher
        // before any element is touched.
        _dictation.Store.Changed += () => Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // A hidden page is not rebuilt; View refreshes it the next time it is shown.
            if (IsShown) Refresh();
        });
        _dictation.PropertyChanged += (_, e) =>
        {
            // Only these four properties change what the page draws; any other property change is
            // ignored to avoid needless rebuilds.
            if (e.PropertyName is nameof(DictationController.ModelReady) or
                nameof(DictationController.ModelLoading) or
                nameof(DictationController.LastError) or
                nameof(DictationController.HotkeyActive))
                Application.Current.Dispatcher.BeginInvoke(() => { if (IsShown) Refresh(); });
        };

        // The recovery banner and the meeting tile draw from the meeting controller,
        // so the start page follows its state the same way dictations follow the store.
        MeetingController.Shared.PropertyChanged += (_, e) =>
        {
            // Only the list of interrupted meetings affects this page among the meeting
            // controller's properties.
            if (e.PropertyName == nameof(MeetingController.Interrupted))
                Application.Current.Dispatcher.BeginInvoke(() => { if (IsShown) Refresh(); });
        };
        // The record tile's title and action depend on IsBusy, so any state change redraws it.
        MeetingController.Shared.StateChanged += _ =>
            Application.Current.Dispatcher.BeginInvoke(() => { if (IsShown) Refresh(); });
        // A meeting saved on another page invalidates the list cached the last time
        // this page drew, so the recent-meetings card reloads on the next refresh.
        MeetingController.Shared.TranscriptsChanged += () =>
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                // Cleared even when the page is hidden, so the reload happens on the next View
                // instead of being lost.
                _meetingsLoaded = false;
                if (IsShown) Refresh();
            });
    }

    /// <summary>
    /// True only once View has created the viewer and WPF reports it visible.
    /// </summary>
    private bool IsShown => _view?.IsVisible == true;

    /// <summary>
    /// Refreshes on every call, so a page that missed updates while hidden is current when shown
    /// again.
    /// </summary>
    public UIElement View()
    {
        Refresh();
        // The ??= keeps one scroll viewer, and with it the scroll position, across repeated calls.
        return _view ??= Scroll(_column);
    }

    /// <summary>
    /// Rebuilds every section from current state; the order of additions below is the top-to-bottom
    /// order on screen.
    /// </summary>
    private void Refresh()
    {
        // The meetings are read once per change, not on every draw.
        if (!_meetingsLoaded)
        {
            // Reload failures are logged and the cache keeps whatever it held, so the page still
            // draws.
            try { _meetings.Reload(); }
            catch (Exception ex) { Log.File($"home: meetings not read: {ex.Message}"); }
            // Set even after a failure, so a failed read is not retried on every redraw but only
            // after the next TranscriptsChanged.
            _meetingsLoaded = true;
        }

        // Every section below is rebuilt from scratch; nothing from the previous draw is reused
        // except the dictation list panel.
        _body.Children.Clear();

        // The greeting takes the local hour and the user name from settings; see Greeting for the
        // rules.
        _body.Children.Add(Stack(4,
            Text(Greeting(DateTime.Now, AppSettings.Shared.LocalUserName), 28, FontWeights.Bold),
            Text("Ready to capture your thoughts?", 13, muted: true, wrap: true))
            .With(s => s.Margin = new Thickness(0, 4, 0, 0)));

        // A meeting that was cut off surfaces above everything else on the page: its
        // audio survived and can still be turned into a transcript.
        foreach (Ixletec.Core.MeetingRecovery.Interrupted meeting in MeetingController.Shared.Interrupted)
        {
            // Each interrupted meeting gets its own card; the loop variable is captured per
            // iteration, so each card's buttons act on their own meeting.
            Border card = Card(Leading(12, Icon("\uE7BA", 16, "Danger"),
                new DockPanel().With(d =>
                {
                    // Finish starts the asynchronous finish and does not await it; Dismiss
                    // discards the recording. Either changes Interrupted, which redraws the page.
                    StackPanel row = Ui.Row(6,
                        Filled("Finish it",
                               () => MeetingController.Shared.FinishAsync(meeting)),
                        Plain("Dismiss",
                              () => MeetingController.Shared.Discard(meeting)));
                    // The buttons are docked right before the text is added, so the text fills
                    // what remains and wraps beside them.
                    DockPanel.SetDock(row, Dock.Right);
                    d.Children.Add(row);
                    // AvailableMs is divided by 1000 because Timestamp takes seconds; 90500 ms
                    // becomes 90.5 s.
                    d.Children.Add(Text(
                        $"\"{meeting.Title}\" from {meeting.StartedAt.LocalDateTime:g} was interrupted " +
                        $"({TranscriptExporter.Timestamp(meeting.AvailableMs / 1000.0)} recorded).",
                        13.5, wrap: true).With(t => t.VerticalAlignment = VerticalAlignment.Center));
                })), 14, "Lavender");
            _body.Children.Add(card.With(c => c.Margin = new Thickness(0, 26, 0, 0)));
        }

        // Problem returns null when the hotkey, model and last error are all fine, and then no
        // card is added.
        if (Problem() is Border problem)
        {
            _body.Children.Add(problem.With(c => c.Margin = new Thickness(0, 26, 0, 0)));
        }

        // Each section gets the same 26-pixel top gap so spacing stays uniform whichever optional
        // cards appear.
        _body.Children.Add(Tiles().With(t => t.Margin = new Thickness(0, 26, 0, 0)));
        _body.Children.Add(MeetingsAndWeek().With(t => t.Margin = new Thickness(0, 26, 0, 0)));

        // The search box is docked right before the title is added, so the title takes the
        // remaining width.
        DockPanel header = new() { Margin = new Thickness(0, 30, 0, 0) };
        UIElement search = Search();
        DockPanel.SetDock(search, Dock.Right);
        header.Children.Add(search);
        header.Children.Add(Text("Recent dictations", 15, FontWeights.SemiBold)
            .With(t => t.VerticalAlignment = VerticalAlignment.Center));
        _body.Children.Add(header);

        // The list panel is reused, so it is re-added to the freshly cleared body on every
        // refresh.
        _dictations.Margin = new Thickness(0, 26, 0, 0);
        _body.Children.Add(_dictations);

        // Fills the list last, after it is in the tree, so its SizeChanged handler sees real
        // sizes.
        RenderDictations();
    }

    // The page's three actions: dictate, record a meeting, open the saved meetings.
    private FrameworkElement Tiles()
    {
        // Read once per build; the record tile reflects IsBusy as of this refresh and is redrawn
        // through StateChanged.
        MeetingController meeting = MeetingController.Shared;
        // The configured hotkey's display symbol, shown on the tile and in every popover hint.
        string trigger = SettingsEnums.Symbol(AppSettings.Shared.Hotkey);

        // Three equal columns, so all tiles share one width whatever their text.
        UniformGrid row = new() { Columns = 3 };

        // The tile names the shortcut; the full mechanics open in a popover on click.
        Border dictate = HomeTile("\uE720", "Dictate",
            Ui.Row(4, Text("Hold", 11.5, muted: true), KeyCap(trigger), Text("anywhere", 11.5, muted: true)),
            true);

        // StaysOpen false closes the popover on any click outside it, including a click on the
        // tile itself.
        Popup howTo = new()
        {
            PlacementTarget = dictate, Placement = PlacementMode.Bottom, StaysOpen = false,
            AllowsTransparency = true, VerticalOffset = 6, PopupAnimation = PopupAnimation.Fade,
        };
        // The last line shows the model and rewriting engine as of this build, via StatusText.
        howTo.Child = Card(Stack(10,
                Text("Dictate into any text field", 13, FontWeights.SemiBold),
                ShortcutHint(trigger, "Hold and speak, release to insert"),
                ShortcutHint(trigger, "Hands-free; tap again to insert", repeated: true),
                ShortcutHint("esc", "Cancel"),
                Text(StatusText(), 11, muted: true).With(t => t.Margin = new Thickness(0, 4, 0, 0))),
            16, "Surface")
            .With(c =>
            {
                // The margin gives the drop shadow room inside the transparent popup so it is not
                // clipped.
                c.Margin = new Thickness(12);
                c.Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Opacity = 0.16 };
            });

        // A click on the tile while the popover is open first closes it; without the
        // pause the same click would open it again.
        DateTime closedAt = DateTime.MinValue;
        // Remembers when the popover last closed; MinValue at start means the first click always
        // opens it.
        howTo.Closed += (_, _) => closedAt = DateTime.UtcNow;
        Clickable(dictate, () =>
        {
            // A click within 300 ms of closing is the click that closed it, so it is ignored
            // rather than reopening the popover.
            if ((DateTime.UtcNow - closedAt).TotalMilliseconds > 300) howTo.IsOpen = true;
        });

        // While a meeting runs the tile switches from starting one to showing the live transcript.
        Border record = HomeTile("\uE7C8",
            meeting.IsBusy ? "Meeting in progress" : "Record meeting",
            Text(meeting.IsBusy ? "Show the live transcript" : "A call, or this room", 11.5, muted: true),
            false);
        Clickable(record, () =>
        {
            // The start task is discarded; its progress reaches this page through StateChanged.
            if (meeting.IsBusy) WindowsHost.ShowMain(Section.Live);
            else _ = meeting.StartMeetingAsync();
        });

        // Counts all saved transcripts in the cache, not only the four shown in the meetings card.
        int saved = _meetings.Transcripts.Count;
        Border view = HomeTile("\uE8BD", "Meetings",
            Text(saved == 1 ? "1 saved" : $"{saved} saved", 11.5, muted: true),
            false);
        Clickable(view, () => WindowsHost.ShowMain(Section.Notes));

        // Outer tiles get 8 pixels on their inner side and the middle one 4 on each side, so both
        // gaps between tiles come to 12.
        dictate.Margin = new Thickness(0, 0, 8, 0);
        record.Margin = new Thickness(4, 0, 4, 0);
        view.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(dictate);
        row.Children.Add(record);
        row.Children.Add(view);

        // The popup sits in the same grid as the tiles so it belongs to the page's tree, while
        // PlacementTarget anchors it under the dictate tile.
        return new Grid().With(g =>
        {
            g.Children.Add(row);
            g.Children.Add(howTo);
        });
    }

    /// <summary>A tile: an icon badge on top, the title and one line of detail at the bottom.</summary>
    private static Border HomeTile(string glyph, string title, UIElement detail, bool prominent = false)
    {
        // The prominent tile inverts the colors: a Surface badge on a Lavender tile, against a
        // Lavender badge on a Surface tile for the others.
        Border badge = new()
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(9),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = Icon(glyph, 15, "Accent").With(i => i.HorizontalAlignment = HorizontalAlignment.Center),
        };
        // A resource reference rather than a fixed brush, so the badge follows theme changes.
        badge.SetResourceReference(Border.BackgroundProperty,
            prominent ? "Surface" : "Lavender");
        badge.Opacity = prominent ? 0.85 : 1;

        // Only a FrameworkElement can take a fixed height; any other UIElement is left as given.
        if (detail is FrameworkElement lines)
        {
            // One fixed line for the detail, so the titles line up across the tiles.
            lines.Height = 18;
            lines.VerticalAlignment = VerticalAlignment.Center;
        }

        // The badge docks to the top and the text to the bottom, with LastChildFill off, so spare
        // height opens up between them.
        StackPanel stack = Stack(3, Text(title, 13.5, FontWeights.SemiBold), detail);
        DockPanel content = new() { LastChildFill = false };
        DockPanel.SetDock(badge, Dock.Top);
        DockPanel.SetDock(stack, Dock.Bottom);
        content.Children.Add(badge);
        content.Children.Add(stack);

        // Built on SoftCard so the tile carries the DropShadowEffect that Clickable requires.
        Border tile = SoftCard(content, prominent ? "Lavender" : "Surface");
        tile.Padding = new Thickness(16);
        // Equal height on all three regardless of how many lines the detail wraps to.
        tile.MinHeight = 112;
        return tile;
    }

    /// <summary>The shared card treatment: a hairline border and a soft shadow.</summary>
    internal static Border SoftCard(UIElement child, string fill = "Surface") =>
        new Border { Child = child, CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1) }
            .With(b => b.Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Direction = 270, Opacity = 0.05 })
            .With(b => b.SetResourceReference(Border.BackgroundProperty, fill))
            .With(b => b.SetResourceReference(Border.BorderBrushProperty, "Stroke"));

    /// <summary>
    /// Makes a card respond to the pointer: a hand cursor, a one-pixel rise, and a soft
    /// sink on press, so the card looks like the action it is.
    /// </summary>
    private static void Clickable(Border card, Action action)
    {
        // Applied after the scale in the group, so the lift moves the already scaled card.
        TranslateTransform lift = new();
        // Sink the card under the pointer rather than fading it: pressing into it is
        // the physical model.
        ScaleTransform press = new(1, 1);
        // Scaling about the center makes the card shrink evenly inward instead of toward its
        // top-left corner.
        card.RenderTransformOrigin = new Point(0.5, 0.5);
        card.RenderTransform = new TransformGroup { Children = { press, lift } };
        card.Cursor = Cursors.Hand;
        // Requires a card whose Effect is a DropShadowEffect, as SoftCard provides; the hover
        // handlers mutate this same effect instance.
        DropShadowEffect shadow = (DropShadowEffect)card.Effect;

        card.MouseEnter += (_, _) => { lift.Y = -1; shadow.Opacity = 0.11; shadow.BlurRadius = 20; shadow.ShadowDepth = 5; };
        card.MouseLeave += (_, _) =>
        {
            // Leaving also cancels a press in progress, so releasing outside the card never
            // triggers the action.
            lift.Y = 0; press.ScaleX = press.ScaleY = 1;
            shadow.Opacity = 0.05; shadow.BlurRadius = 10; shadow.ShadowDepth = 2;
        };
        // Marking the event handled stops a parent from also reacting to the press.
        card.MouseLeftButtonDown += (_, e) => { press.ScaleX = press.ScaleY = 0.975; e.Handled = true; };
        card.MouseLeftButtonUp += (_, e) =>
        {
            // The action fires only if the press began on this card and the pointer did not leave;
            // a release after a press elsewhere finds the scale at 1 and does nothing.
            bool pressed = press.ScaleX < 1;
            press.ScaleX = press.ScaleY = 1;
            if (!pressed) return;
            e.Handled = true;
            action();
        };
    }

    // A key drawn as a keycap, so a shortcut reads as a key.
    private static Border KeyCap(string label) =>
        new Border { CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(1),
            Padding = new Thickness(7, 2, 7, 2), VerticalAlignment = VerticalAlignment.Center,
            Child = Text(label, 11, FontWeights.Medium) }
        .With(b =>
        {
            // Theme resources keep the keycap matching the cards around it in both light and dark
            // themes.
            b.SetResourceReference(Border.BackgroundProperty, "Surface");
            b.SetResourceReference(Border.BorderBrushProperty, "Stroke");
        });

    // One line of the dictation popover: the key (twice when it is pressed twice) and what it does.
    private static UIElement ShortcutHint(string key, string text, bool repeated = false)
    {
        // The second keycap is null when not repeated, which the Row helper is given as is.
        StackPanel keys = Ui.Row(3, KeyCap(key), repeated ? KeyCap(key) : null);
        // A fixed width for the key column lines up the descriptions of single and doubled keys.
        keys.Width = 56;
        return Ui.Row(8, keys, Text(text, 11.5, muted: true));
    }

    private FrameworkElement MeetingsAndWeek()
    {
        // Both cards are built before the grid so Lay can move them between cells.
        FrameworkElement meetings = MeetingsCard();
        FrameworkElement week = WeekCard();

        // The statistics column has a fixed width, so a history with long lines
        // cannot squeeze it.
        Grid grid = new();
        // The first column takes all width left after the 14-pixel gap and the 250-pixel
        // statistics column.
        grid.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 0 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        // The second row is Auto, so it takes no height while the statistics sit in the first row.
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(meetings);
        grid.Children.Add(week);

        // Below the threshold the two cards cannot share a row, so the statistics drop
        // under the meetings instead of crushing both.
        void Lay(double width)
        {
            // At 624 or more the statistics take column 2 of row 0; at 623 they move to row 1 and
            // span all three columns, and the meetings card spans all three as well.
            bool wide = width >= 624;
            Grid.SetColumn(week, wide ? 2 : 0);
            Grid.SetColumnSpan(week, wide ? 1 : 3);
            Grid.SetRow(week, wide ? 0 : 1);
            Grid.SetColumnSpan(meetings, wide ? 1 : 3);
            // The 14-pixel top margin only separates the stacked cards; side by side, the gap
            // column does that.
            week.Margin = new Thickness(0, wide ? 0 : 14, 0, 0);
        }
        grid.SizeChanged += (_, e) => Lay(e.NewSize.Width);
        // Applies the wide layout before the first SizeChanged, so the first frame is not drawn
        // stacked.
        Lay(800);
        return grid;
    }

    /// <summary>
    /// The four latest meetings, each a title and one line of date, speakers and length.
    /// </summary>
    private FrameworkElement MeetingsCard()
    {
        // Newest first, at most four; fewer saved meetings give fewer rows.
        List<StoredTranscript> recent = _meetings.Transcripts
            .OrderByDescending(t => t.Date).Take(4).ToList();

        StackPanel list = new() { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel head = new() { Margin = new Thickness(18, 16, 18, 8) };
        // "View all" is shown only when there is something to view.
        if (recent.Count > 0)
        {
            Button viewAll = Plain(Ui.Row(3, Text("View all", 12, muted: true), Icon("\uE76C", 9, "Muted")),
                () => WindowsHost.ShowMain(Section.Notes)).With(b => b.Padding = new Thickness(6, 2, 4, 2));
            DockPanel.SetDock(viewAll, Dock.Right);
            head.Children.Add(viewAll);
        }
        head.Children.Add(Text("Recent meetings", 15, FontWeights.SemiBold)
            .With(t => t.VerticalAlignment = VerticalAlignment.Center));
        list.Children.Add(head);

        // With no meetings the card shows a hint instead of rows.
        if (recent.Count == 0)
        {
            list.Children.Add(Text("Meetings you record appear here, with a summary and who said what.", 12.5, muted: true, wrap: true)
                .With(t => t.Margin = new Thickness(18, 4, 18, 18)));
        }

        foreach (StoredTranscript stored in recent)
        {
            // The header is child 0, so a separator goes before every row except the first.
            if (list.Children.Count > 1)
            {
                // The separator starts 64 pixels in, past the glyph column, so it lines up under
                // the text.
                list.Children.Add(new Border { Height = 1, Margin = new Thickness(64, 0, 18, 0) }
                    .With(b => b.SetResourceReference(Border.BackgroundProperty, "Stroke")));
            }

            DockPanel line = new();
            TextBlock chevron = Icon("\uE76C", 10, "Muted").With(i => i.Opacity = 0.7);
            DockPanel.SetDock(chevron, Dock.Right);
            line.Children.Add(chevron);
            line.Children.Add(Ui.Row(12, MeetingGlyph(34),
                Stack(2, Text(stored.Title, 13, FontWeights.Medium), Text(Details(stored), 11.5, muted: true))));

            // Each row is a button opening that meeting by id; the lambda captures the loop
            // variable per iteration.
            Button open = Plain(line, () => WindowsHost.ShowMeeting(stored.Id));
            open.Padding = new Thickness(18, 9, 18, 9);
            open.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // FlatRow replaces the default button chrome, so the row shows only a hover tint.
            open.Template = FlatRow;
            list.Children.Add(open);
        }

        // Clipping keeps a row's hover tint inside the card's rounded corners.
        return SoftCard(list).With(b => b.ClipToBounds = true);
    }

    // A button drawn as a flat row that only tints on hover.
    internal static readonly ControlTemplate FlatRow = BuildFlatRow();

    /// <summary>
    /// Built once into the static FlatRow and shared by every button that uses it.
    /// </summary>
    private static ControlTemplate BuildFlatRow()
    {
        ControlTemplate template = new(typeof(Button));
        // The border is named "b" so the hover trigger can target it by that name.
        FrameworkElementFactory root = new(typeof(Border), "b");
        root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        // A template binding, so each button's Padding, such as the 18 and 9 pixels set per
        // meeting row, is applied inside the template.
        root.SetValue(Border.PaddingProperty,
            new TemplateBindingExtension(Control.PaddingProperty));
        FrameworkElementFactory content = new(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        root.AppendChild(content);
        template.VisualTree = root;
        Trigger hover = new() { Property = UIElement.IsMouseOverProperty, Value = true };
        // A dynamic resource, so the hover tint follows theme changes.
        hover.Setters.Add(new Setter(Border.BackgroundProperty,
            new DynamicResourceExtension("Hover"), "b"));
        template.Triggers.Add(hover);
        return template;
    }

    /// <summary>
    /// The waveform badge that marks a meeting as recorded rather than dictated.
    /// </summary>
    internal static Border MeetingGlyph(double size = 34) =>
        new Border
        {
            Width = size, Height = size,
            CornerRadius = new CornerRadius(size * 0.28),
            Child = Motion.Waveform(size * 0.42, "Accent"),
        }
        .With(b => b.SetResourceReference(Border.BackgroundProperty, "Lavender"));

    /// <summary>
    /// Joins the local date and time, the speaker count when above one, and the length when above
    /// zero, with middle dots between them.
    /// </summary>
    private static string Details(StoredTranscript stored)
    {
        DateTime date = stored.Date.LocalDateTime;
        List<string> parts = new() { $"{date:d MMM}, {date:t}" };

        // Counts what TranscriptLabels.People returns for the distinct speaker labels; a single
        // speaker adds nothing.
        int people = TranscriptLabels.People(stored.Transcript.Segments.Select(s => s.Speaker).Distinct()).Count;
        if (people > 1) parts.Add($"{people} speakers");

        double length = stored.Transcript.Duration;
        if (length > 0)
        {
            // Under a minute prints seconds, otherwise rounded minutes: 42 s stays "42 s" and 200
            // s gives "3 min".
            parts.Add(length < 60 ? $"{Math.Round(length)} s" : $"{Math.Round(length / 60)} min");
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Builds the weekly card: a bar per day, the week's word total with a change against the
    /// previous seven entries, and the time saved and dictation count.
    /// </summary>
    private FrameworkElement WeekCard()
    {
        DictationStats stats = _dictation.Store.Stats;
        // The same series at two lengths; the 14-entry list supplies the comparison week.
        List<(DateTimeOffset day, int words)> days = stats.WordsPerDay(7);
        List<(DateTimeOffset day, int words)> trend = stats.WordsPerDay(14);
        int words = days.Sum(d => d.words);
        // The first seven entries of the fourteen-entry series serve as the week before.
        int previous = trend.Take(7).Sum(d => d.words);

        // Totals across every app since six days ago.
        DateTimeOffset now = DateTimeOffset.Now;
        DateTime today = now.Date;
        // Usage is taken from the local midnight six days back, so today plus six earlier days.
        List<AppUsage> all = stats.UsageByApp(today.AddDays(-6));
        double saved = all.Sum(u => u.EstimatedTypingSecondsSaved);
        int dictations = all.Sum(u => u.Dictations);

        // At least 1 even with no words, so the height division below never divides by zero.
        int max = Math.Max(1, days.Count == 0 ? 1 : days.Max(d => d.words));
        StackPanel bars = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                                  VerticalAlignment = VerticalAlignment.Bottom, Height = 46, Margin = new Thickness(0, 14, 0, 0) };
        for (int i = 0; i < days.Count; i++)
        {
            // Bars scale to the busiest day's 46 pixels with a 4-pixel floor: with a maximum of
            // 800, a 200-word day gets 11.5 pixels and an empty day 4.
            Border bar = new()
            {
                Width = 16,
                Height = Math.Max(4, 46.0 * days[i].words / max),
                CornerRadius = new CornerRadius(3),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(i == 0 ? 0 : 5, 0, 0, 0),
                Opacity = i == days.Count - 1 ? 0.9 : 0.32,
                ToolTip = $"{days[i].day.LocalDateTime:dddd}: {days[i].words} words",
            };
            bar.SetResourceReference(Border.BackgroundProperty, "Accent");
            bars.Children.Add(bar);
        }

        DockPanel headline = new() { Margin = new Thickness(0, 12, 0, 0) };
        // With no words in the comparison week no percentage is shown, which also avoids dividing
        // by zero.
        if (previous > 0)
        {
            // Relative change: 1200 words against 1000 gives 0.2, shown as "↗ 20 %"; 800 against
            // 1000 gives "↘ 20 %".
            double change = (double)(words - previous) / previous;
            StackPanel delta = Ui.Row(2,
                Text(change >= 0 ? "↗" : "↘", 11, FontWeights.SemiBold),
                Text($"{Math.Round(Math.Abs(change) * 100)} %", 11, FontWeights.SemiBold));
            foreach (TextBlock run in delta.Children.OfType<TextBlock>())
            {
                // A rise is colored Positive and a fall only Muted.
                run.SetResourceReference(TextBlock.ForegroundProperty,
                    change >= 0 ? "Positive" : "Muted");
            }
            delta.ToolTip = "Compared with the week before";
            delta.VerticalAlignment = VerticalAlignment.Bottom;
            delta.Margin = new Thickness(0, 0, 0, 6);
            DockPanel.SetDock(delta, Dock.Right);
            headline.Children.Add(delta);
        }
        // "N0" adds culture-specific group separators and no decimals.
        headline.Children.Add(Text(words.ToString("N0"), 26, FontWeights.SemiBold));

        DockPanel statsRow = new();
        StackPanel dictationCell = Stack(1,
            Text(dictations.ToString("N0"), 16, FontWeights.SemiBold).With(t => t.HorizontalAlignment = HorizontalAlignment.Right),
            Text("Dictations", 11.5, muted: true).With(t => t.HorizontalAlignment = HorizontalAlignment.Right));
        DockPanel.SetDock(dictationCell, Dock.Right);
        statsRow.Children.Add(dictationCell);
        statsRow.Children.Add(Stack(1,
            Text(Duration(saved), 16, FontWeights.SemiBold),
            Text("Time saved", 11.5, muted: true)));

        DockPanel label = new();
        TextBlock chevron = Icon("\uE76C", 10, "Muted").With(i => i.Opacity = 0.7);
        DockPanel.SetDock(chevron, Dock.Right);
        label.Children.Add(chevron);
        label.Children.Add(Text("This week", 15, FontWeights.SemiBold));

        // The chart sits on top and the totals at the bottom, so the card fills the
        // row's height without a gap inside either part.
        DockPanel content = new() { LastChildFill = false };
        // The top part and the totals dock to opposite edges with LastChildFill off, so extra
        // height falls between them.
        StackPanel top = Stack(0,
            label,
            bars,
            headline,
            Text("Words dictated", 11.5, muted: true));
        StackPanel totals = Stack(0,
            new Border { Height = 1, Margin = new Thickness(0, 12, 0, 12) }
                .With(b => b.SetResourceReference(Border.BackgroundProperty, "Stroke")),
            statsRow);
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(totals, Dock.Bottom);
        content.Children.Add(top);
        content.Children.Add(totals);

        // The whole card opens the detailed statistics: the week chart is a preview of
        // that page.
        Border card = SoftCard(content).With(b => b.Padding = new Thickness(18));
        card.ToolTip = "Open the statistics";
        // SoftCard supplies the shadow effect that Clickable changes on hover.
        Clickable(card, () => WindowsHost.ShowMain(Section.Stats));
        return card;
    }

    /// <summary>
    /// Seconds under a minute, rounded minutes under an hour, otherwise whole hours and leftover
    /// minutes, both truncated: 3725 s gives "1 h 2 min".
    /// </summary>
    private static string Duration(double seconds) =>
        seconds < 60 ? $"{Math.Round(seconds)} s"
        : seconds < 3600 ? $"{Math.Round(seconds / 60)} min"
        : $"{(int)(seconds / 3600)} h {(int)(seconds % 3600 / 60)} min";

    /// <summary>
    /// Recreated on every Refresh; starting from _query keeps the typed search across redraws.
    /// </summary>
    private UIElement Search()
    {
        System.Windows.Controls.TextBox field = new()
        {
            Text = _query, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(0)
        };
        Placeholder(field, "Search dictations");

        // Filter after a pause: filtering on every keystroke rebuilt the whole history
        // once per key.
        DispatcherTimer settle = new() { Interval = TimeSpan.FromMilliseconds(140) };
        // Runs once per pause: stops itself, then re-filters only if the text differs from the
        // last applied query.
        settle.Tick += (_, _) =>
        {
            settle.Stop();
            if (_query == field.Text) return;
            _query = field.Text;
            // Rebuilds only the list, not the page, so this text box stays in place and keeps
            // focus and caret.
            RenderDictations();
        };
        // Each keystroke restarts the 140 ms wait, so typing continuously defers filtering until
        // typing pauses.
        field.TextChanged += (_, _) => { settle.Stop(); settle.Start(); };

        // Focusing the field would otherwise scroll the page to bring it into view.
        field.RequestBringIntoView += (_, e) => e.Handled = true;

        // Hugging the field gives the icon and the field one visible boundary.
        Border container = new()
        {
            Width = 200, CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6, 10, 6),
            Child = Leading(6, Icon("\uE721", 12, "Muted"), field),
        };
        // The container carries the field's background, so field and icon read as one control.
        container.SetResourceReference(Border.BackgroundProperty, "Hover");
        return container;
    }

    private void RenderDictations()
    {
        // The list is cleared and refilled on each render; the panel object itself stays.
        _dictations.Children.Clear();
        // During a search the list keeps at least the unfiltered height: a 900-pixel history
        // filtered to one card still takes 900 pixels, so the page does not shrink while typing.
        _dictations.MinHeight = _query.Length == 0 ? 0 : _listHeight;

        // A record matches when its text or, if present, its target app contains the query,
        // ignoring case in the current culture.
        List<DictationRecord> visible = _dictation.Store.Records
            .Where(r => _query.Length == 0 ||
                        r.Text.Contains(_query, StringComparison.CurrentCultureIgnoreCase) ||
                        (r.TargetApp?.Contains(_query, StringComparison.CurrentCultureIgnoreCase) ?? false))
            .ToList();

        if (visible.Count == 0)
        {
            // Two empty states: a search with no hits echoes the query, an empty history explains
            // retention.
            string message = _query.Length > 0
                ? "No dictation matches “" + _query + "”."
                : "Your dictations appear here " + RetentionText() + ", ready to copy again.";
            _dictations.Children.Add(SoftCard(Text(message, 12.5, muted: true, wrap: true)
                .With(t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.TextAlignment = TextAlignment.Center; t.Margin = new Thickness(18, 28, 18, 28); })));
            return;
        }

        // Records are grouped by local calendar day, newest day first, and each day becomes a
        // labeled card.
        foreach (IGrouping<DateTime, DictationRecord> day in visible
                     .GroupBy(r => r.Date.LocalDateTime.Date)
                     .OrderByDescending(g => g.Key))
        {
            StackPanel rows = new();
            foreach (DictationRecord record in day.OrderByDescending(r => r.Date))
            {
                // Separators go only between rows, never above the first.
                if (rows.Children.Count > 0)
                    rows.Children.Add(new Border { Height = 1, Margin = new Thickness(18, 0, 18, 0) }
                        .With(b => b.SetResourceReference(Border.BackgroundProperty, "Stroke")));
                rows.Children.Add(Row(record));
            }

            Border card = SoftCard(rows);
            card.ClipToBounds = true;
            // The first group gets no top margin because the list panel already has its own.
            _dictations.Children.Add(Stack(8,
                    Text(NotePresentation.DayLabel(day.First().Date), 12, FontWeights.SemiBold, muted: true)
                        .With(t => t.Margin = new Thickness(4, 0, 0, 0)),
                    card)
                .With(group => group.Margin = new Thickness(0, _dictations.Children.Count == 0 ? 0 : 18, 0, 0)));
        }
    }

    private static string RetentionText()
    {
        // Zero or negative hours means no expiry; 48 or more is shown in whole days by integer
        // division, so 72 gives "for 3 days" and 50 gives "for 2 days", while 36 gives "for 36
        // hours".
        int hours = AppSettings.Shared.DictationRetentionHours;
        if (hours <= 0) return "until you clear them";
        return hours >= 48 ? $"for {hours / 24} days" : $"for {hours} hours";
    }

    private Border Row(DictationRecord record)
    {
        // Label and icon are kept as variables so Copy can swap them to the confirmation state and
        // back.
        TextBlock copyLabel = Text("Copy", 11, FontWeights.Medium, muted: true);
        TextBlock copyIcon = Icon("\uE8C8", 11, "Muted");
        // Built with an empty action; the real handler is attached further down, once row exists,
        // because Copy captures row.
        Button copy = Plain(
            Ui.Row(4, copyIcon, copyLabel),
            () => { });
        copy.Padding = new Thickness(4, 1, 4, 1);

        DockPanel footer = new() { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(copy, Dock.Right);
        footer.Children.Add(copy);

        // App, time, word count and language, with the app and language only when present.
        List<string> details = new();
        if (record.TargetApp is { } app)
        {
            details.Add(app);
        }
        details.Add(record.Date.LocalDateTime.ToString("t"));
        details.Add($"{record.WordCount} words");
        if (record.Language is { } language)
        {
            details.Add(language.ToUpperInvariant());
        }
        // Three spaces separate the parts; the timings tooltip is set only when Timings is not
        // empty.
        footer.Children.Add(Text(string.Join("   ", details), 11, muted: true)
            .With(t => { t.VerticalAlignment = VerticalAlignment.Center; t.ToolTip = record.Timings.Length > 0 ? record.Timings : null; }));

        // A read-only TextBox rather than a TextBlock, so the dictated text can be selected and
        // copied in part.
        TextBox body = new()
        {
            Text = record.Text, IsReadOnly = true, BorderThickness = new Thickness(0),
            Background = Brushes.Transparent, TextWrapping = TextWrapping.Wrap,
            FontSize = 13.5, Padding = new Thickness(0),
        };
        body.SetResourceReference(Control.ForegroundProperty, "Ink");

        Border row = new()
        {
            Padding = new Thickness(18, 14, 18, 14),
            Background = Brushes.Transparent,
            Child = Stack(0, body, footer),
        };

        copy.Click += (_, _) => Copy();

        ContextMenu menu = new();
        menu.Items.Add(new MenuItem { Header = "Copy" }.With(m => m.Click += (_, _) => Copy()));
        // Delete goes through the store, whose Changed event redraws the page without this row.
        menu.Items.Add(new MenuItem { Header = "Delete" }.With(m => m.Click += (_, _) => _dictation.Store.Delete(record)));
        // One menu serves both the row and the text box, so right-clicking the text shows it too.
        row.ContextMenu = menu;
        body.ContextMenu = menu;

        // Copies the text and shows a confirmation that reverts after 1.6 s; each call starts its
        // own timer.
        void Copy()
        {
            CopyText(record.Text);
            copyLabel.Text = "Copied";
            copyIcon.Text = "\uE73E";
            copyLabel.SetResourceReference(TextBlock.ForegroundProperty, "Positive");
            copyIcon.SetResourceReference(TextBlock.ForegroundProperty, "Positive");
            row.SetResourceReference(Border.BackgroundProperty, "Lavender");
            DispatcherTimer reset = new() { Interval = TimeSpan.FromSeconds(1.6) };
            reset.Tick += (_, _) =>
            {
                reset.Stop();
                copyLabel.Text = "Copy";
                copyIcon.Text = "\uE8C8";
                copyLabel.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                copyIcon.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                // Transparent again, matching the row's initial background.
                row.Background = Brushes.Transparent;
            };
            reset.Start();
        }

        return row;
    }

    /// <summary>
    /// Only the highest-priority condition is shown: a missing keyboard hook first, then a loading
    /// model with any download progress, then no model.
    /// </summary>
    private Border? Problem()
    {
        string? problem = !_dictation.HotkeyActive
            ? "The keyboard hook could not be installed. Restart Ixletec; if it persists, check the log under Settings › Help."
            : _dictation.ModelLoading
                ? _dictation.DownloadText.Length > 0 ? _dictation.DownloadText : "Loading the speech model…"
                : !_dictation.ModelReady ? "No speech model is loaded yet. Choose and download one under Settings › Models." : null;

        // Null when there is neither a condition nor a last error; otherwise a card with whichever
        // of the two exist.
        if (problem is null && _dictation.LastError is null) return null;

        return Card(Stack(6,
            problem is null ? null : Leading(12, Icon(_dictation.ModelLoading ? "\uE896" : "\uE7BA", 18,
                _dictation.ModelLoading ? "Accent" : "Danger"), Text(problem, 14, wrap: true)),
            _dictation.LastError is { } detail ? Text(detail, 13, muted: true, wrap: true) : null), 14, "Surface");
    }

    /// <summary>
    /// One status line for the dictation popover: the speech model in use and the rewriting
    /// engine's name.
    /// </summary>
    private string StatusText()
    {
        if (!_dictation.ModelReady) return "No speech model is loaded yet.";
        // The "parakeet-ultra" setting shows as "Parakeet"; any other model shows its file name
        // with "ggml-" and ".bin" removed, so "ggml-base.en.bin" shows as "base.en".
        string model = AppSettings.Shared.DictationModelRaw == "parakeet-ultra"
            ? "Parakeet"
            : AppSettings.Shared.EffectiveDictationModelFile.Replace("ggml-", "", StringComparison.Ordinal)
                .Replace(".bin", "", StringComparison.Ordinal);
        // MakePolisher is called here only to read the engine's Name.
        return $"Speech: {model} on this PC · Rewriting: {DictationController.Shared.MakePolisher().Name}";
    }

    public static string Greeting(DateTime now, string name)
    {
        // Hours 5 to 11 give morning, 12 to 17 afternoon, and every other hour, including after
        // midnight, evening.
        string part = now.Hour switch
        {
            >= 5 and < 12 => "Good morning",
            >= 12 and < 18 => "Good afternoon",
            _ => "Good evening",
        };
        // Only the first space-separated word is used; an empty or all-space name leaves just the
        // greeting with a period.
        string first = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        return first.Length > 0 ? $"{part}, {first}." : $"{part}.";
    }
}
