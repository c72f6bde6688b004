/*
 * Shows playback controls for a meeting recording and keeps them in step with the player through
 * its Changed event. The constructor builds the transport buttons, speed chip, skip-silence toggle
 * and close button around the speaker lanes, then calls Update once. Each later Changed refreshes
 * the bar's visibility, the play face, the time text, the speed label and the lanes. The handler
 * is removed again when the bar unloads.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Ixletec.Core;

namespace Ixletec.App;

/// <summary>
/// The floating player bar: a round play button, time, the speed chip and a round close, over
/// the speaker lanes, inside a light pill with a soft drop shadow. Hidden until playback starts.
/// </summary>
public sealed class PlayerBar : Border
{
    private readonly MeetingPlayer _player;
    private readonly MeetingTranscript _transcript;
    private readonly TextBlock _time;
    private readonly Button _play;
    private readonly Button _speed;
    private readonly SpeakerLanes _lanes;

    public PlayerBar(MeetingPlayer player, MeetingTranscript transcript)
    {
        _time = Ui.Text("", 12.5, null, true, false);
        _player = player;
        _transcript = transcript;

        CornerRadius = new CornerRadius(22);
        Padding = new Thickness(14, 9, 14, 9);
        BorderThickness = new Thickness(1);
        SetResourceReference(BackgroundProperty, "Surface");
        SetResourceReference(BorderBrushProperty, "Stroke");
        Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 6, Opacity = 0.12, Direction = 270 };

        // Starts with an empty face that Update replaces with the 36-pixel circle; zero padding
        // lets that circle fill the button.
        _play = Ui.Plain(new Border(), player.Toggle);
        _play.Padding = new Thickness(0);
        AutomationProperties.SetName(_play, "Play or pause");
        _speed = Ui.Plain(Ui.Text("1×", 12.5, FontWeights.SemiBold, false, false), () =>
        {
            double[] steps = [1.0, 1.25, 1.5, 2.0];
            // Cycles through the list: 1.5 moves to 2.0, 2.0 wraps to 1.0, and a speed not in the
            // list gives IndexOf -1 and so also 1.0. The label is rewritten in Update from the
            // player's speed.
            _player.Speed = steps[(Array.IndexOf(steps, _player.Speed) + 1) % steps.Length];
        });
        _speed.ToolTip = "Playback speed";
        _speed.MinWidth = 40;

        var silenceText = Ui.Text("Skip silence", 12, null, false, false);
        var silenceFace = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(9, 4, 9, 4), BorderThickness = new Thickness(1), Child = silenceText };
        // When on, the chip gets a fixed blue fill and border with white text; when off, it
        // follows the theme's Surface, Stroke and Ink resources. It runs once at construction for
        // the starting state and again after each toggle.
        void paintSilence()
        {
            if (_player.SkipsSilence)
            {
                silenceFace.Background = new SolidColorBrush(Color.FromRgb(0x0A, 0x84, 0xFF));
                silenceFace.BorderBrush = silenceFace.Background;
                silenceText.Foreground = Brushes.White;
            }
            else
            {
                silenceFace.SetResourceReference(BackgroundProperty, "Surface");
                silenceFace.SetResourceReference(BorderBrushProperty, "Stroke");
                silenceText.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            }
        }
        var silence = Ui.Plain(silenceFace, () =>
        {
            _player.SkipsSilence = !_player.SkipsSilence;
            paintSilence();
        });
        silence.Padding = new Thickness(0);
        silence.VerticalAlignment = VerticalAlignment.Center;
        silence.ToolTip = "Skip silence: jump over pauses longer than a second and a half";
        paintSilence();

        var close = Ui.IconButton("\uE711", "Stop and hide the player", player.Close, 11);
        _lanes = new SpeakerLanes(player, transcript) { Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };

        var transport = Ui.Row(6,
            Ui.IconButton("\uE72B", "Back 15 seconds", () => _player.Skip(-15), 12),
            _play,
            Ui.IconButton("\uE72A", "Forward 15 seconds", () => _player.Skip(15), 12),
            Ui.With(_time, t => t.Margin = new Thickness(6, 0, 0, 0)));
        var extras = Ui.Row(8, _speed, silence, close);

        var shell = new DockPanel();
        DockPanel.SetDock(transport, Dock.Left);
        DockPanel.SetDock(extras, Dock.Right);
        shell.Children.Add(transport);
        shell.Children.Add(extras);
        // Added last and left undocked, the lanes fill the space between transport and extras.
        shell.Children.Add(_lanes);
        Child = shell;

        player.Changed += Update;
        // Unsubscribes on unload so the player no longer calls back into a removed bar.
        Unloaded += (_, _) => player.Changed -= Update;
        Update();
    }

    private void Update()
    {
        // The whole bar stays collapsed until the player reports it has started.
        Visibility = _player.Started ? Visibility.Visible : Visibility.Collapsed;
        // A filled light-on-dark circle with the symbol inside.
        var icon = Ui.With(Ui.Icon(_player.Playing ? "\uE769" : "\uE768", 13), i =>
        {
            i.HorizontalAlignment = HorizontalAlignment.Center;
            i.SetResourceReference(TextBlock.ForegroundProperty, "Canvas");
        });
        var face = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(18), Child = icon };
        face.SetResourceReference(BackgroundProperty, "Ink");
        _play.Content = face;
        _play.ToolTip = _player.Playing ? "Pause" : "Play";
        // While the player is preparing, a placeholder replaces the position and length.
        _time.Text = _player.Preparing ? "Preparing…" : $"{TranscriptExporter.Timestamp(_player.Time)} / {TranscriptExporter.Timestamp(_player.Duration)}";
        // The format drops trailing zeros: 1.25 shows as 1.25×, 2.0 as 2×.
        if (_speed.Content is TextBlock t) t.Text = $"{_player.Speed:0.##}×";
        // Forces the lanes to redraw for the new position.
        _lanes.InvalidateVisual();
    }
}
