using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Ixletec.Core;
using static System.Windows.SizeToContent;
using static System.Windows.WindowStartupLocation;
using static System.Windows.ResizeMode;
using static System.Windows.Controls.ScrollBarVisibility;
using static System.Windows.Controls.DockPanel;

namespace Ixletec.App;

/// Who spoke
///
/// Asks who each voice in a meeting was. Each voice can be given a name or said to be the same
/// person as another voice; what was chosen is left in Changes.
public sealed class WhoSpokeWindow : Window
{
    /// Each voice that was renamed, from its old name to its new one.
    public List<(string From, string To)> Changes { get; } = [];

    /// Who spoke, with what they said beside the control that renames them
    ///
    /// Each voice is shown with its share of the talk, a line it said, a button to listen to it when
    /// the meeting has a recording, and, for every voice but the person using this, a choice of
    /// another voice it is the same person as.
    public WhoSpokeWindow(MeetingTranscript transcript, string localUserName, Action<double> play)
    {
        Title = "Who spoke?";
        Width = 620;
        MaxHeight = 760;
        SizeToContent = WidthAndHeight;
        ResizeMode = NoResize;
        WindowStartupLocation = CenterOwner;
        ShowInTaskbar = false;
        SetResourceReference(BackgroundProperty, "Canvas");
        Icon = AppIcons.Window;

        var voices = TalkShare.Of(transcript);
        // Listen buttons appear only for a saved meeting with a recording; a meeting without an Id
        // never offers them.
        var recorded = transcript.Id is { } id && MeetingPlayer.HasRecording(id);
        var stack = new StackPanel();
        foreach (var voice in voices)
        {
            var sample = TalkShare.Sample(transcript, voice.Speaker);
            // The field starts with the voice's current name; an unchanged or blank field leaves
            // the voice as it is.
            var name = Ui.Field(voice.Speaker, _ => { }, "Name", width: null);
            _names[voice.Speaker] = name;

            var heading = new DockPanel();
            var share = Ui.Text($"{voice.Share:P0} · {TranscriptExporter.Timestamp(voice.Seconds)}", 12.5,
                muted: true).With(t => { t.VerticalAlignment = VerticalAlignment.Center; t.Margin = new Thickness(12, 0, 0, 0); });
            SetDock(share, Dock.Right);
            heading.Children.Add(share);
            heading.Children.Add(name);
            // A voice with no sample line gets no quote and no Listen button.
            var quote = sample is null ? null
                : Ui.Text("“" + Shorten(sample.Text, 160) + "”", 13.5, muted: true, wrap: true);

            // The person using this is never offered as the same person as another voice.
            var actions = Ui.Row(8,
                recorded && sample is not null
                    ? Ui.LabeledIconButton("\uE768", "Listen", () => play(sample.Start), "OutlineButton") : null,
                voice.Speaker == localUserName ? null : SameAs(voice.Speaker, voices));

            stack.Children.Add(Ui.Card(Ui.Stack(8, heading, quote, actions), 14, "Surface")
                .With(c => c.Margin = new Thickness(0, 0, 0, 10)));
        }

        var save = Ui.Row(10, Ui.Outline("Cancel", () => DialogResult = false), Ui.Filled("Save", Save));
        save.HorizontalAlignment = HorizontalAlignment.Right;
        var hint = Ui.Text("Name each voice, or say it is the same person as another. "
            + "The notes are written again with the names.", 13.5, muted: true, wrap: true);
        Content = new Border { Padding = new Thickness(24), Child = Ui.Stack(14,
            Ui.Title("Who spoke?", 24), hint,
            new ScrollViewer { Content = stack, MaxHeight = 520, VerticalScrollBarVisibility = Auto }, save) };
    }

    readonly Dictionary<string, TextBox> _names = [];
    readonly Dictionary<string, ComboBox> _same = [];

    /// Which other voice this one is the same person as, if any
    ComboBox SameAs(string speaker, List<TalkShare.Voice> voices)
    {
        // The empty first choice means the voice is not merged into another.
        var choices = new List<string> { "" };
        choices.AddRange(voices.Select(v => v.Speaker).Where(s => s != speaker));
        var control = Ui.Combo(choices, "", o => o.Length == 0 ? "Not the same as another voice" : "Same as " + o, _ => { }, 260);
        _same[speaker] = control;
        return control;
    }

