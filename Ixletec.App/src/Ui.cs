using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Shapes = System.Windows.Shapes;

namespace Ixletec.App;

/// <summary>
/// The building blocks every page is made of. Colours are resource keys from <see cref="Theme"/>,
/// set by reference, so a page follows a theme change without being rebuilt.
/// </summary>
public static class Ui
{
    /// <summary>The icon font: Fluent icons on Windows 11, their MDL2 forerunners on Windows 10.</summary>
    public static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>Runs a setter on an element and hands it back, so it can be set up inside an expression.</summary>
    public static T With<T>(T element, Action<T> set)
    {
        set(element);
        return element;
    }

    /// <summary>A line of text in Ink, or in Muted for what is secondary. It wraps unless told not to.</summary>
    public static TextBlock Text(string text, double size, FontWeight? weight = null, bool muted = false,
        bool wrap = true, bool italic = false, bool secondary = false)
    {
        TextBlock block = new()
        {
            Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal,
            FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, muted || secondary ? "Muted" : "Ink");
        return block;
    }

    /// <summary>A page or dialog heading.</summary>
    public static TextBlock Title(string text, double size = 32) =>
        Text(text, size, FontWeights.SemiBold, wrap: false).With(t => t.TextTrimming = TextTrimming.CharacterEllipsis);

    /// <summary>The small label over a group of entries.</summary>
    public static TextBlock SectionLabel(string text) => Text(text, 11.5, FontWeights.SemiBold, muted: true, wrap: false);

    /// <summary>
    /// A glyph from the icon font. Without a brush it takes the colour around it, such as a
    /// button's.
    /// </summary>
    public static TextBlock Icon(string glyph, double size, string? brush = null)
    {
        TextBlock icon = new() { Text = glyph, FontFamily = Icons, FontSize = size, VerticalAlignment = VerticalAlignment.Center };
        if (brush is not null) icon.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return icon;
    }

    /// <summary>The four-pointed star that marks what a model wrote or can answer.</summary>
    public static Shapes.Path Sparkle(double size, string brush)
    {
        Shapes.Path star = new()
        {
            Data = Geometry.Parse("M5,0 C5.5,3 7,4.5 10,5 C7,5.5 5.5,7 5,10 C4.5,7 3,5.5 0,5 C3,4.5 4.5,3 5,0 Z"),
            Width = size, Height = size, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center,
        };
        star.SetResourceReference(Shapes.Shape.FillProperty, brush);
        return star;
    }

    /// <summary>Elements side by side, the given gap apart; null entries are left out.</summary>
    public static StackPanel Row(double spacing, params UIElement?[] children) => Line(Orientation.Horizontal, spacing, children);

    /// <summary>Elements one under another, the given gap apart; null entries are left out.</summary>
    public static StackPanel Stack(double spacing, params UIElement?[] children) => Line(Orientation.Vertical, spacing, children);

    private static StackPanel Line(Orientation orientation, double spacing, UIElement?[] children)
    {
        StackPanel panel = new() { Orientation = orientation };
        foreach (UIElement? child in children)
        {
            if (child is null) continue;
            if (child is FrameworkElement element)
            {
                // The gap is added to the margin a caller set rather than replacing it.
                Thickness m = element.Margin;
                if (panel.Children.Count > 0)
                    element.Margin = orientation == Orientation.Horizontal
                        ? new Thickness(m.Left + spacing, m.Top, m.Right, m.Bottom)
                        : new Thickness(m.Left, m.Top + spacing, m.Right, m.Bottom);
                // Side by side, an icon and a line of text meet on their middles.
                if (orientation == Orientation.Horizontal && element.VerticalAlignment == VerticalAlignment.Stretch)
                    element.VerticalAlignment = VerticalAlignment.Center;
            }
            panel.Children.Add(child);
        }
        return panel;
    }

    /// <summary>A small element, such as an icon, ahead of content that takes the rest of the width.</summary>
    public static DockPanel Leading(double spacing, UIElement lead, UIElement content)
    {
        DockPanel panel = new();
        if (lead is FrameworkElement element)
        {
            Thickness m = element.Margin;
            element.Margin = new Thickness(m.Left, m.Top, m.Right + spacing, m.Bottom);
        }
        DockPanel.SetDock(lead, Dock.Left);
        panel.Children.Add(lead);
        panel.Children.Add(content);
        return panel;
    }

    /// <summary>A rounded panel with a hairline border.</summary>
    public static Border Card(UIElement child, double padding = 18, string background = "Surface")
    {
        Border card = new()
        {
            Child = child, Padding = new Thickness(padding),
            CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
        };
        card.SetResourceReference(Border.BackgroundProperty, background);
        card.SetResourceReference(Border.BorderBrushProperty, "Stroke");
        return card;
    }

