/*
 * Draws up to five speaker lanes beside the transcript, each a muted track with colored bars where
 * that speaker talked, plus a playhead from the player's current time. Mouse and arrow-key input
 * become seeks and skips on the player. The constructor keeps the first five speakers from
 * TalkShare.Of and gets each lane's spans from TalkShare.Lanes. OnRender scales those spans by the
 * width, so they act as fractions of the timeline. Pressing the mouse captures it and seeks,
 * moving seeks while dragging, and releasing seeks once more and starts playback if it is paused.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Ixletec.Core;

namespace Ixletec.App;

/// <summary>Who talked when — one quiet lane per speaker beside the transcript, which
/// doubles as a scrubber for the meeting's playback. Drawn with theme colors.</summary>
public sealed class SpeakerLanes : FrameworkElement
{
    private readonly MeetingPlayer _player;
    private readonly List<string> _speakers;
    /// <summary>
    /// One span list per speaker, in the same order as _speakers; values are multiplied by the
    /// width, so 0.5 marks the middle.
    /// </summary>
    private readonly List<List<(double Start, double End)>> _lanes;
    private bool _dragging;

    public SpeakerLanes(MeetingPlayer player, MeetingTranscript transcript)
    {
        _player = player;
        _speakers = TalkShare.Of(transcript).Select(v => v.Speaker).Take(5).ToList();
        _lanes = TalkShare.Lanes(transcript.Segments, _speakers,
            Math.Max(transcript.Duration, transcript.Segments.Select(s => s.End).DefaultIfEmpty(0).Max()), 4);
        // Each lane takes 7 px (a 4 px bar and a 3 px gap) plus 6 px of padding: 3 speakers give
        // 27 px, and none still gives 13 px.
        Height = Math.Max(1, _speakers.Count) * 7 + 6;
        MinWidth = 60;
        Cursor = Cursors.Hand;
        Focusable = true;
        ToolTip = string.Join(", ", _speakers);
        System.Windows.Automation.AutomationProperties.SetName(this, "Position in the meeting");
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        if (w <= 0) return;
        // A transparent fill makes the whole area hit-testable, so clicks between lanes still
        // seek.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, ActualHeight));
        var muted = (Brush)FindResource("Hover");
        for (var i = 0; i < _speakers.Count; i++)
        {
            var y = 3 + i * 7;
            dc.DrawRoundedRectangle(muted, null, new Rect(0, y, w, 4), 2, 2);
            var brush = Theme.Speaker(_speakers[i]);
            foreach (var (start, end) in _lanes[i])
                dc.DrawRoundedRectangle(brush, null,
                    new Rect(w * start, y, Math.Max(2, w * (end - start)), 4), 2, 2);
        }
        // Max(1, Duration) avoids dividing by zero; 30 s of 120 s on a 400 px width puts the
        // playhead at 100.
        var playhead = w * Math.Clamp(_player.Time / Math.Max(1, _player.Duration), 0, 1);
        dc.DrawRectangle((Brush)FindResource("Ink"), null,
            new Rect(Math.Max(0, playhead - 1), 0, 2, ActualHeight));
    }

    private double At(MouseEventArgs e) =>
        _player.Duration * Math.Clamp(e.GetPosition(this).X / Math.Max(1, ActualWidth), 0, 1);

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        _dragging = true;
        // Capture keeps move and up events arriving while the pointer is outside the control.
        CaptureMouse();
        _player.Seek(At(e));
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragging) _player.Seek(At(e));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        ReleaseMouseCapture();
        _player.Seek(At(e));
        if (!_player.Playing) _player.PlayAsync();
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        // Ends the drag when capture is taken away, so later moves do not keep seeking.
        _dragging = false;
        base.OnLostMouseCapture(e);
    }

    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() =>
        new System.Windows.Automation.Peers.FrameworkElementAutomationPeer(this);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Arrow keys skip 15 seconds back or forward.
        if (e.Key == Key.Left) { _player.Skip(-15); e.Handled = true; }
        else if (e.Key == Key.Right) { _player.Skip(15); e.Handled = true; }
    }
}
