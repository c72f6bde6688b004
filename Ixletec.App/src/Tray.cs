/*
 * Puts an icon in the notification area, with a menu to open the main window, start or stop
 * meeting recordings, open notes and settings, check for updates and quit. Refresh rebuilds the
 * icon, tooltip, item visibility and status line from the shared meeting and dictation
 * controllers. It runs once at construction, each time the menu opens, and after every state
 * change of either controller. A left click on the icon opens the main window.
 */
using Ixletec.Core;
using WinForms = System.Windows.Forms;

namespace Ixletec.App;

public sealed class Tray : IDisposable
{
    /// <summary>
    /// Both icons are built once, and Refresh only swaps between them, so no icon is created on a
    /// state change.
    /// </summary>
    private readonly System.Drawing.Icon _idle = AppIcons.Tray(false);
    private readonly System.Drawing.Icon _recording = AppIcons.Tray(true);
    private readonly WinForms.NotifyIcon _icon;
    private readonly WinForms.ToolStripMenuItem _record, _room, _stop;

    /// <summary>What is happening and, while a meeting is recording, how long it has been going.</summary>
    private readonly WinForms.ToolStripMenuItem _status;

    public Tray()
    {
        var menu = new WinForms.ContextMenuStrip();

        var open = new WinForms.ToolStripMenuItem("Open Ixletec", null, (_, __) => WindowsHost.ShowMain())
        {
            Font = new System.Drawing.Font(System.Drawing.SystemFonts.MenuFont ?? new System.Drawing.Font("Segoe UI", 9f), System.Drawing.FontStyle.Bold)
        };

        // Disabled so it serves as a label that cannot be clicked; Refresh sets its text.
        _status = new WinForms.ToolStripMenuItem { Enabled = false };
        _record = new("Record a meeting", null, (_, __) => MeetingController.Shared.StartMeetingAsync());
        _room = new("Meeting in this room", null, (_, __) => MeetingController.Shared.StartInPersonMeetingAsync());
        _stop = new("Stop recording", null, (_, __) => MeetingController.Shared.StopAsync());

        menu.Items.AddRange(new WinForms.ToolStripItem[]
        {
            open,
            _status,
            new WinForms.ToolStripSeparator(),
            _record,
            _room,
            _stop,
            new WinForms.ToolStripMenuItem("Meeting notes", null, (_, __) => WindowsHost.ShowMain(Section.Notes)),
            new WinForms.ToolStripSeparator(),
            new WinForms.ToolStripMenuItem("Settings…", null, (_, __) => WindowsHost.ShowSettings()),
            new WinForms.ToolStripMenuItem("Check for updates", null, (_, __) => Updates.CheckAsync(interactive: true)),
            new WinForms.ToolStripSeparator(),
            new WinForms.ToolStripMenuItem("Quit Ixletec", null, (_, __) => App.Quit()),
        });

        // Refreshing as the menu opens makes the elapsed recording time current at that moment,
        // not only as of the last state change.
        menu.Opening += (_, __) => Refresh();

        _icon = new()
        {
            Icon = _idle,
            Text = "Ixletec",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.MouseClick += (_, e) => { if (e.Button == WinForms.MouseButtons.Left) WindowsHost.ShowMain(); };

        // Refresh is queued on the WPF dispatcher instead of being called directly, so it updates
        // the menu on the UI thread whichever thread raised the event.
        MeetingController.Shared.StateChanged += _ => System.Windows.Application.Current.Dispatcher.BeginInvoke(Refresh);
        DictationController.Shared.StateChanged += _ => System.Windows.Application.Current.Dispatcher.BeginInvoke(Refresh);
        Refresh();
    }

    private void Refresh()
    {
        var dictating = DictationController.Shared.State is DictationState.Recording;

        // A meeting recording or a dictation in progress shows the recording icon, but the tooltip
        // text below looks only at the meeting.
        _icon.Icon = MeetingController.Shared.IsRecording || dictating ? _recording : _idle;
        _icon.Text = MeetingController.Shared.IsRecording
            ? "Ixletec — recording a meeting"
            : $"Ixletec — hold {AppSettings.Shared.Hotkey.DisplayName()} to dictate";

        // The two start items follow IsBusy while Stop follows IsRecording.
        _record.Visible = _room.Visible = !MeetingController.Shared.IsBusy;
        _stop.Visible = MeetingController.Shared.IsRecording;

        // While processing, the state supplies its own text; in the fallback case the idle text
        // depends on whether the speech model is ready.
        _status.Text = MeetingController.Shared.State switch
        {
            MeetingState.Recording => "Recording · " + TranscriptExporter.Timestamp(MeetingController.Shared.Elapsed),
            MeetingState.Processing p => p.Text,
            _ => DictationController.Shared.ModelReady
                ? $"Hold {AppSettings.Shared.Hotkey.DisplayName()} to dictate"
                : "Speech model not loaded",
        };
    }

    /// <summary>
    /// The balloon is asked to show for 5000 ms, with no icon of its own.
    /// </summary>
    public void Notify(string title, string text) => _icon.ShowBalloonTip(5000, title, text, WinForms.ToolTipIcon.None);

    /// <summary>
    /// Hiding before disposing takes the icon out of the notification area right away.
    /// </summary>
    public void Dispose() { _icon.Visible = false; _icon.Dispose(); }
}
