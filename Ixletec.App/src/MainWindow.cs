/*
 * Main application window: a 220-wide sidebar of radio-button navigation beside a content area
 * that shows one of five page objects created once with the window. Checking a sidebar button
 * recolours its icon and calls Show, which swaps the content. Navigate and OpenMeeting drive the
 * same path from code. MeetingController state changes show or hide the Live Meeting item, and
 * move a user off it once it ends. DictationController property changes refresh the readiness line
 * at the bottom of the sidebar, and both handlers queue their work through Dispatcher.BeginInvoke
 * instead of touching controls directly. Closing only hides the window, so it can be shown again
 * later.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Ixletec.Core;

namespace Ixletec.App;

public sealed class MainWindow : Window
{
    private readonly ContentControl _content = new();
    private readonly Dictionary<Section, RadioButton> _nav = new();
    /// <summary>
    /// Section currently on screen, set by Show and OpenMeeting; UpdateNav reads it to decide
    /// whether to leave Live.
    /// </summary>
    private Section _current;

    // Hosted pages persist across navigation, so a page's view and ViewModel
    // always belong to the same page rather than being re-created on every visit.
    private readonly HomePage _home = new();
    private readonly LivePage _live = new();
    private readonly NotesPage _notes = new();
    private readonly StatsPage _stats = new();
    private readonly DictionaryPage _dictionary = new();

    /// <summary>
    /// Readiness indicator; its fill colour and the text below are rewritten by UpdateStatus.
    /// </summary>
    private readonly Ellipse _readyDot = new() { Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _readyText = Ui.Text("", 10.5, null, true, true).With(t =>
    {
        // Caps the height so a long download or error message cannot stretch the sidebar footer.
        t.MaxHeight = 30;
    });

    public MainWindow()
    {
        Title = "Ixletec";
        Width = 1180;
        Height = 820;
        MinWidth = 860;
        MinHeight = 560;
        // Never let the first layout exceed the usable work area (laptops and
        // accessibility-scaled displays have less vertical room than it asks).
        WindowsHost.FitToScreen(this);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = AppIcons.Window;
        // A resource reference rather than a fixed brush, so the background follows a later change
        // to the "Canvas" resource.
        SetResourceReference(BackgroundProperty, "Canvas");

        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        root.Children.Add(Sidebar());

        // Sits in column 0 aligned right, drawing a 1-pixel line along the sidebar's right edge.
        var divider = new Border { Width = 1, HorizontalAlignment = HorizontalAlignment.Right };
        divider.SetResourceReference(BackgroundProperty, "Stroke");
        root.Children.Add(divider);

        Grid.SetColumn(_content, 1);
        root.Children.Add(_content);

        Content = root;

        // Any meeting state change re-evaluates whether the Live item should be visible.
        MeetingController.Shared.StateChanged += _ =>
            Dispatcher.BeginInvoke(new System.Action(UpdateNav));

        // Closing the window hides it rather than exiting.
        Closing += (_, e) =>
        {
            // Cancelling the close keeps the window and its pages alive, so their state survives
            // until the window is shown again.
            e.Cancel = true;
            Hide();
        };

        // Visibility of Live is settled first; Navigate(Home) then checks the Home button, whose
        // Checked handler shows the page.
        UpdateNav();
        Navigate(Section.Home);
    }

    private UIElement Sidebar()
    {
        var brand = Ui.Row(8,
            Motion.Waveform(16, "Accent"),
            Ui.Title("Ixletec", 24).With(t =>
            {
                t.FontWeight = FontWeights.Medium;
            }));
        brand.Margin = new Thickness(10, 0, 0, 24);

        var items = new StackPanel();
        // Order here is the sidebar order; Stats has an empty glyph because it gets the drawn
        // BarChart instead.
        var nav = new (Section Section, string Icon, string Title)[]
        {
            (Section.Live, "\uE7C8", "Live Meeting"),
            (Section.Home, "\uE80F", "Home"),
            (Section.Notes, "\uE8BD", "Meetings"),
            (Section.Dictionary, "\uE82D", "Dictionary"),
            (Section.Stats, "", "Statistics")
        };
        foreach (var (section, iconText, title) in nav)
        {
            FrameworkElement icon = section == Section.Stats
                ? BarChart()
                : Ui.Icon(iconText, 13.5, "Muted").With(i =>
                {
                    i.Width = 20;
                    i.TextAlignment = TextAlignment.Center;
                });
            // Every icon starts muted; only the checked button's icon is switched to the accent
            // brush.
            Paint(icon, "Muted");
            _navIcons[section] = icon;

            var content = new DockPanel();
            if (section == Section.Live)
            {
                // Fixed red dot docked right, marking the Live item as an active recording.
                var dot = new Ellipse { Width = 6, Height = 6, Fill = new SolidColorBrush(Color.FromRgb(255, 59, 48)) };
                dot.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(dot, Dock.Right);
                content.Children.Add(dot);
            }
            content.Children.Add(Ui.Row(10, icon, Ui.Text(title, 13)));

            var button = new RadioButton { Content = content, GroupName = "nav" };
            button.SetResourceReference(StyleProperty, "SidebarItem");
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // Clicking a button navigates without going through Navigate: Checked both recolours
            // the icon and calls Show, and Unchecked restores the muted colour.
            button.Checked += (_, _) =>
            {
                Paint(icon, "Accent");
                Show(section);
            };
            button.Unchecked += (_, _) => Paint(icon, "Muted");
            _nav[section] = button;
            items.Children.Add(button);
        }

        var dictate = DictateAnywhere();
        var settings = Ui.LabeledIconButton("\uE713", "Settings", () => WindowsHost.ShowSettings(null), "PlainButton").With(b =>
        {
            b.Padding = new Thickness(10, 7, 10, 7);
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
        });
        var readySeparator = new Border { Height = 1, Margin = new Thickness(8, 6, 8, 0) };
        readySeparator.SetResourceReference(BackgroundProperty, "Stroke");
        // Model/hotkey readiness, surfaced in the sidebar: a coloured dot plus
        // the description.
        var ready = Ui.Leading(7, _readyDot, _readyText);
        ready.Margin = new Thickness(10, 14, 10, 0);

        var bottom = Ui.Stack(0, dictate, settings, readySeparator, ready);

        var column = new DockPanel { Margin = new Thickness(12, 22, 12, 14), LastChildFill = false };
        DockPanel.SetDock(brand, Dock.Top);
        column.Children.Add(brand);
        DockPanel.SetDock(items, Dock.Top);
        column.Children.Add(items);
        DockPanel.SetDock(bottom, Dock.Bottom);
        column.Children.Add(bottom);
        // Only these five properties affect the status line, so other property changes are
        // ignored.
        DictationController.Shared.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(DictationController.ModelReady)
                or nameof(DictationController.ModelLoading)
                or nameof(DictationController.DownloadText)
                or nameof(DictationController.LastError)
                or nameof(DictationController.HotkeyActive))
            {
                Dispatcher.BeginInvoke(new System.Action(UpdateStatus));
            }
        };
        UpdateStatus();
        return column;
    }

    private readonly Dictionary<Section, FrameworkElement> _navIcons = new();

    /// <summary>
    /// Text icons get a foreground brush; panel icons such as BarChart get the brush on each child
    /// Shape's stroke. Any other element type is left unchanged.
    /// </summary>
    private static void Paint(FrameworkElement icon, string brush)
    {
        if (icon is TextBlock text) text.SetResourceReference(TextBlock.ForegroundProperty, brush);
        else if (icon is Panel panel)
        {
            foreach (var shape in panel.Children.OfType<Shape>()) shape.SetResourceReference(Shape.StrokeProperty, brush);
        }
    }

    /// <summary>
    /// Three bottom-aligned outline bars, 4 wide and 7, 10.5 and 14 high. Left margins of 2.5, 1.5
    /// and 1.5 make 17.5 of the 20-pixel width, so the chart sits inside the same slot as the glyph
    /// icons.
    /// </summary>
    private static FrameworkElement BarChart()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Width = 20, Height = 14,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var first = true;
        foreach (var height in new double[] { 7, 10.5, 14 })
        {
            panel.Children.Add(new Rectangle { Width = 4, Height = height, RadiusX = 1, RadiusY = 1,
                StrokeThickness = 1.1, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(first ? 2.5 : 1.5, 0, 0, 0) });
            first = false;
        }
        return panel;
    }

    /// <summary>
    /// The dot is green only when the model is ready and the hotkey is active, otherwise orange.
    /// The text checks in priority order: the hotkey first, then download progress, loading, error
    /// and not downloaded. Example: hotkey active, model not ready, DownloadText empty,
    /// ModelLoading false, LastError set gives "Speech model not loaded".
    /// </summary>
    private void UpdateStatus()
    {
        var ready = DictationController.Shared.ModelReady && DictationController.Shared.HotkeyActive;
        _readyText.Text = !DictationController.Shared.HotkeyActive
            ? "Keyboard shortcut unavailable"
            : !DictationController.Shared.ModelReady
                ? (DictationController.Shared.DownloadText.Length > 0 ? DictationController.Shared.DownloadText
                    : DictationController.Shared.ModelLoading ? "Loading model…"
                    : DictationController.Shared.LastError != null ? "Speech model not loaded"
                    : "Speech model not downloaded")
                : "Ready to dictate";
        _readyDot.Fill = new SolidColorBrush(ready ? Color.FromRgb(52, 199, 89) : Color.FromRgb(255, 149, 0));
    }

    /// <summary>The two ways to dictate, with the user's shortcut as keycaps.</summary>
    private static UIElement DictateAnywhere()
    {
        Border Key(string k)
        {
            var border = new Border
            {
                CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(7, 2, 7, 2),
                Child = Ui.Text(k, 11, FontWeights.Medium),
            };
            border.SetResourceReference(BackgroundProperty, "Surface");
            border.SetResourceReference(BorderBrushProperty, "Stroke");
            return border;
        }
        // The hotkey symbol is read once, when the sidebar is built.
        var key = SettingsEnums.Symbol(AppSettings.Shared.Hotkey);
        var grid = new Grid { Margin = new Thickness(10, 0, 10, 10) };

        // Adds an auto-height row with keycaps in column 0 and a trimmed label in column 1. Only
        // rows after the first get the 7-pixel top gap.
        void Line(int row, FrameworkElement keys, string what)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            keys.Margin = new Thickness(0, row == 0 ? 0 : 7, 8, 0);
            keys.VerticalAlignment = VerticalAlignment.Center;
            var label = Ui.Text(what, 11, muted: true).With(t =>
            {
                t.Margin = new Thickness(0, row == 0 ? 0 : 7, 0, 0);
                t.VerticalAlignment = VerticalAlignment.Center;
                t.TextTrimming = TextTrimming.CharacterEllipsis;
            });
            Grid.SetRow(keys, row);
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 1);
            grid.Children.Add(keys);
            grid.Children.Add(label);
        }

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Line(0, Ui.Row(3, Key(key)), "Hold to dictate");
        // The same key is drawn twice for the hands-free line.
        Line(1, Ui.Row(3, Key(key), Key(key)), "Hands-free");
        return grid;
    }

    /// <summary>"Live Meeting" shows while recording, processing or searching;
    /// once that ends, a user still on it is sent on to Meetings.</summary>
    private void UpdateNav()
    {
        // Live counts as active while recording or in the Processing or Searching states.
        var live = MeetingController.Shared.IsRecording
                   || MeetingController.Shared.State is MeetingState.Processing
                   or MeetingState.Searching;
        _nav[Section.Live].Visibility = live ? Visibility.Visible : Visibility.Collapsed;
        // When Live ends while it is on screen, the user is moved to Meetings instead of staying
        // on a hidden section.
        if (!live && _current == Section.Live)
        {
            Navigate(Section.Notes);
        }
    }

    public void Navigate(Section section)
    {
        // Refreshing visibility first means a request for Live follows the current meeting state.
        // If Live is hidden, the request falls back to Notes.
        if (section == Section.Live)
        {
            UpdateNav();
        }
        if (section == Section.Live && _nav[Section.Live].Visibility != Visibility.Visible)
        {
            section = Section.Notes;
        }
        // Checking a button that was unchecked raises Checked, which already calls Show. The
        // explicit Show covers a button that was already checked, where no event fires. Showing
        // twice is harmless because the page objects are reused.
        _nav[section].IsChecked = true;
        Show(section);
    }

    private void Show(Section section)
    {
        _current = section;
        // The discard arm maps Stats, and any other value, to the statistics page.
        _content.Content = section switch
        {
            Section.Home => _home.View(),
            Section.Live => _live.View(),
            Section.Notes => _notes.View(),
            Section.Dictionary => _dictionary.View(),
            _ => _stats.View()
        };
    }

    /// <summary>Open a meeting from somewhere else, on Meetings.</summary>
    public void OpenMeeting(string id)
    {
        // Checking Notes updates the sidebar highlight. The content is then set directly, so the
        // Notes view is in place before Open(id) is called.
        _nav[Section.Notes].IsChecked = true;
        _current = Section.Notes;
        _content.Content = _notes.View();
        _notes.Open(id);
    }
}