    /// <summary>
    /// A cut line is trimmed before the ellipsis so it never ends in a space, e.g. 200 characters
    /// give 160 or fewer plus "…".
    /// </summary>
    static string Shorten(string text, int length)
        => text.Length <= length ? text : text[..length].TrimEnd() + "…";

    void Save()
    {
        // A blank or whitespace-only name keeps the voice's old name.
        string Final(string speaker) => _names.TryGetValue(speaker, out var box) && box.Text.Trim().Length > 0
            ? box.Text.Trim() : speaker;

        // Voices merged into another are recorded first and then skipped when names are read, so a
        // merge wins over a name typed for the same voice.
        var merged = new HashSet<string>();
        foreach (var (speaker, control) in _same)
            if (control.SelectedItem is ComboBoxItem { Tag: string other } && other.Length > 0)
            {
                Changes.Add((speaker, other));
                merged.Add(speaker);
            }
        foreach (var (speaker, _) in _names)
            if (!merged.Contains(speaker) && Final(speaker) != speaker)
                Changes.Add((speaker, Final(speaker)));
        // A merged voice is pointed at the name its target is being renamed to, so merging A into
        // B while B is renamed Ana gives A to Ana and B to Ana.
        for (var i = 0; i < Changes.Count; i++)
            if (merged.Contains(Changes[i].From) && Final(Changes[i].To) != Changes[i].To)
                Changes[i] = (Changes[i].From, Final(Changes[i].To));
        DialogResult = true;
    }
}

public static class WindowsHost
{
    static MainWindow? _main;
    static SettingsWindow? _settings;
    static OnboardingWindow? _onboarding;

    /// <summary>
    /// The main window is made once on first use and kept for the life of the app.
    /// </summary>
    public static MainWindow Main => _main ??= new MainWindow();

    /// Keeps a window inside the working area of the screen, 40 units short of it each way, and its
    /// minimum size within the size that leaves.
    public static void FitToScreen(Window window)
    {
        var available = SystemParameters.WorkArea;
        // For a 1366 by 728 work area, a 1500 by 900 window becomes 1326 by 688.
        window.Width = Math.Min(window.Width, available.Width - 40);
        window.Height = Math.Min(window.Height, available.Height - 40);
        // The minimum is lowered after the size so WPF does not push the window back above the
        // fitted size.
        window.MinWidth = Math.Min(window.MinWidth, window.Width);
        window.MinHeight = Math.Min(window.MinHeight, window.Height);
    }

    public static void ShowMain(Section? section = null)
    {
        var window = Main;
        if (section is { } s) window.Navigate(s);
        Bring(window);
        AppSettings.Shared.HasSeenMainWindow = true;
    }

    public static void ShowMeeting(string id)
    {
        Main.OpenMeeting(id);
        Bring(Main);
    }

    public static void ShowSettings(string? page = null)
    {
        _settings ??= new SettingsWindow();
        // This adds a new Closed handler on every call while the window is open; each one clears
        // the field when it closes.
        _settings.Closed += (_, _) => _settings = null;
        if (page is { } p) _settings.Navigate(p);
        Bring(_settings);
    }

    public static bool OnboardingOpen => _onboarding?.IsVisible == true;

    public static void ShowOnboarding()
    {
        if (_onboarding is null)
        {
            _onboarding = new OnboardingWindow();
            _onboarding.Closed += (_, _) => _onboarding = null;
        }
        Bring(_onboarding);
    }

    static void Bring(Window w)
    {
        if (!w.IsVisible) w.Show();
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
        // Setting Topmost on and straight off brings the window to the front without leaving it
        // pinned above other windows.
        w.Topmost = true;
        w.Topmost = false;
        w.Focus();
    }
}

public static class Dialogs
{
    /// The window currently showing, so a dialog is owned by it rather than centred on the screen
    static Window? ActiveWindow => Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);

    public static bool Ask(string title, string message, string yes, string no)
        => new MessageDialog(title, message, yes, no, null, ActiveWindow).ShowDialog() == true;

    public static void Tell(string title, string message)
        => new MessageDialog(title, message, "OK", null, null, ActiveWindow).ShowDialog();

    /// Reads one line from somebody
    ///
    /// Shows the message with a box that starts with the initial text, and gives back what was
    /// entered when it is saved, or null when it is cancelled.
    public static string? Prompt(string title, string message, string initial)
    {
        var dialog = new MessageDialog(title, message, "Save", "Cancel", initial, ActiveWindow);
        // Input is read only after a true result, so Cancel or closing the dialog gives null.
        return dialog.ShowDialog() == true ? dialog.Input : null;
    }
}
