using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Ixletec.Core;
using WForms = System.Windows.Forms;

namespace Ixletec.App;

/// <summary>
/// The floating capsule at the bottom of the screen while dictating.
/// An unfocusable top-most window so the field you're dictating into stays focused,
/// positioned above the taskbar. WS_EX_TRANSPARENT makes it click-through
/// and WDA_EXCLUDEFROMCAPTURE keeps it out of screen captures.
/// </summary>
public sealed class RecordingHud : Window
{
    private static readonly Color Violet = Color.FromRgb(0xC7, 0xB5, 0xFA);
    private static readonly SolidColorBrush VioletBrush = Frozen(Violet);
    private static readonly SolidColorBrush Orange = Frozen(Color.FromRgb(0xFF, 0x9F, 0x0A));

    private readonly DictationController _dictation;
    private readonly ContentControl _icon;
    private readonly TextBlock _text;
    private readonly TextBlock _hint;
    private readonly TextBlock _language;
    private readonly TextBlock _time;
    private readonly LevelBars _bars;
    /// <summary>
    /// These are built once and swapped into _icon.Content, so each state change reuses the same
    /// elements.
    /// </summary>
    private readonly UIElement _mic, _micWaking, _lock, _spinner, _warning, _notice;
    private readonly DispatcherTimer _animate;
    private DispatcherTimer? _hide;

    /// <summary>
    /// The capsule's margin holds the shadow inside the window bounds. Place adds it back so only
    /// the visible capsule sits TaskbarGap above the working area.
    /// </summary>
    private const double ShadowMargin = 32;  // room for the drop shadow to breathe
    private const double TaskbarGap = 14;    // how far the capsule floats above the screen's bottom edge