    /// <summary>
    /// A setting: its title and explanation on the left, its control on the right. The texts are
    /// the grid's first StackPanel, so a caller can add a line under them.
    /// </summary>
    public static Grid SettingRow(string title, string? detail, UIElement? control)
    {
        Grid row = new() { Margin = new Thickness(0, 8, 0, 8) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(Stack(3,
            Text(title, 14, FontWeights.Medium),
            detail is null ? null : Text(detail, 12.5, muted: true)));
        if (control is FrameworkElement element)
        {
            Thickness m = element.Margin;
            element.Margin = new Thickness(m.Left + 24, m.Top, m.Right, m.Bottom);
            element.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(element, 1);
            row.Children.Add(element);
        }
        return row;
    }

    /// <summary>The one action a view is for.</summary>
    public static Button Filled(string label, Action click) => MakeButton(label, click, "FilledButton");

    /// <summary>An action beside the main one, or one of several equal ones.</summary>
    public static Button Outline(string label, Action click) => MakeButton(label, click, "OutlineButton");

    /// <summary>An action that stays out of the way until the pointer is on it.</summary>
    public static Button Plain(string label, Action click) => MakeButton(label, click, "PlainButton");

    /// <summary>Any content made clickable, without a frame of its own.</summary>
    public static Button Plain(UIElement content, Action click) => MakeButton(content, click, "PlainButton");

    /// <summary>A glyph that does something, with a tooltip that says what.</summary>
    public static Button IconButton(string glyph, string tooltip, Action click, double size = 13) =>
        MakeButton(Icon(glyph, size), click, "PlainButton").With(b => b.ToolTip = tooltip);

    /// <summary>A glyph and a label in one of the three button styles.</summary>
    public static Button LabeledIconButton(string glyph, string label, Action click, string style) =>
        MakeButton(Row(6, Icon(glyph, 12), new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeights.Medium }), click, style);

