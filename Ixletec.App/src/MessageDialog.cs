/*
 * Builds a dialog window in code with a title heading, the message, an optional text field and one
 * or two buttons. The constructor picks the layout from the message length, wires confirm to
 * DialogResult true and the optional cancel button to false, and assembles everything in a
 * DockPanel. Callers read Input for the typed text, which is null when no input prompt was given.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ixletec.App;

public sealed class MessageDialog : Window
{
    readonly TextBox? _input;

    public string? Input => _input?.Text;

    const int LongMessage = 600;

    public MessageDialog(string title, string message, string yes, string? no,
        string? input = null, Window? owner = null)
    {
        // Only a loaded owner is used; otherwise the dialog centers on screen and gets its own
        // taskbar entry.
        if (owner is { IsLoaded: true }) Owner = owner;
        Title = title;
        // A 601-character message exceeds the limit, so the window widens to 680 and the body
        // becomes a scrolling read-only text box.
        var isLong = message.Length > LongMessage;
        Width = isLong ? 680 : 460;
        SizeToContent = SizeToContent.Height;
        MaxHeight = SystemParameters.WorkArea.Height * 0.85;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = Owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        ShowInTaskbar = Owner is null;
        SetResourceReference(BackgroundProperty, "Canvas");
        Icon = AppIcons.Window;

        var confirm = Ui.Filled(yes, () => DialogResult = true).With(b => b.IsDefault = true);
        var cancel = no is null ? null : Ui.Outline(no, () => DialogResult = false)
            .With(b => b.IsCancel = true);
        // Without a second button, Escape still activates the confirm button.
        if (cancel is null) confirm.IsCancel = true;
        var actions = Ui.Row(10, cancel, confirm);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        actions.Margin = new Thickness(0, 14, 0, 0);

        if (input is not null)
            _input = Ui.Field(input, _ => { })
                .With(t => t.Margin = new Thickness(0, 14, 0, 0));

        UIElement body = isLong
            ? Ui.ReadOnlyText(message, double.NaN)
                .With(t =>
                {
                    t.Height = double.NaN;
                    t.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                })
            : new ScrollViewer { Content = Ui.Text(message, 14), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var stack = new DockPanel { LastChildFill = true };
        var heading = Ui.Title(title, 22)
            .With(t => t.Margin = new Thickness(0, 0, 0, 14));
        DockPanel.SetDock(heading, Dock.Top);
        DockPanel.SetDock(actions, Dock.Bottom);
        stack.Children.Add(heading);
        stack.Children.Add(actions);
        if (_input is not null)
        {
            DockPanel.SetDock(_input, Dock.Bottom);
            stack.Children.Add(_input);
        }
        // Body goes in last so LastChildFill gives it the space between the heading and the
        // bottom-docked items; the input, added after the actions, sits just above them.
        stack.Children.Add(body);

        Content = new Border { Padding = new Thickness(24), Child = stack };
        Loaded += (_, _) =>
        {
            if (_input is not null) { _input.Focus(); _input.SelectAll(); }
            else confirm.Focus();
        };
    }
}
