using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Ixletec.Core;
using Folder = Ixletec.Core.MeetingFolders.Folder;
using MenuPopup = System.Windows.Controls.Primitives.Popup;

namespace Ixletec.App;

/// <summary>Meetings: search, and a side-by-side view that expands when one is opened.</summary>
public sealed class NotesPage
{
    readonly TranscriptStore _store = new();
    readonly ContentControl _host = new();
    readonly StackPanel _list = new();
    readonly TextBox _search;
    readonly WrapPanel _folders = new() { Margin = new Thickness(0, 0, 0, 14) };
    readonly AppSettings _settings = AppSettings.Shared;

    UIElement? _listView;
    /// <summary>"Ask anything" over all the saved meetings, pinned above the list — same panel as a meeting's.</summary>
    AskPanel? _ask;
    MeetingDetail? _detail;
    WeeklyReviewPage? _review;
    /// <summary>The folder the list is filtered to; <c>null</c> with <see cref="_unfiled"/> off means every meeting.</summary>
    Guid? _folder;
    /// <summary>Whether the list is showing only meetings with no folder.</summary>
    bool _unfiled;
    /// <summary>Typing searches as you type; this waits a moment so a fast typist does not search every letter.</summary>
    readonly System.Windows.Threading.DispatcherTimer _searchPause = new() { Interval = TimeSpan.FromMilliseconds(180) };