    private static Button MakeButton(object content, Action click, string style)
    {
        Button button = new() { Content = content };
        button.SetResourceReference(FrameworkElement.StyleProperty, style);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// A drop-down of items, each labelled by <paramref name="label"/>. Every entry is a
    /// ComboBoxItem that carries its item in Tag.
    /// </summary>
    public static ComboBox Combo<T>(IEnumerable<T> items, T selected, Func<T, string> label, Action<T> changed, double width = 220)
    {
        ComboBox combo = new() { Width = width };
        foreach (T item in items)
        {
            ComboBoxItem entry = new() { Content = label(item), Tag = item };
            combo.Items.Add(entry);
            if (EqualityComparer<T>.Default.Equals(item, selected)) combo.SelectedItem = entry;
        }
        // Attached after the first selection, so building the list does not report a change.
        combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is ComboBoxItem { Tag: T item }) changed(item); };
        return combo;
    }

    /// <summary>A few choices side by side, exactly one of them chosen.</summary>
    public static Border Segmented<T>(IEnumerable<T> items, T selected, Func<T, string> label, Action<T> changed)
    {
        StackPanel row = Row(0);
        foreach (T item in items)
        {
            // Buttons in the same panel form one group without a group name.
            RadioButton choice = new() { Content = label(item), IsChecked = EqualityComparer<T>.Default.Equals(item, selected) };
            choice.SetResourceReference(FrameworkElement.StyleProperty, "SegmentItem");
            choice.Checked += (_, _) => changed(item);
            row.Children.Add(choice);
        }
        Border segment = new() { CornerRadius = new CornerRadius(10), Padding = new Thickness(2), Child = row };
        segment.SetResourceReference(Border.BackgroundProperty, "Hover");
        return segment;
    }

    /// <summary>A text box that reports each change; without a width it takes the width it is given.</summary>
    public static TextBox Field(string text, Action<string> changed, string? placeholder = null, bool multiline = false, double? width = null)
    {
        TextBox field = new()
        {
            Text = text, FontSize = 13, Padding = new Thickness(8, 6, 8, 6), BorderThickness = new Thickness(1),
            VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
        };
        if (multiline)
        {
            field.AcceptsReturn = true;
            field.TextWrapping = TextWrapping.Wrap;
            field.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        if (width is { } w) field.Width = w;
        field.SetResourceReference(Control.BackgroundProperty, "Surface");
        field.SetResourceReference(Control.BorderBrushProperty, "Stroke");
        field.SetResourceReference(Control.ForegroundProperty, "Ink");
        field.SetResourceReference(TextBoxBase.CaretBrushProperty, "Ink");
        if (placeholder is not null) Placeholder(field, placeholder);
        // Attached after the text is set, so the starting text is not reported as a change.
        field.TextChanged += (_, _) => changed(field.Text);
        return field;
    }

    /// <summary>Text to read and select, not to edit, scrolling inside the given height.</summary>
    public static TextBox ReadOnlyText(string text, double height)
    {
        TextBox box = new()
        {
            Text = text, Height = height, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            FontSize = 13, Padding = new Thickness(10, 8, 10, 8), BorderThickness = new Thickness(1),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        box.SetResourceReference(Control.BackgroundProperty, "Surface");
        box.SetResourceReference(Control.BorderBrushProperty, "Stroke");
        box.SetResourceReference(Control.ForegroundProperty, "Ink");
        return box;
    }

    private static readonly ConditionalWeakTable<TextBox, Hint> Hints = new();

    /// <summary>
    /// The grey text an empty field shows. Calling it again on the same field only changes the
    /// text.
    /// </summary>
    public static void Placeholder(TextBox field, string text)
    {
        if (Hints.TryGetValue(field, out Hint? known))
        {
            known.Text = text;
            known.InvalidateVisual();
            return;
        }
        Hint hint = new(field) { Text = text };
        Hints.Add(field, hint);
        field.TextChanged += (_, _) => hint.InvalidateVisual();
        field.IsVisibleChanged += (_, _) => hint.InvalidateVisual();
        // The adorner layer exists only once the field is in a window, and a page shown again is
        // loaded again, so the hint is added where it is not there yet.
        void Attach()
        {
            if (AdornerLayer.GetAdornerLayer(field) is { } layer && layer.GetAdorners(field)?.Contains(hint) != true)
                layer.Add(hint);
        }
        field.Loaded += (_, _) => Attach();
        if (field.IsLoaded) Attach();
    }

    /// <summary>Draws a placeholder over its field while the field is empty.</summary>
    private sealed class Hint : Adorner
    {
        public string Text = "";

        public Hint(TextBox field) : base(field) => IsHitTestVisible = false;

        protected override void OnRender(DrawingContext dc)
        {
            TextBox field = (TextBox)AdornedElement;
            if (field.Text.Length > 0 || !field.IsVisible) return;
            FormattedText line = new(Text, CultureInfo.CurrentUICulture, field.FlowDirection,
                new Typeface(field.FontFamily, field.FontStyle, FontWeights.Normal, field.FontStretch), field.FontSize,
                field.TryFindResource("Muted") as Brush ?? Brushes.Gray, VisualTreeHelper.GetDpi(field).PixelsPerDip)
            {
                MaxTextWidth = Math.Max(1, field.ActualWidth - field.Padding.Left - field.Padding.Right - 6),
                MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis,
            };
            // 3 is the text box's own inset ahead of the first character.
            double left = field.BorderThickness.Left + field.Padding.Left + 3;
            double top = field.AcceptsReturn
                ? field.BorderThickness.Top + field.Padding.Top + 1
                : (field.ActualHeight - line.Height) / 2;
            dc.DrawText(line, new Point(left, top));
        }
    }

    /// <summary>An on and off switch.</summary>
    public static CheckBox Switch(bool value, Action<bool> changed)
    {
        CheckBox toggle = new() { IsChecked = value, VerticalAlignment = VerticalAlignment.Center };
        toggle.SetResourceReference(FrameworkElement.StyleProperty, "Switch");
        toggle.Checked += (_, _) => changed(true);
        toggle.Unchecked += (_, _) => changed(false);
        return toggle;
    }

    /// <summary>Scrolls its content up and down; the width is never scrolled.</summary>
    public static ScrollViewer Scroll(UIElement content) => new()
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };

    /// <summary>A short label on a coloured capsule, such as "In use".</summary>
    public static Border Pill(string text, string background, string foreground)
    {
        TextBlock label = Text(text, 11.5, FontWeights.Medium, wrap: false);
        label.SetResourceReference(TextBlock.ForegroundProperty, foreground);
        Border pill = new() { CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 2, 8, 2), Child = label, VerticalAlignment = VerticalAlignment.Center };
        pill.SetResourceReference(Border.BackgroundProperty, background);
        return pill;
    }

    /// <summary>A message across the page; an alert is marked in the danger colour.</summary>
    public static Border Notice(string text, bool alert) =>
        Card(Leading(10, Icon(alert ? "\uE7BA" : "\uE946", 14, alert ? "Danger" : "Muted"), Text(text, 13)), 12, "Hover");

    /// <summary>A hairline between rows.</summary>
    public static Border Divider() => new Border { Height = 1, Margin = new Thickness(0, 4, 0, 4) }
        .With(b => b.SetResourceReference(Border.BackgroundProperty, "Stroke"));

    /// <summary>Rounds a border's ends fully, whatever height it ends up with.</summary>
    public static Border Capsule(this Border border)
    {
        border.SizeChanged += (_, e) => border.CornerRadius = new CornerRadius(e.NewSize.Height / 2);
        return border;
    }

    /// <summary>Opens a web address, a folder, a settings page or a mail in the program Windows picks.</summary>
    public static void OpenUrl(string target) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });

    /// <summary>Puts text on the clipboard.</summary>
    public static void CopyText(string text) => Clipboard.SetText(text);
}

/// <summary><see cref="Ui.With"/> as an extension, for use at the end of an expression.</summary>
public static class UiExtensions
{
    public static T With<T>(this T element, Action<T> set) => Ui.With(element, set);
}
