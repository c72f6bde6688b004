/*
 * Shows a borderless, transparent, top-most prompt at the top center of the working area
 * announcing that a meeting started, with a Record action and a dismiss action. The constructor
 * sets the window up so showing it does not activate it, and once the native handle exists it adds
 * tool-window and no-activate extended styles. ShowFor rebuilds the content on each call, shows
 * and centers the window, then starts a 25-second timer. Record, dismiss and the timeout each hide
 * the window before running their callback.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Ixletec.Core;

namespace Ixletec.App;

/// <summary>
/// A quiet top-center prompt that a meeting has started, with a Record button and a
/// dismiss button. Never a modal window and never steals focus — the meeting app keeps it.
/// Dismisses itself after a while.
/// </summary>
public sealed class MeetingPromptWindow : Window
{
    /// <summary>
    /// Auto-dismiss timer from the latest ShowFor call; it is stopped when ShowFor is called again
    /// so an older timer cannot dismiss a newer prompt.
    /// </summary>
    private DispatcherTimer? _dismiss;

    public MeetingPromptWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        // Extended styles need the native handle, which exists only from SourceInitialized on.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            const int GWL_EXSTYLE = -20;
            const uint WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
            // ORs the flags into the existing extended styles instead of replacing them, so the
            // styles WPF already set stay in place.
            SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | (int)(WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE));
        };
    }

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

    public void ShowFor(MeetingWindow meeting, Action onStart, Action onDismiss)
    {
        _dismiss?.Stop();

        var icon = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(10),
            Child = Ui.Icon("\uE7C8", 17, "Accent").With(i => i.HorizontalAlignment = HorizontalAlignment.Center),
        };
        icon.SetResourceReference(Border.BackgroundProperty, "Lavender");

        var copy = Ui.Stack(2,
            Ui.Text($"{MeetingPlatforms.DisplayName(meeting.Platform)} started", 13.5, FontWeights.SemiBold),
            Ui.Text(meeting.Title, 12, secondary: true).With(t => t.MaxWidth = 280));

        // Each button hides the prompt before running its callback.
        var record = Ui.Filled("Record", () => { Hide(); onStart(); });
        var dismiss = Ui.IconButton("\uE711", "Not this meeting", () => { Hide(); onDismiss(); }, size: 11);

        var card = Ui.Card(Ui.Row(14, icon, copy, record, dismiss), padding: 12, "Surface");
        card.Margin = new Thickness(24);   // the drop shadow needs transparent room around it
        card.Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 5, Opacity = 0.18 };
        Content = card;
        Show();
        // Centered at the very top of the working area.
        UpdateLayout();
        var area = SystemParameters.WorkArea;
        Left = area.Left + (area.Width - ActualWidth) / 2;
        Top = area.Top;

        _dismiss = new DispatcherTimer { Interval = TimeSpan.FromSeconds(25) };
        _dismiss.Tick += (_, _) =>
        {
            _dismiss?.Stop();
            // Record and dismiss hide the window without stopping this timer, so the IsVisible
            // check keeps onDismiss from firing after the user already chose.
            if (IsVisible) { Hide(); onDismiss(); }
        };
        _dismiss.Start();
    }
}
