using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Ixletec.Core;

namespace Ixletec.App;

/// <summary>
/// The bar at the bottom of a meeting's page: a little prompt that is always there, from which a question
/// opens the conversation sliding up over the page, and that remembers what was asked when it is closed.
///
/// The pane talks only to <see cref="MeetingAssistant"/>, so every place that hosts it asks the same way.
/// </summary>
public sealed class AskPanel : Grid
{
    private readonly MeetingAssistant _assistant;
    private readonly (Func<IReadOnlyDictionary<string, string>> Answers, Action<string> Open) _links;
    private readonly Func<IReadOnlyList<string>> _suggestions;
    private readonly bool _library;
    private readonly Action<double>? _seek;
    private readonly string _working;
    private readonly string _sheetTitle;
    private readonly string _emptyTitle;
    private readonly Func<string> _placeholder;

    private readonly Rectangle _fade = new() { Height = 150, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
    private readonly StackPanel _bar = new() { MaxWidth = 720, Margin = new Thickness(24, 0, 24, 18), VerticalAlignment = VerticalAlignment.Bottom };
    private readonly StackPanel _barChips = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 0, 0, 8) };
    private readonly ScrollViewer _barChipScroll;
    private readonly TextBox _barField, _sheetField;
    private readonly Border _barCapsule, _sheetCapsule;

    private readonly Border _sheet;
    private readonly StackPanel _thread;
    private readonly ScrollViewer _threadScroll;
    private Button? _newChat;

    private bool _open;

    public event Action? OpenChanged;

    public bool IsOpen => _open;

    public AskPanel(MeetingAssistant assistant, Func<IReadOnlyList<string>> suggestions,
        (Func<IReadOnlyDictionary<string, string>> Answers, Action<string> Open) links, bool library = false, Action<double>? seek = null,
        Func<string>? placeholder = null)
    {
        _assistant = assistant;
        _links = links;
        _suggestions = suggestions;
        _library = library;
        // Following a link to a moment closes the sheet first, so the recording the seek moves to
        // is not hidden behind the conversation.
        _seek = seek is null ? null : t => { SetOpen(false); seek(t); };
        _working = library ? "Reading your meetings…" : "Reading the transcript…";
        _sheetTitle = library ? "Ask across your meetings" : "Ask about this meeting";
        _emptyTitle = library ? "Ask anything across your meetings." : "Ask anything about this meeting.";
        _placeholder = placeholder ?? (() => "Ask anything");

        VerticalAlignment = VerticalAlignment.Bottom;

        _barField = QuestionField(() => Submit(_barField));
        _sheetField = QuestionField(() => Submit(_sheetField));
        _barCapsule = Capsule(_barField, chat: true);
        _sheetCapsule = Capsule(_sheetField, chat: false);

        // The suggested questions march along one line, but the prompt's card has a fixed width, so a fourth one
        // would push the others past the edge and the card would open them out sideways and overflow the view.
        // So the line reaches to the card's edge and then fades into the background rather than cutting off abruptly.
        _barChipScroll = new ScrollViewer
        {
            Content = _barChips,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.HorizontalOnly,
        };
        _barChipScroll.PreviewMouseWheel += (_, e) =>
        {
            // The wheel only scrolls vertically, so its delta is turned into sideways movement at
            // half speed, and handled so the page beneath does not scroll as well.
            _barChipScroll.ScrollToHorizontalOffset(_barChipScroll.HorizontalOffset - e.Delta / 2.0);
            e.Handled = true;
        };
        // Opaque up to 90% of the width, then fading to transparent at the right edge, so a chip
        // cut by the edge fades out instead.
        _barChipScroll.OpacityMask = new LinearGradientBrush(
            new GradientStopCollection { new(Colors.Black, 0), new(Colors.Black, 0.9), new(Colors.Transparent, 1) }, 0);
        _bar.Children.Add(_barChipScroll);
        _bar.Children.Add(_barCapsule);

        _thread = new StackPanel { Margin = new Thickness(24, 22, 24, 16) };
        _threadScroll = new ScrollViewer { Content = _thread, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, PanningMode = PanningMode.VerticalOnly };

        _sheet = Sheet();
        _sheet.Visibility = Visibility.Collapsed;

        Children.Add(_fade);
        Children.Add(_bar);
        Children.Add(_sheet);

        // It takes its size from the view it sits over, so it follows that view's size.
        Loaded += (_, _) =>
        {
            // Subscribed on every Loaded, so being unloaded and loaded again adds another handler;
            // FitSheet is harmless to repeat.
            if (Parent is FrameworkElement host) host.SizeChanged += (_, _) => FitSheet();
            FitSheet();
            PaintFade();
        };

        // Changed may fire off the UI thread, so the rebuild is marshalled to the dispatcher
        // before touching any element; the thread is scrolled to its end afterwards so a new or
        // growing turn stays in view.
        _assistant.Changed += () => Application.Current.Dispatcher.BeginInvoke(() => { Render(); _threadScroll.ScrollToEnd(); });
        Render();
    }

    private TextBox QuestionField(Action submit)
    {
        var f = Ui.Field("", _ => RefreshControls(), _placeholder(), false, null);
        f.BorderThickness = new Thickness(0);
        f.Background = Brushes.Transparent;
        // Bigger than the chips on the capsule, so the eye is pulled to the question first.
        f.FontSize = 14; f.Padding = new Thickness(2, 5, 2, 5);
        f.VerticalContentAlignment = VerticalAlignment.Center;
        // Enter is marked handled so the single-line box does not also act on it.
        f.KeyDown += (_, e) => { if (e.Key == Key.Enter) { submit(); e.Handled = true; } };
        return f;
    }

    /// <summary>
    /// A field with its controls hugged to its side, all on one line of one capsule.
    /// </summary>
    private Border Capsule(TextBox field, bool chat)
    {
        var row = new DockPanel { LastChildFill = true };

        // The mark goes at the leading edge, rather than to the right of the text, because the text is what the
        // eye starts on.
        var spark = Ui.With(Ui.Sparkle(13, "Accent"), s =>
        {
            s.VerticalAlignment = VerticalAlignment.Center;
            s.Margin = new Thickness(0, 0, 10, 0);
        });
        DockPanel.SetDock(spark, Dock.Left);
        row.Children.Add(spark);
        var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(controls, Dock.Right);
        row.Children.Add(controls);
        row.Children.Add(field);

        var capsule = new Border
        {
            CornerRadius = new CornerRadius(22),
            BorderThickness = new Thickness(1),
            MinHeight = 44,
            Padding = new Thickness(18, 4, 8, 4),
            Child = row,
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 4, Direction = 270, Opacity = 0.08 },
            Tag = (Controls: controls, Chat: chat),
        };
        capsule.SetResourceReference(Border.BackgroundProperty, "Surface");
        capsule.SetResourceReference(Border.BorderBrushProperty, "Stroke");
        // The field is a single line for the height of its text, and expanding it to the whole roomier capsule would
        // leave the glyphs floating at the top of it, so the capsule takes the clicks instead and lends them over.
        capsule.MouseLeftButtonDown += (_, _) => field.Focus();
        return capsule;
    }

    private void RefreshCapsule(Border capsule, TextBox field)
    {
        // The tag is the tuple set in Capsule, which is how the shared refresh finds this
        // capsule's control strip and knows whether it is the bar's.
        var s = ((StackPanel Controls, bool Chat))capsule.Tag!;
        s.Controls.Children.Clear();
        var row = (DockPanel)capsule.Child!;

        // With no model there is nothing that could answer, and a box inviting the question would be a promise
        // the app cannot keep. Both places that host the panel offer the same setup, so it is named here once.
        if (!_assistant.CanAsk)
        {
            field.Visibility = Visibility.Collapsed;
            // RefreshCapsule runs on every keystroke and every change, so the notice is added only
            // when no child tagged "model" is there yet; without the check each refresh would
            // stack another copy.
            if (row.Children.OfType<TextBlock>().All(t => t.Tag as string != "model"))
            {
                row.Children.Add(Ui.With(Ui.Text("Choose a text model to ask questions about your meetings.", 13, italic: true), t =>
                {
                    t.Tag = "model";
                    t.VerticalAlignment = VerticalAlignment.Center;
                    t.TextTrimming = TextTrimming.CharacterEllipsis;
                }));
            }
            // Controls were cleared above, so exactly one setup button stands here on each
            // refresh.
            s.Controls.Children.Add(Ui.With(Ui.Plain("Choose model", () => WindowsHost.ShowSettings("models:text")), b => b.Padding = new Thickness(10, 4, 10, 4)));
            return;
        }

        field.Visibility = Visibility.Visible;
        // Copied into a list first because removing children while enumerating the live collection
        // would throw.
        foreach (var stale in row.Children.OfType<TextBlock>().Where(t => t.Tag as string == "model").ToList())
            row.Children.Remove(stale);

        // Only the bar's capsule offers a way back into a conversation, and only while the field
        // is empty, so the button never crowds out a half-typed question.
        if (s.Chat && _assistant.Turns.Count > 0 && field.Text.Length == 0)
        {
            var reopenBorder = new Border
            {
                CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 4, 10, 4), BorderThickness = new Thickness(1),
                Child = Ui.Row(4, Ui.Text("Chat", 11, FontWeights.Medium), Ui.Icon("\uE8A7", 9)),
            };
            reopenBorder.SetResourceReference(Border.BackgroundProperty, "Canvas");
            reopenBorder.SetResourceReference(Border.BorderBrushProperty, "Stroke");
            var reopen = Ui.Plain(reopenBorder, () => SetOpen(true));
            reopen.Padding = new Thickness(0);
            reopen.Margin = new Thickness(0, 0, 8, 0);
            reopen.ToolTip = "Show the conversation";
            s.Controls.Children.Add(reopen);
        }

        // Send is offered only when nothing is in flight and the text has something besides
        // whitespace, matching the guard in Submit.
        var ready = !_assistant.Asking && field.Text.Trim().Length > 0;
        var circle = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
            Child = Ui.With(Ui.Icon(_assistant.Asking ? "\uE712" : "\uE74A", 12, "Surface"), i =>
            {
                i.FontWeight = FontWeights.Bold;
                i.HorizontalAlignment = HorizontalAlignment.Center;
                i.VerticalAlignment = VerticalAlignment.Center;
            }),
        };
        circle.SetResourceReference(Border.BackgroundProperty, ready ? "Ink" : "Muted");
        if (!ready) circle.Opacity = 0.45;

        var send = Ui.Plain(circle, () => Submit(field));
        send.Padding = new Thickness(0);
        send.IsEnabled = ready;
        send.ToolTip = "Ask (Enter)";

        s.Controls.Children.Add(send);
    }

    // ------------------------------------------------------------------ Conversation

    private Border Sheet()
    {
        var grip = new Border { Width = 36, Height = 4, CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        grip.SetResourceReference(Border.BackgroundProperty, "Stroke");

        var head = new Grid { Margin = new Thickness(16, 8, 10, 8), MinHeight = 26 };
        head.Children.Add(grip);
        var title = Ui.Row(6, Ui.Sparkle(11, "Muted"),
            Ui.Text(_sheetTitle, 12, FontWeights.Medium, true));
        title.HorizontalAlignment = HorizontalAlignment.Left;
        title.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(title);

        _newChat = Ui.IconButton("\uE70F", "New chat", () => _assistant.Clear());
        var close = Ui.IconButton("\uE738", "Minimise (Esc)", () => SetOpen(false));
        var controls = Ui.Row(2, _newChat, close);
        controls.HorizontalAlignment = HorizontalAlignment.Right;
        controls.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(controls);

        var rule = new Border { Height = 1 };
        rule.SetResourceReference(Border.BackgroundProperty, "Stroke");

        var divider = Ui.Stack(0, head, rule);

        _sheetCapsule.Margin = new Thickness(16, 4, 16, 16);

        // The header and the field stay put while the thread between them scrolls on its own.
        var panel = new DockPanel();
        DockPanel.SetDock(divider, Dock.Top);
        panel.Children.Add(divider);
        DockPanel.SetDock(_sheetCapsule, Dock.Bottom);
        panel.Children.Add(_sheetCapsule);
        panel.Children.Add(_threadScroll);

        var sheet = new Border
        {
            CornerRadius = new CornerRadius(20, 20, 0, 0),
            BorderThickness = new Thickness(1, 1, 1, 0),
            MaxWidth = 760,
            Margin = new Thickness(24, 0, 24, 0),
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = panel,
            Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 4, Direction = 90, Opacity = 0.12 },
        };
        sheet.SetResourceReference(Border.BackgroundProperty, "Surface");
        sheet.SetResourceReference(Border.BorderBrushProperty, "Stroke");

        sheet.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { SetOpen(false); e.Handled = true; }
        };

        return sheet;
    }

    /// <summary>The conversation takes most of the height of the view behind it.</summary>
    private void FitSheet()
    {
        // Before the host is laid out its height is 0, so nothing is set; the sheet keeps at least
        // 300 high, so a 400-high view gives 300 and a 1000-high view gives 620.
        if (Parent is FrameworkElement host && host.ActualHeight > 0)
            _sheet.Height = Math.Max(300, host.ActualHeight * 0.62);
    }

    /// <summary>The prompt fades from nothing at its top to the background it sits on, so the edge belongs to nothing in particular.</summary>
    private void PaintFade()
    {
        // Looked up on each render so the fade follows a theme change; white stands in when no
        // Canvas brush is found.
        var color = (TryFindResource("Canvas") as SolidColorBrush)?.Color ?? Colors.White;
        _fade.Fill = new LinearGradientBrush(new GradientStopCollection
        {
            new(Color.FromArgb(0, color.R, color.G, color.B), 0),
            new(Color.FromArgb(230, color.R, color.G, color.B), 0.45),
            new(color, 1),
        }, 90);
    }

    private void SetOpen(bool open)
    {
        // Repeated calls are no-ops, so OpenChanged fires only on a real change.
        if (_open == open) return;
        _open = open;
        _sheet.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // The bar and the fade are shown exactly when the sheet is not, so only one of the two
        // ways to ask is ever on screen.
        _bar.Visibility = _fade.Visibility = open ? Visibility.Collapsed : Visibility.Visible;

        if (open)
        {
            FitSheet();
            Motion.Arrive(_sheet);
            Render();
            // Queued at Input priority so the scroll and focus run after the freshly rendered
            // thread has been laid out; run at once, ScrollToEnd would see the old extent and the
            // field might not yet take focus.
            Dispatcher.BeginInvoke(new Action(() => { _threadScroll.ScrollToEnd(); _sheetField.Focus(); }), System.Windows.Threading.DispatcherPriority.Input);
        }
        else RefreshControls();

        OpenChanged?.Invoke();
    }

    public void Refresh()
    {
        // The bar keeps the host's prompt only before the first question; the sheet's own field
        // always uses its fixed wording.
        Ui.Placeholder(_barField, _assistant.Turns.Count == 0 ? _placeholder() : "Ask a follow-up");
        Ui.Placeholder(_sheetField, _assistant.Turns.Count == 0 ? "Ask anything" : "Ask a follow-up");
        RefreshControls();
    }

    private void Submit(TextBox field)
    {
        var question = field.Text.Trim();
        // Enter reaches here even when the send button is disabled, so the same conditions are
        // checked again; an empty or whitespace-only question leaves the field untouched.
        if (question.Length == 0 || _assistant.Asking || !_assistant.CanAsk) return;
        // Cleared before asking so the capsule refresh triggered by the change shows the field
        // empty while the answer is awaited.
        field.Text = "";
        Ask(question);
    }

    private void Ask(string question)
    {
        // Opened before the request starts so the pending turn and its typing dots are rendered
        // into a visible sheet.
        SetOpen(true);
        _assistant.AskAsync(question);
    }

    /// <summary>
    /// The chips above the little bar, which are asked when clicked: before the first question they are the
    /// suggestions for the meeting, and afterwards the follow-ups to the last answer, once it is there.
    /// </summary>
    private void RefreshControls()
    {
        _barChips.Children.Clear();
        // With no turns the chips are the meeting's suggestions; while the last turn has no answer
        // (pending or failed) there are none; after an answer they are follow-ups built from every
        // question asked so far.
        var chips = _assistant.Turns.Count == 0
            ? _suggestions()
            : _assistant.Turns[^1].Answer is null
                ? [] 
                : MeetingQuestionPrompt.FollowUps(_assistant.Turns.Select(t => t.Question), _library);
        // The chip line hides while the user types, while a question is running, or with no model,
        // so chips never offer something that cannot be asked.
        _barChipScroll.Visibility = _barField.Text.Length == 0 && !_assistant.Asking && _assistant.CanAsk && chips.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        foreach (var question in chips) _barChips.Children.Add(Chip(question));

        RefreshCapsule(_barCapsule, _barField);
        RefreshCapsule(_sheetCapsule, _sheetField);

        // _newChat is created in Sheet, which the constructor calls after the fields that already
        // trigger RefreshControls through their text handlers, so it can still be null here.
        if (_newChat is not null) _newChat.IsEnabled = !_assistant.Asking && _assistant.Turns.Count > 0;
    }

    private Button Chip(string question)
    {
        var chipBorder = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(11, 6, 11, 6),
            BorderThickness = new Thickness(1),
            Child = Ui.Row(5, Ui.Sparkle(9, "Accent"), Ui.Text(question, 12, FontWeights.Medium)),
        };
        chipBorder.SetResourceReference(Border.BackgroundProperty, "Surface");
        chipBorder.SetResourceReference(Border.BorderBrushProperty, "Stroke");
        // Checked again at click time because the chip may have been built before a question
        // started.
        var chip = Ui.Plain(chipBorder, () => { if (!_assistant.Asking) Ask(question); });
        chip.Padding = new Thickness(0);
        chip.Margin = new Thickness(0, 0, 6, 6);
        chip.ToolTip = $"Ask “{question}”";
        chip.MouseEnter += (_, _) => { chipBorder.SetResourceReference(Border.BackgroundProperty, "Lavender"); chipBorder.SetResourceReference(Border.BorderBrushProperty, "Accent"); };
        chip.MouseLeave += (_, _) => { chipBorder.SetResourceReference(Border.BackgroundProperty, "Surface"); chipBorder.SetResourceReference(Border.BorderBrushProperty, "Stroke"); };
        return chip;
    }

    private void Render()
    {
        Refresh();
        PaintFade();
        // The bar is kept current even while closed, but the thread is rebuilt only when the sheet
        // is shown; SetOpen renders again on opening.
        if (!_open) return;

        _thread.Children.Clear();

        if (_assistant.Turns.Count == 0)
        {
            _thread.Children.Add(Ui.With(Ui.Title(_emptyTitle, 21), t => t.Margin = new Thickness(0, 0, 0, 10)));
            _thread.Children.Add(Ui.Text(_library
                ? "Answers come from your meetings, and name the ones they draw on."
                : "Answers come from the transcript, and say when something was not discussed.",
                12, null, true, true));

            foreach (var suggestion in _suggestions())
            {
                var card = Ui.Plain(Ui.Row(8, Ui.Icon("\uE7A6", 12, "Muted"), Ui.Text(suggestion, 13)), () =>
                {
                    if (_assistant.CanAsk && !_assistant.Asking) Ask(suggestion);
                });
                card.Padding = new Thickness(12, 8, 12, 8);
                card.HorizontalAlignment = HorizontalAlignment.Left;
                // Children 0 and 1 are the title and the explanation, so only the first suggestion
                // gets the larger gap below the text.
                card.Margin = new Thickness(0, _thread.Children.Count == 2 ? 14 : 8, 0, 0);
                _thread.Children.Add(card);
            }
            return;
        }

        foreach (var turn in _assistant.Turns)
        {
            // The turn's own spacing is in the margin around all of it rather than between the question and the
            // answer, so the answer sits under its question as one exchange instead of against whatever is above.
            var pair = new StackPanel { Margin = new Thickness(0, _thread.Children.Count == 0 ? 0 : 22, 0, 0) };

            var questionText = new TextBox { Text = turn.Question };
            questionText.IsReadOnly = true; questionText.BorderThickness = new Thickness(0); questionText.Background = Brushes.Transparent;
            questionText.FontSize = 14; questionText.TextWrapping = TextWrapping.Wrap; questionText.Padding = new Thickness(0);

            var q = new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 9, 14, 9),
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(40, 0, 0, 12),
                Child = Ui.With(questionText, t => t.SetResourceReference(Control.ForegroundProperty, "Ink")),
            };
            q.SetResourceReference(Border.BackgroundProperty, "Lavender");
            pair.Children.Add(q);

            if (turn.Answer is { } answer)
            {
                // Times in the answer become links only when there is a recording to seek in;
                // otherwise the answer is shown as written.
                pair.Children.Add(MarkdownView.Render(_seek is null ? answer : MeetingNoteLinks.LinkingTimes(answer), _links.Answers(), _links.Open, 14, _seek));
                pair.Children.Add(CopyAnswer(answer));
            }
            else if (turn.Error is { } error)
            {
                pair.Children.Add(Ui.With(Ui.Text(error, 12, null, false, true), t => t.Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0x7A, 0x1E))));
                // Retry is offered only on the last turn, as that is the one RetryAsync repeats,
                // and only while a model is set.
                if (ReferenceEquals(turn, _assistant.Turns[^1]) && _assistant.CanAsk)
                    pair.Children.Add(Ui.With(Ui.Plain("Try again", () => _assistant.RetryAsync()),
                        b => { b.HorizontalAlignment = HorizontalAlignment.Left; b.Margin = new Thickness(0, 8, 0, 0); b.Padding = new Thickness(10, 4, 10, 4); }));
            }
            else
                pair.Children.Add(Ui.With(Ui.Row(8, Motion.TypingDots(), Ui.Text(_working, 13, italic: true)), r => r.HorizontalAlignment = HorizontalAlignment.Left));

            _thread.Children.Add(pair);
        }

        // Turns is non-empty here because the empty case returned above.
        if (_assistant.Turns[^1].Answer is not null && !_assistant.Asking && _assistant.CanAsk)
        {
            var followUps = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            foreach (var next in MeetingQuestionPrompt.FollowUps(_assistant.Turns.Select(t => t.Question), _library))
                followUps.Children.Add(Chip(next));

            _thread.Children.Add(Ui.With(Ui.SectionLabel("Ask next"), t => t.Margin = new Thickness(0, 22, 0, 0)));
            _thread.Children.Add(followUps);
        }
    }

    /// <summary>
    /// A button under the reply that copies all of it, and says so for a moment afterwards.
    /// </summary>
    private static Button CopyAnswer(string answer)
    {
        Button? button = null;
        button = Ui.Plain(Glyph(false), () =>
        {
            Ui.CopyText(answer);
            // The button is assigned before any click can run, so the forward reference is set by
            // then.
            button!.Content = Glyph(true);
            // A fresh timer per click; each one stops itself after firing once, so rapid clicks
            // only reset the label again.
            var reset = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
            reset.Tick += (_, _) => { reset.Stop(); button.Content = Glyph(false); };
            reset.Start();
        });
        button.Padding = new Thickness(6, 4, 6, 4);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Margin = new Thickness(-6, 6, 0, 0);
        return button;

        static UIElement Glyph(bool copied) => Ui.Row(5,
            Ui.Icon(copied ? "\uE73E" : "\uE8C8", 11, "Muted"),
            Ui.Text(copied ? "Copied" : "Copy", 11, FontWeights.Medium, true));
    }
}