    public NotesPage()
    {
        _search = Ui.Field("", _ =>
        {
            // Restarting the timer on each keystroke pushes the search back; only a 180 ms pause
            // with no typing lets Tick fire and render the list.
            _searchPause.Stop();
            _searchPause.Start();
        }, "Search meetings, people and what was said");

        // Controller events may be raised off the UI thread, so each handler hops onto the
        // dispatcher before it touches any element.
        MeetingController.Shared.StateChanged += _ =>
            Application.Current.Dispatcher.BeginInvoke(RenderRecord);

        MeetingController.Shared.TranscriptsChanged += () =>
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                // Reload before anything redraws, so whichever view is on screen reads the new
                // transcripts.
                _store.Reload();
                // Only the view on screen is refreshed; the list is rebuilt by ShowList when the
                // user comes back to it.
                if (_detail is not null) _detail.Reload(_store);
                else if (_review is not null) _review.Render();
                else RenderList();
            });

        _searchPause.Tick += (_, _) =>
        {
            // The timer is one-shot: stopping it here means a single pause gives a single search.
            _searchPause.Stop();
            RenderList();
        };
    }

    public UIElement View()
    {
        _store.Reload();
        // Coming back from a detail view goes to the list; otherwise the reload keeps both in step.
        if (_detail is null && _review is null) ShowList();
        return _host;
    }

    void ShowList()
    {
        _detail = null;
        _review = null;

        // The list view is built once and kept; later visits only fill it again, so the search box
        // and the folder row keep their state.
        if (_listView is null)
        {
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };

            // "Week in review" sits where a page's actions go, beside the record button.
            var review = Ui.LabeledIconButton("\uE787", "Week in review", ShowReview, "OutlineButton");
            review.ToolTip = "What this week's meetings decided, who took on what, and what is still open";
            // _record is a single ContentControl that RenderRecord refills, so the header never
            // needs rebuilding when recording starts or stops.
            var actions = Ui.Row(8, review, _record);
            actions.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(actions, Dock.Right);
            header.Children.Add(actions);

            header.Children.Add(Ui.Stack(4,
                Ui.Text("Meetings", 28, FontWeights.Bold),
                _count));

            var page = new Grid();
            page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            page.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _search.Margin = new Thickness(0, 0, 0, 12);
            var top = Ui.Stack(0, header, _search, _folders);
            top.Margin = new Thickness(28, 30, 28, 0);
            // The hint is a function rather than a string, so it follows the chosen folder each
            // time the panel asks for it.
            _ask = new AskPanel(
                MeetingAssistant.Library(AppSettings.Shared),
                LibrarySuggestions,
                OpenWithTitles(), library: true,
                placeholder: () => SelectedFolder is { } chosen
                    ? $"Ask anything about the meetings in “{chosen.Name}”"
                    : "Ask anything across your meetings — name a time, like “last week”, to keep to it");

            // The question stays up as the list scrolls, the way Home leaves its bar in place.
            var body = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            body.Children.Add(top);
            var stack = new Grid();
            stack.Children.Add(Ui.Scroll(Ui.With(_list, l => l.Margin = new Thickness(28, 0, 28, 10))));
            // The panel is added after the scrolled list in the same Grid cell, so it draws over
            // the list, not beside it.
            stack.Children.Add(_ask);
            body.Children.Add(stack);
            page.Children.Add(body);

            // The preview gets its own column beside the list, shown only when the page is wide enough.
            var gutter = new Rectangle { Opacity = 0.65 };
            gutter.SetResourceReference(Shape.FillProperty, "Surface");
            var side = new Border
            {
                Width = 300,
                BorderThickness = new Thickness(1, 0, 0, 0),
                Child = new Grid { Children = { gutter, _preview } },
            };
            side.SetResourceReference(Border.BorderBrushProperty, "Stroke");
            Grid.SetColumn(side, 1);
            page.Children.Add(side);
            // The preview column needs both a wide enough page and something to preview; the same
            // test is repeated in ShowPreview, because a width change alone does not raise the
            // column.
            page.SizeChanged += (_, _) => side.Visibility =
                page.ActualWidth >= WidthForPreview && _previewed is not null ? Visibility.Visible : Visibility.Collapsed;
            _side = side;

            _listView = page;
        }

        RenderList();
        RenderRecord();
        _host.Content = _listView;
    }

    /// <summary>The page width from which the preview column is shown beside the meetings.</summary>
    const double WidthForPreview = 720;

    /// <summary>Where the preview sits, so opening one can hide it before the list has been rebuilt.</summary>
    Border? _side;

    /// A summary, opened to the side without leaving what you were reading.
    readonly ContentControl _preview = new();
    StoredTranscript? _previewed;
    System.Windows.Threading.DispatcherTimer? _previewTimer;

    void ShowPreview(StoredTranscript? stored)
    {
        // Recorded even when the column is hidden, so widening the page later can show the same
        // meeting.
        _previewed = stored;
        // Too narrow for the column: the list keeps the whole width.
        if (_side is { } side)
            side.Visibility = stored is not null && _listView is FrameworkElement { ActualWidth: >= WidthForPreview }
                ? Visibility.Visible
                : Visibility.Collapsed;
        // Null clears the preview; the card and animation below are built only for a meeting.
        if (stored is null) { _preview.Content = null; return; }

        var summary = stored.Transcript.Summary ?? "";
        var clean = NotePresentation.Preview(summary);
        var header = Ui.Stack(8,
            Ui.Text(stored.Title, 19, FontWeights.SemiBold, false, true),
            Ui.Text($"{NotePresentation.DayLabel(stored.Date)} • {stored.Date.LocalDateTime:t}", 13, null, true, true));
        header.Margin = new Thickness(20);

        // The overview at reading size, in a scroll like every other detail page.
        var body = Ui.Stack(12,
            Ui.SectionLabel("Overview"),
            Ui.With(Ui.Text(clean.Length > 0 ? clean : (string.IsNullOrWhiteSpace(summary) ? "No summary yet." : "The summary has no overview."),
                13.5, null, clean.Length == 0, true),
                t => t.LineHeight = 21));
        body.Margin = new Thickness(20);

        var page = Ui.Stack(0,
            header,
            Ui.With(new Border { Height = 1 }, b => b.SetResourceReference(Border.BackgroundProperty, "Stroke")),
            body);

        // A short fade and slide in, so the preview does not jump into place.
        page.Opacity = 0;
        page.RenderTransform = new TranslateTransform(0, 6);
        _preview.Content = Ui.Scroll(page);
        page.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(160)));
        page.RenderTransform.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(160)));
    }

    void HoverPreview(StoredTranscript stored)
    {
        // Any hover still waiting is dropped, so only the last row the pointer rests on is
        // previewed.
        _previewTimer?.Stop();
        // Hovering the meeting already shown starts no timer, so the preview is not rebuilt and
        // does not fade in again.
        if (_previewed?.Id == stored.Id) return;

        // A 90 ms delay, so sweeping the pointer across many rows does not rebuild the preview for
        // each one.
        _previewTimer = new() { Interval = TimeSpan.FromMilliseconds(90) };
        _previewTimer.Tick += (_, _) => { _previewTimer?.Stop(); ShowPreview(stored); };
        _previewTimer.Start();
    }

    /// <summary>
    /// One control for starting a meeting AND seeing that one is running — the recording itself shows
    /// nothing on screen, so this is the only place it can say so.
    /// </summary>
    void RenderRecord()
    {
        var meetings = MeetingController.Shared;
        // Checked before State, so a running recording always shows as live, whatever the
        // processing state.
        if (meetings.IsRecording)
        {
            var live = Ui.Plain(Pill(Ui.Row(6,
                Motion.RecordingDot(),
                Ui.Text("Meeting in progress", 13, FontWeights.Medium))), () => WindowsHost.ShowMain(Section.Live));
            live.Padding = new Thickness(0);
            live.ToolTip = "Show the meeting in progress";
            _record.Content = live;
            return;
        }

        // While the last meeting is still being processed, no start button is offered, only
        // progress.
        if (meetings.State is MeetingState.Processing or MeetingState.Searching)
        {
            // Still writing the transcript of the meeting that just ended.
            _record.Content = Ui.Row(6, Motion.TypingDots(), Ui.Text("Writing the transcript…", 12, muted: true));
            return;
        }

        var record = Ui.Plain(Pill(Ui.Row(6, Ui.Icon("\uE7C8", 13, "Surface"),
            Ui.With(Ui.Text("Record meeting", 13, FontWeights.Medium), t => t.SetResourceReference(TextBlock.ForegroundProperty, "Surface"))), "Ink"),
            () => MeetingController.Shared.StartMeetingAsync());
        record.Padding = new Thickness(0);
        record.ToolTip = "Record the call that is running, or the meeting in this room";
        _record.Content = record;
    }

    static Border Pill(UIElement child, string fill = "Selection", string? stroke = null)
    {
        var pill = new Border { CornerRadius = new CornerRadius(16), Padding = new Thickness(13, 7, 13, 7), Child = child };
        pill.SetResourceReference(Border.BackgroundProperty, fill);
        if (stroke is not null) { pill.BorderThickness = new Thickness(1); pill.SetResourceReference(Border.BorderBrushProperty, stroke); }
        return pill;
    }

    readonly ContentControl _record = new() { VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _count = Ui.Text("", 13, muted: true);

    /// <summary>The folder the suggestions and the library are currently restricted to, or none.</summary>
    Folder? SelectedFolder => _folder is { } id
        ? _settings.MeetingFolders.Folders.FirstOrDefault(f => f.Id == id) : null;

    /// <summary>The ready-made questions, scoped to the chosen folder when there is one.</summary>
    IReadOnlyList<string> LibrarySuggestions()
    {
        var chosen = SelectedFolder;
        return (chosen is null
                ? Array.Empty<string>()
                : new[] { $"What is still open in {chosen.Name}?" })
            .Concat(MeetingQuestionPrompt.LibrarySuggestions)
            .ToList();
    }

    void ShowReview()
    {
        _detail = null;
        _review = new WeeklyReviewPage(_store, ShowList, title => Open(title));
        _host.Content = _review.Root;
    }

    (Func<IReadOnlyDictionary<string, string>> Titles, Action<string> Open) OpenWithTitles() =>
        (() => _store.Transcripts.ToDictionary(t => t.Id, t => t.Title), Open);

    void RenderList()
    {
        RenderFolders();
        // The count is for every stored meeting, not the filtered list below it.
        _count.Text = _store.Transcripts.Count == 1
            ? "1 conversation, a little clearer."
            : $"{_store.Transcripts.Count} conversations, each a little clearer.";

        // The assistant is scoped to the folder before the panel refreshes, so its answers and
        // hint match the same folder.
        MeetingAssistant.LibraryFolder = SelectedFolder;
        _ask?.Refresh();

        _list.Children.Clear();
        if (_store.LoadError is { } problem) _list.Children.Add(Ui.Notice(problem, true));

        // When _unfiled is on it overrides _folder; otherwise a null _folder lets every meeting
        // through.
        var shown = _store.Filtered(_search.Text)
            .Where(t => _unfiled
                ? _settings.FolderFor(t.Id) is null
                : _folder is not { } folder || (_settings.FolderFor(t.Id) is { } found && found.Id == folder))
            .ToList();

        // The empty message follows the same order as the filters: search text first, then "No
        // folder", then a folder, then no meetings at all.
        if (shown.Count == 0)
        {
            var emptyMessage = _search.Text.Length > 0 ? "No meeting mentions that."
                      : _unfiled ? "Every meeting is in a folder. New meetings show up here until they are filed."
                      : _folder is not null ? "No meetings in this folder yet. Drag a meeting onto the folder, or file its notes in Obsidian under a customer of the same name."
                      : "No meetings yet. Record one, and its transcript and notes appear here.";
            _list.Children.Add(Ui.Card(Ui.Text(emptyMessage, 14, null, true, true), 18));
            // Nothing is listed, so the preview is cleared and its column is hidden.
            ShowPreview(null);
            return;
        }

        // The meeting being previewed stays in the preview while it is still listed; otherwise the first one.
        var kept = _previewed is { } previous ? shown.FirstOrDefault(t => t.Id == previous.Id) : null;
        ShowPreview(kept ?? shown[0]);

        // Every meeting, grouped by day.
        foreach (var group in shown.GroupBy(t => NotePresentation.DayLabel(t.Date)))
        {
            _list.Children.Add(Ui.With(Ui.Text(group.Key, 12, FontWeights.SemiBold, muted: true),
                t => t.Margin = new Thickness(4, _list.Children.Count == 0 ? 0 : 20, 0, 8)));

            var rows = new StackPanel();
            foreach (var stored in group)
            {
                if (rows.Children.Count > 0)
                    rows.Children.Add(Ui.With(new Border { Height = 1, Margin = new Thickness(62, 0, 16, 0) },
                        b => b.SetResourceReference(Border.BackgroundProperty, "Stroke")));
                rows.Children.Add(Row(stored));
            }
            var card = HomePage.SoftCard(rows);
            // The clip follows the size of the rows, so the hover backgrounds keep to the card's
            // 15 px rounded corners.
            rows.SizeChanged += (_, _) => rows.Clip = new RectangleGeometry(
                new Rect(0, 0, rows.ActualWidth, rows.ActualHeight), 15, 15);
            _list.Children.Add(card);
        }

        // Empty space at the end, so the last card can scroll out from under the pinned question
        // panel.
        _list.Children.Add(new Border { Height = 130 });
    }

    Button Row(StoredTranscript stored)
    {
        var people = TranscriptLabels.People(stored.Transcript.Segments.Select(s => s.Speaker).Distinct());
        var summary = NotePresentation.Preview(stored.Transcript.Summary ?? "");

        // The folder name is shown only in the unfiltered view; inside a folder or "No folder" it
        // would say nothing new.
        var folder = _folder is null && !_unfiled ? _settings.FolderFor(stored.Id) : null;
        var meta = new List<string>();
        if (folder is not null) meta.Add(folder.Name);
        meta.Add(stored.Date.LocalDateTime.ToString("t"));
        if (people.Count > 1) meta.Add($"{people.Count} speakers");
        var seconds = stored.Transcript.Duration;
        if (seconds > 0)
            meta.Add(seconds < 60 ? $"{Math.Round(seconds)} s" : $"{Math.Round(seconds / 60)} min");
        // A summary still being written wins over "no summary", and its old preview line is hidden
        // below as well.
        if (MeetingController.Shared.PendingSummaryId == stored.Id) meta.Add("Writing your notes…");
        else if (string.IsNullOrWhiteSpace(stored.Transcript.Summary)) meta.Add("no summary");

        var copy = Ui.Stack(2,
            Ui.With(Ui.Text(stored.Title, 13.5, FontWeights.Medium), t => t.TextTrimming = TextTrimming.CharacterEllipsis),
            summary.Length == 0 || MeetingController.Shared.PendingSummaryId == stored.Id ? null
                : Ui.With(Ui.Text(summary, 12, muted: true), t => t.TextTrimming = TextTrimming.CharacterEllipsis),
            Ui.With(Ui.Text(string.Join(" · ", meta), 11.5, muted: true), t => t.TextTrimming = TextTrimming.CharacterEllipsis));

        var icon = HomePage.MeetingGlyph();
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Margin = new Thickness(0, 0, 12, 0);
        var row = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        // Opening a meeting is the point of the row; the disclosure on its right says so.
        var disclosure = Ui.With(Ui.Icon("\uE76C", 10, "Muted"), i =>
        {
            i.Opacity = 0.7;
            i.VerticalAlignment = VerticalAlignment.Center;
            i.Margin = new Thickness(8, 0, 0, 0);
        });
        DockPanel.SetDock(disclosure, Dock.Right);
        row.Children.Add(disclosure);
        row.Children.Add(Ui.With(copy, t => t.VerticalAlignment = VerticalAlignment.Center));

        var button = Ui.Plain(row, () => Open(stored.Id));
        button.Template = HomePage.FlatRow;
        button.Padding = new Thickness(16, 11, 16, 11);
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // Right-click opens the menu; the Delete key asks before removing the meeting.
        button.ContextMenu = FolderMenu(stored);
        button.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Delete) return;

            // Handled first, so the key does not go on to other handlers while the confirmation is
            // open.
            e.Handled = true;
            Delete(stored);
        };
        // Hovering shows what a meeting holds in the preview before anything is clicked.
        button.MouseEnter += (_, _) => HoverPreview(stored);
        button.MouseLeave += (_, _) => _previewTimer?.Stop();

        // Dragging a meeting onto a folder files it there. The grab waits for the mouse to move
        // somewhere, so an ordinary click still opens the meeting.
        Point? down = null;
        // Preview events are used, because the button handles the plain mouse events itself for
        // its click.
        button.PreviewMouseLeftButtonDown += (_, e) => down = e.GetPosition(button);
        button.PreviewMouseMove += (_, e) =>
        {
            // Only a drag that began on this row counts; a press that began elsewhere leaves down
            // null.
            if (e.LeftButton != MouseButtonState.Pressed || down is not { } start) return;

            var now = e.GetPosition(button);
            // The drag starts only once the pointer passes the system drag distance on either
            // axis.
            if (Math.Abs(now.X - start.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(now.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;

            // Cleared before DoDragDrop, which blocks until the drop, so moves during the drag
            // cannot start a second one.
            down = null;
            DragDrop.DoDragDrop(button, new DataObject(MeetingFormat, stored.Id), DragDropEffects.Move);
        };
        return button;
    }

    /// <summary>
    /// A private data format, so the chips accept meetings dragged from this page and nothing else.
    /// </summary>
    const string MeetingFormat = "Ixletec.Meeting";

    // -- Folders ---------------------------------------------------------------------

    void RenderFolders()
    {
        _folders.Children.Clear();

        var all = _store.Transcripts;

        // One pass over the list rather than one per meeting, so the counts stay free as it grows.
        var counts = all.Select(t => _settings.FolderFor(t.Id)?.Id)
            .Where(id => id is not null)
            .Select(id => id!.Value)
            .GroupBy(id => id)
            .ToDictionary(g => g.Key, g => g.Count());

        // A folder removed elsewhere leaves the list pointing at nothing; fall back to all meetings.
        if (_folder is { } current
            && _settings.MeetingFolders.Folders.All(f => f.Id != current))
            _folder = null;

        // With no folders left there is nothing "No folder" can be set apart from.
        if (_settings.MeetingFolders.Folders.Count == 0) _unfiled = false;

        // Dropping on "All meetings" or "No folder" takes the meeting out of its folder.
        _folders.Children.Add(Chip("All meetings", all.Count, _folder is null && !_unfiled,
            () => Select(null), id => Move(id, null)));

        // Offered only once there are folders, because "No folder" is otherwise every meeting there is.
        if (_settings.MeetingFolders.Folders.Count > 0)
            _folders.Children.Add(Ui.With(Chip("No folder", all.Count - counts.Values.Sum(), _unfiled,
                SelectUnfiled, id => Move(id, null)), c => c.ToolTip = "Meetings not in any folder yet"));

        foreach (var folder in _settings.MeetingFolders.Ordered)
        {
            var chip = Chip(folder.Name, counts.GetValueOrDefault(folder.Id), _folder == folder.Id,
                () => Select(folder.Id), id => Move(id, folder.Id));

            var menu = new ContextMenu();
            menu.Items.Add(Ui.With(new MenuItem { Header = "Rename…" }, m => m.Click += (_, _) => RenameFolder(folder)));
            menu.Items.Add(Ui.With(new MenuItem { Header = "Delete Folder" }, m => m.Click += (_, _) => DeleteFolder(folder)));
            chip.ContextMenu = menu;

            _folders.Children.Add(chip);
        }

        // The dropdown: every folder, with a search that keeps this usable once there are many.
        if (_settings.MeetingFolders.Folders.Count > 0)
        {
            // Declared first so the click handler can use the button as the popup's anchor.
            Button? manageButton = null;
            manageButton = Ui.IconButton("\uE8FD", "All folders",
                () => FolderList(manageButton!, counts, all.Count, all.Count - counts.Values.Sum()), 14);
            manageButton.Padding = new Thickness(9, 6, 9, 6);
            manageButton.Margin = new Thickness(0, 0, 2, 6);
            _folders.Children.Add(manageButton);
        }

        // Making a folder is the one thing every state of this row should offer.
        var add = Ui.LabeledIconButton("\uE8F4", "New Folder", () => NewFolder(null), "PlainButton");
        add.Padding = new Thickness(10, 6, 10, 6);
        add.Margin = new Thickness(0, 0, 6, 6);
        _folders.Children.Add(add);
    }

    /// <summary>One folder in the row: its name, how many meetings it holds, and a drop target for filing one.</summary>
    Button Chip(string title, int count, bool selected, Action select, Action<string> drop)
    {
        var label = Ui.Text(title, 13, FontWeights.SemiBold);
        var number = Ui.Text(count.ToString(), 12, muted: !selected);
        if (selected) { label.SetResourceReference(TextBlock.ForegroundProperty, "Accent"); number.SetResourceReference(TextBlock.ForegroundProperty, "Accent"); }

        var shell = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 5, 12, 5),
            BorderThickness = new Thickness(1),
            Child = Ui.Row(7, Ui.Icon(title is "All meetings" or "No folder" ? "\uE8BD" : "\uE8B7", 12, selected ? "Accent" : null), label, number),
        };
        shell.SetResourceReference(Border.BackgroundProperty, selected ? "Lavender" : "Surface");
        shell.SetResourceReference(Border.BorderBrushProperty, "Stroke");

        var chip = Ui.Plain(shell, select);
        chip.Padding = new Thickness(0);
        chip.Margin = new Thickness(0, 0, 6, 6);

        // A meeting dragged onto the folder is filed there; anything else is left alone.
        chip.AllowDrop = true;
        chip.DragEnter += (_, e) =>
        {
            // The border lights only for a meeting; DragLeave and Drop both set it back.
            if (e.Data.GetDataPresent(MeetingFormat)) shell.SetResourceReference(Border.BorderBrushProperty, "Accent");
        };
        chip.DragLeave += (_, _) => shell.SetResourceReference(Border.BorderBrushProperty, "Stroke");
        chip.Drop += (_, e) =>
        {
            shell.SetResourceReference(Border.BorderBrushProperty, "Stroke");
            // Data in another format is ignored, so a drop from elsewhere files nothing.
            if (e.Data.GetData(MeetingFormat) is string id) drop(id);
        };
        return chip;
    }

    void DeleteFolder(Folder folder)
    {
        // The filter is cleared before the folder goes, so the list never filters by an id that no
        // longer exists.
        if (_folder == folder.Id) _folder = null;
        _settings.EditFolders(f => f.Delete(folder.Id));

        // With the last folder gone, the "No folder" filter no longer means anything.
        if (_settings.MeetingFolders.Folders.Count == 0) _unfiled = false;
        RenderList();
    }

    void FolderList(FrameworkElement anchor, Dictionary<Guid, int> counts, int total, int unfiled)
    {
        MenuPopup popup = new()
        {
            PlacementTarget = anchor,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            VerticalOffset = 4,
            PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade,
        };
        var search = new TextBox
        {
            FontSize = 14,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Width = 210,
        };
        Ui.Placeholder(search, "Search folders");

        var list = new StackPanel { Margin = new Thickness(6) };

        // The popup is closed before the action runs, because the action may open a dialog or
        // rebuild the row that anchors it.
        void Pick(Action select)
        {
            popup.IsOpen = false;
            select();
        }

        Button Row(string title, string glyph, int count, bool chosen, Action select)
        {
            // Columns keep the icon, the name, the count and the check lined up.
            var icon = Ui.Icon(glyph, 12, chosen ? "Accent" : "Muted");
            var name = Ui.With(Ui.Text(title, 13.5), t =>
            {
                t.Margin = new Thickness(6, 0, 8, 0);
                t.VerticalAlignment = VerticalAlignment.Center;
            });
            if (chosen) name.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            var number = Ui.With(Ui.Text(count.ToString(), 12, muted: true), t => t.VerticalAlignment = VerticalAlignment.Center);

            var cells = new Grid();
            cells.ColumnDefinitions.Add(new() { Width = new GridLength(22) });
            cells.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            cells.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            cells.ColumnDefinitions.Add(new() { Width = new GridLength(20) });
            Grid.SetColumn(name, 1);
            Grid.SetColumn(number, 2);
            cells.Children.Add(icon);
            cells.Children.Add(name);
            cells.Children.Add(number);

            if (chosen)
            {
                // A check on the chosen one.
                var mark = Ui.With(Ui.Icon("\uE73E", 11, "Accent"), i => i.HorizontalAlignment = HorizontalAlignment.Right);
                Grid.SetColumn(mark, 3);
                cells.Children.Add(mark);
            }

            var button = Ui.Plain(cells, () => Pick(select));
            button.Padding = new Thickness(8, 6, 8, 6);
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            return button;
        }

        string Filter() => search.Text.Trim();

        // Matched against the current folders on every call, so a rename or delete made meanwhile
        // shows at once.
        List<Folder> Matching() =>
            _settings.MeetingFolders.Ordered
                .Where(f => f.Name.Contains(Filter(), StringComparison.CurrentCultureIgnoreCase))
                .ToList();

        void Rebuild()
        {
            list.Children.Clear();

            // The fixed entries show only while nothing is being searched for.
            if (Filter().Length == 0)
            {
                list.Children.Add(Row("All meetings", "\uE8BD", total, _folder is null && !_unfiled, () => Select(null)));
                list.Children.Add(Row("No folder", "\uE8BD", unfiled, _unfiled, SelectUnfiled));
                list.Children.Add(Ui.With(new Border { Height = 1, Margin = new Thickness(8, 4, 8, 4) },
                    b => b.SetResourceReference(Border.BackgroundProperty, "Stroke")));
            }

            foreach (var folder in Matching())
            {
                var row = Row(folder.Name, "\uE8B7", counts.GetValueOrDefault(folder.Id), _folder == folder.Id,
                    () => Select(folder.Id));

                var menu = new ContextMenu();
                menu.Items.Add(Ui.With(new MenuItem { Header = "Rename…" }, m => m.Click += (_, _) => Pick(() => RenameFolder(folder))));
                menu.Items.Add(Ui.With(new MenuItem { Header = "Delete Folder" }, m => m.Click += (_, _) => Pick(() => DeleteFolder(folder))));
                row.ContextMenu = menu;

                list.Children.Add(row);
            }

            // The fixed entries are absent while searching, so an empty list here means no folder
            // matched.
            if (Filter().Length > 0 && list.Children.Count == 0)
                list.Children.Add(Ui.With(Ui.Text("No folder is called that.", 12.5, null, true, true),
                    t => t.Margin = new Thickness(10, 8, 10, 8)));
        }

        search.TextChanged += (_, _) => Rebuild();
        search.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Enter takes the first match in the listed order; Enter with nothing matching
                // does nothing but is still handled.
                if (Matching().FirstOrDefault() is { } first) Pick(() => Select(first.Id));
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                popup.IsOpen = false;
                e.Handled = true;
            }
        };
        Rebuild();

        var create = Ui.LabeledIconButton("\uE8F4", "New Folder…", () => Pick(() => NewFolder(null)), "PlainButton");
        create.Padding = new Thickness(8, 6, 8, 6);
        create.Margin = new Thickness(6);
        create.HorizontalAlignment = HorizontalAlignment.Stretch;
        create.HorizontalContentAlignment = HorizontalAlignment.Left;

        var page = new StackPanel { Width = 280 };
        // The search goes at the top, with a search icon so the box says what it is for.
        page.Children.Add(Ui.With(Ui.Row(8, Ui.Icon("\uE721", 13, "Muted"), search),
            row => row.Margin = new Thickness(14, 11, 14, 11)));
        page.Children.Add(Ui.With(new Border { Height = 1 }, b => b.SetResourceReference(Border.BackgroundProperty, "Stroke")));
        page.Children.Add(new ScrollViewer { Content = list, MaxHeight = 340, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        page.Children.Add(Ui.With(new Border { Height = 1 }, b => b.SetResourceReference(Border.BackgroundProperty, "Stroke")));
        page.Children.Add(create);
        popup.Child = Ui.With(Ui.Card(page, 0), c =>
        {
            c.Margin = new Thickness(12);
            c.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Opacity = 0.16 };
        });

        // The cursor goes straight into the search, so a long list is one keystroke away.
        popup.Opened += (_, _) => popup.Dispatcher.BeginInvoke(() =>
        {
            search.Focus();
            Keyboard.Focus(search);
        });

        popup.IsOpen = true;
    }

    ContextMenu FolderMenu(StoredTranscript stored)
    {
        var meetingId = stored.Id;
        var menu = new ContextMenu();

        // A submenu rather than a stretch of the right-click menu, which is already long enough.
        var move = new MenuItem { Header = "Move to Folder" };
        var current = _settings.FolderFor(meetingId);
        foreach (var folder in _settings.MeetingFolders.Ordered)
        {
            // The check shows only where the meeting is; a click always moves, even onto the
            // folder it is already in.
            var item = new MenuItem { Header = folder.Name, IsCheckable = true, IsChecked = current?.Id == folder.Id };
            item.Click += (_, _) => Move(meetingId, folder.Id);
            move.Items.Add(item);
        }
        // The separator is added only when folders were listed above it.
        if (move.Items.Count > 0) move.Items.Add(new Separator());
        move.Items.Add(Ui.With(new MenuItem { Header = "New Folder…" }, m => m.Click += (_, _) => NewFolder(meetingId)));
        if (current is not null)
            move.Items.Add(Ui.With(new MenuItem { Header = "Remove from Folder" }, m => m.Click += (_, _) => Move(meetingId, null)));
        menu.Items.Add(move);

        // The same output the meeting's own page produces — one builder, one set of formats.
        var export = new MenuItem { Header = "Export" };
        foreach (var item in DocumentSaver.Items(stored.Title,
            include => MeetingExport.For(stored.Transcript, include))) export.Items.Add(item);
        menu.Items.Add(export);

        menu.Items.Add(new Separator());
        menu.Items.Add(Ui.With(new MenuItem { Header = "Delete…" }, m => m.Click += (_, _) => Delete(stored)));
        return menu;
    }

    void Delete(StoredTranscript stored)
    {
        // Nothing is removed unless the user confirms.
        if (!Dialogs.Ask($"Delete “{stored.Title}”?", "Its transcript and notes are removed from this PC. The audio recording in the Recordings folder is kept.", "Delete", "Cancel"))
            return;

        _store.Delete(stored);
        // Its folder record is dropped along with it, so the folder counts do not keep a meeting
        // that is gone.
        _settings.EditFolders(f => f.Forget(stored.Id));

        // Gone with the conversation, so the thread reopens without a card nobody wrote.
        MeetingController.Shared.ForgetTitleSuggestion(stored.Id);

        // Cleared so the rebuilt list does not try to keep a deleted meeting in the preview.
        if (_previewed?.Id == stored.Id) _previewed = null;
        RenderList();
    }

    /// <summary>
    /// Picking a folder or "All meetings" always turns off the "No folder" filter, so the two are
    /// never on together.
    /// </summary>
    void Select(Guid? folder) { _folder = folder; _unfiled = false; RenderList(); }
    void SelectUnfiled() { _folder = null; _unfiled = true; RenderList(); }

    void Move(string meetingId, Guid? folder)
    {
        _settings.EditFolders(f => f.Move(meetingId, folder));
        RenderList();
    }

    /// <summary>
    /// Makes a folder, and files the meeting into it when the request came from one, then shows the
    /// new folder.
    /// </summary>
    void NewFolder(string? meetingId)
    {
        var name = Dialogs.Prompt("New Folder",
            "Meetings filed in Obsidian under a customer of this name go in on their own.", "");

        // Cancel or an empty name makes nothing.
        if (name is not { Length: > 0 }) return;

        Folder? created = null;
        _settings.EditFolders(f => created = f.Create(name));
        // A null result means Create made no folder, so nothing is moved or selected.
        if (created is null) return;

        if (meetingId is not null)
            _settings.EditFolders(f => f.Move(meetingId, created.Id));

        Select(created.Id);
    }

    void RenameFolder(Folder folder)
    {
        var name = Dialogs.Prompt("Rename Folder",
            "The name shown above the meetings.", folder.Name);

        if (name is not { Length: > 0 }) return;

        var renamed = false;
        // Rename reports whether it worked; false is taken to mean the name is in use, and the
        // list is redrawn either way.
        _settings.EditFolders(f => renamed = f.Rename(folder.Id, name));
        if (!renamed) Dialogs.Tell("Not renamed", "There is a folder of that name already.");
        RenderList();
    }

    public void Open(string id)
    {
        // Reloaded first, so an id from the assistant or the review can find a meeting saved since
        // the last load.
        _store.Reload();
        var stored = _store.Transcripts.FirstOrDefault(t => t.Id == id);
        // An unknown id goes back to the list rather than opening an empty page.
        if (stored is null) { ShowList(); return; }

        _review = null;
        _detail = new MeetingDetail(stored, _store, ShowList, OpenWithTitles());
        _host.Content = _detail.Root;
    }
}