    public RecordingHud()
    {
        _dictation = DictationController.Shared;
        _icon = new ContentControl { Width = 14, VerticalAlignment = VerticalAlignment.Center };
        _text = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeights.Medium,
            Foreground = Brushes.White,
            MaxWidth = 360,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 50,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The finish / cancel hint under the state text, shown only while hands-free.
        _hint = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeights.Medium,
            Foreground = Frozen(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF)),
            Margin = new Thickness(0, 2, 0, 0),
        };
        _language = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeights.Medium,
            Foreground = VioletBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _time = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            Foreground = Frozen(Color.FromArgb(0x8C, 0xFF, 0xFF, 0xFF)),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _bars = new LevelBars(LevelBars.Pill, height: 20, width: 3, spacing: 2.5, minimum: 3, "Accent",
            (shown, weight) => Frozen(Color.FromArgb(
                (byte)(255 * (0.28 + 0.72 * Math.Min(1, shown * weight * 1.4))),
                Violet.R, Violet.G, Violet.B)));
        // 40 ms is 25 Hz, the rate for the level bars and the clock.
        _animate = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;

        // The live mic pulses; the other states are plain glyphs.
        _mic = Motion.Pulse(Glyph("\uE720", VioletBrush), seconds: 1.4, lowest: 0.45);
        _lock = Glyph("\uE72E", VioletBrush);
        _micWaking = Glyph("\uE720", VioletBrush).With(g => g.Opacity = 0.4);
        _spinner = Spinner();
        _warning = Glyph("\uE7BA", Orange);
        _notice = Glyph("\uE77F", VioletBrush);

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(_text);
        stack.Children.Add(_hint);

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The first element gets no left margin, and each following one is spaced 12 px from the
        // one before it. Top and bottom margins are kept.
        foreach (var (element, left) in new[] { ((UIElement)_icon, 0.0), (stack, 12.0), (_bars, 12), (_time, 12), (_language, 12) })
        {
            if (element is FrameworkElement fe) fe.Margin = new Thickness(left, fe.Margin.Top, 0, fe.Margin.Bottom);
            row.Children.Add(element);
        }

        var bar = new Border
        {
            CornerRadius = new CornerRadius(22),
            Padding = new Thickness(18, 14, 18, 14),
            Background = Frozen(Color.FromRgb(0x1F, 0x1D, 0x24)),
            BorderBrush = Frozen(Color.FromArgb(0x21, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Child = row,
            Margin = new Thickness(ShadowMargin),
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 5, Direction = 270, Opacity = 0.2 },
        };
        bar.Capsule();

        Content = bar;
        _animate.Tick += (_, _) => Animate();
        // State events can arrive off the UI thread, so Apply is marshalled through the
        // Dispatcher.
        _dictation.StateChanged += state => Dispatcher.BeginInvoke(() => Apply(state));
        _dictation.PropertyChanged += (_, e) =>
        {
            // Toggling hands-free or the mic going live changes the icon and text without a state
            // change, so the current state is applied again.
            if (e.PropertyName is nameof(DictationController.HandsFree) or nameof(DictationController.MicLive))
                Dispatcher.BeginInvoke(() => Apply(_dictation.State));
        };
        // Extended styles need the HWND, so they are set once the source exists.
        SourceInitialized += (_, _) => MakeClickThrough();
        // SizeToContent resizes the window when the text changes, so it is centered again every
        // time.
        SizeChanged += (_, _) => Place();
        // The handle must exist before the first state arrives.
        new WindowInteropHelper(this).EnsureHandle();
    }

    private static SolidColorBrush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    private static TextBlock Glyph(string glyph, Brush brush) => new System.Windows.Controls.TextBlock
    {
        Text = glyph,
        FontFamily = Ui.Icons,
        FontSize = 13,
        Foreground = brush,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    // A spinning arc. A wide dash gap plus round caps leave a deliberate break
    // that travels around the ring — a turning "C" — rather than a full circle.
    private static UIElement Spinner()
    {
        var ring = new Ellipse
        {
            Width = 13,
            Height = 13,
            Stroke = VioletBrush,
            StrokeThickness = 1.7,
            StrokeDashArray = new System.Windows.Media.DoubleCollection { 16.8, 7.2 },
            StrokeDashCap = System.Windows.Media.PenLineCap.Round,
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
        };
        var turn = new System.Windows.Media.RotateTransform();
        ring.RenderTransform = turn;

        var spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9))
        {
            RepeatBehavior = RepeatBehavior.Forever,
        };

        // Spins only while shown.
        Motion.WhileShown(ring,
            () => turn.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, spin),
            () => turn.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null));
        return ring;
    }

    private void Apply(DictationState state)
    {
        // Any new state cancels a pending auto-hide, so an old message timer cannot hide a newer
        // state.
        _hide?.Stop();
        var recording = state is DictationState.Recording;
        _bars.Visibility = _time.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        _hint.Visibility = recording && _dictation.HandsFree
            ? Visibility.Visible : Visibility.Collapsed;
        // The language tag is hidden by default and only comes back in the Polishing branch below.
        _language.Visibility = Visibility.Collapsed;

        switch (state)
        {
            case DictationState.Recording:
                var mic = _dictation.MicLive;
                _icon.Content = _dictation.HandsFree ? _lock : mic ? _mic : _micWaking;
                _text.Text = !mic ? "Starting microphone…"
                    : _dictation.HandsFree ? "Hands-free" : "Listening…";
                // Until the mic is live, the bars and time stay hidden even while Recording.
                _bars.Visibility = _time.Visibility = mic ? Visibility.Visible : Visibility.Collapsed;
                _hint.Text = SettingsEnums.Symbol(AppSettings.Shared.Hotkey) + " to finish · esc to cancel";
                _animate.Start();
                // Runs once right away so the first frame shows the current level and time instead
                // of waiting for a tick.
                Animate();
                ShowHud();
                break;
            case DictationState.Transcribing or DictationState.Polishing:
                _animate.Stop();
                _icon.Content = _spinner;
                _text.Text = state is DictationState.Transcribing ? "Transcribing…" : "Polishing…";
                // Name the detected language so you know the detection worked.
                if (state is DictationState.Polishing &&
                    _dictation.LastDetectedLanguage is { } detected &&
                    TranscriptionLanguages.Raw(detected) is { Length: > 0 and <= 3 } code)
                {
                    _language.Text = code.ToUpperInvariant();
                    _language.Visibility = Visibility.Visible;
                }
                ShowHud();
                break;
            case DictationState.Notice notice:
                _icon.Content = _notice;            // info, not a failure — no orange
                ShowMessage(notice.Message, 4);
                break;
            case DictationState.Error error:
                _icon.Content = _warning;
                ShowMessage(error.Message, 6);
                break;
            default:
                _animate.Stop();
                Hide();
                break;
        }
    }

    /// <summary>Briefly show a status line (an error or a notice),
    /// then dismiss on its own — unless dictation restarted in the meantime.</summary>
    private void ShowMessage(string message, double seconds)
    {
        _animate.Stop();
        _text.Text = message;
        ShowHud();
        // Each message gets a new timer. Apply stops the previous one through _hide.
        _hide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        _hide.Tick += (_, _) =>
        {
            _hide?.Stop();
            // If recording started again during the message, the HUD stays up for it.
            if (_dictation.State is not DictationState.Recording) Hide();
        };
        _hide.Start();
    }

    private void ShowHud()
    {
        if (!IsVisible) Show();
        Place();
    }

    private void Animate()
    {
        _bars.Level = _dictation.Level;
        var e = _dictation.Elapsed;
        // Sub-minute stays bare seconds ("59s"); past that it becomes a timestamp.
        var time = e < 60 ? $"{Math.Round(e):0}s" : TranscriptExporter.Timestamp(e);
        // 25 Hz — only write the text when it actually changed (once per second).
        if (_time.Text != time) _time.Text = time;
    }

    /// <summary>Sit centered above the bottom of the working area of the screen under the
    /// cursor. Device → DIP conversion keeps this correct at any DPI scale.</summary>
    private void Place()
    {
        var screen = WForms.Screen.FromPoint(WForms.Cursor.Position);
        var source = PresentationSource.FromVisual(this);
        // M11 is the device-to-DIP factor. At 150% scale it is 0.667, so screen pixels are
        // multiplied by it to get WPF units.
        var scale = source?.CompositionTarget?.TransformFromDevice.M11 ?? 1.0;
        var area = screen.WorkingArea;
        Left = (area.Left * scale) + ((area.Width * scale) - ActualWidth) / 2;
        // Adding ShadowMargin moves the transparent shadow border below the work-area edge, so the
        // capsule itself sits 14 DIP above it.
        Top = (area.Bottom * scale) - ActualHeight + ShadowMargin - TaskbarGap;
    }

    private const int GwlExStyle = -20;
    private const uint WsExTransparent = 0x20;
    private const uint WsExToolWindow = 0x80;
    private const uint WsExNoActivate = 0x08000000;
    private const uint WdaExcludeFromCapture = 0x00000011;

    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

    private void MakeClickThrough()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // Click-through + never-activating + invisible in screen captures — a floating
        // widget must never steal the field's caret focus or land in a recording.
        SetWindowLong(hwnd, GwlExStyle,
            GetWindowLong(hwnd, GwlExStyle) | (int)(WsExTransparent | WsExToolWindow | WsExNoActivate));
        SetWindowDisplayAffinity(hwnd, WdaExcludeFromCapture);
    }
}
