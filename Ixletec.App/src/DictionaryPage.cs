/*
 * Builds the WPF page for adding, searching, editing and removing the terms held in
 * AppSettings.Shared.Vocabulary. View creates the scroll viewer once. Render rebuilds the page's
 * fixed parts, and RenderList redraws the term rows from the current settings. Add, remove and the
 * example button go through Save, which writes a new Vocabulary record and redraws. In-row edits
 * go through Replace, which writes without redrawing. A meeting state change triggers a re-render
 * on the dispatcher once the page has been shown.
 */
using System.Windows;
using System.Windows.Controls;
using Ixletec.Core;
using static Ixletec.Core.Vocabulary;
using Ixletec.Windows;

namespace Ixletec.App;

/// <summary>
/// A personal dictionary: words and names the recogniser cannot be expected to know, and
/// what they should come back as. Applied to dictations and to meetings —
/// so a customer's name arrives spelled the way the customer spells it.
/// </summary>
public sealed class DictionaryPage
{
    readonly AppSettings _settings;
    readonly StackPanel _body = new() { Margin = new Thickness(48, 40, 48, 40), MaxWidth = 760 };
    readonly StackPanel _list = new();
    readonly TextBox _heard;
    readonly TextBox _written;
    readonly TextBox _search;
    readonly TextBlock _count;
    readonly UIElement _addCard;
    readonly UIElement _header;
    /// <summary>
    /// Stays null until View is first called, so the StateChanged handler renders nothing before
    /// the page exists.
    /// </summary>
    ScrollViewer? _view;

    public DictionaryPage()
    {
        _settings = AppSettings.Shared;
        _count = Ui.Text("", 12.5, FontWeights.SemiBold, wrap: false);
        // These two fields have no change callback; Add reads their text only when it runs.
        _heard = Ui.Field("", _ => { }, "Heard as, e.g. stack it");
        _written = Ui.Field("", _ => { }, "Written as, e.g. STACKIT");
        // Every keystroke in the search box redraws the list.
        _search = Ui.Field("", _ => RenderList(), "Search", width: 200);
        _heard.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { _written.Focus(); e.Handled = true; } };
        _written.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { Add(); e.Handled = true; } };
        _addCard = AddCard();
        _header = Header();

        // Marshals onto the application dispatcher before touching controls, so the recording
        // notice can appear or vanish while the page is open.
        MeetingController.Shared.StateChanged += _ =>
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() => { if (_view is not null) Render(); });
    }

    /// <summary>
    /// Render runs on every call, but the scroll viewer is created once and reused around the same
    /// _body.
    /// </summary>
    public UIElement View() { Render(); return _view ??= Ui.Scroll(_body); }

    void Render()
    {
        // _addCard and _header are built once in the constructor and re-added after the clear, so
        // text typed in their boxes survives a re-render; clearing first detaches them, since a
        // WPF element can have only one parent.
        _body.Children.Clear();
        _body.Children.Add(Ui.Title("Dictionary", 36));
        _body.Children.Add(Ui.With(
            Ui.Text("Names and terms spelled your way — in dictations and in meetings.", 15, wrap: true),
            t => t.Margin = new Thickness(0, 6, 0, 0)));
        if (MeetingController.Shared.IsRecording)
            _body.Children.Add(Ui.With(Ui.Leading(8, Ui.Icon("\uE7C8", 11, "Danger"),
                Ui.Text("Changes reach the meeting being recorded right now.", 13, wrap: true)),
                g => g.Margin = new Thickness(0, 10, 0, 0)));
        _body.Children.Add(_addCard);
        _body.Children.Add(_header);
        _body.Children.Add(_list);
        _body.Children.Add(Ui.With(Ui.Text(
            "Matching ignores case and treats a space, a dot and a hyphen alike, so “stack it” also catches " +
            "“Stack.It”. Leave “Heard as” empty when only the capitalisation is wrong.",
            12, wrap: true), t => t.Margin = new Thickness(4, 14, 4, 0)));
        RenderList();
    }

    UIElement AddCard()
    {
        var row = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var arrow = Ui.With(Ui.Text("→", 14), t =>
        {
            t.Margin = new Thickness(10, 0, 10, 0);
            t.VerticalAlignment = VerticalAlignment.Center;
        });
        var add = Ui.With(Ui.LabeledIconButton("\uE73E", "Add", Add, "FilledButton"),
            b => b.Margin = new Thickness(10, 0, 0, 0));
        // _heard is not assigned a column, so it stays in column 0.
        Grid.SetColumn(arrow, 1); Grid.SetColumn(_written, 2); Grid.SetColumn(add, 3);
        row.Children.Add(_heard);
        row.Children.Add(arrow);
        row.Children.Add(_written);
        row.Children.Add(add);
        return Ui.With(Ui.Card(Ui.Stack(0, Ui.Text("Add a word", 15, FontWeights.SemiBold, false, true), row), 18, "Surface"),
            c => c.Margin = new Thickness(0, 22, 0, 26));
    }

    UIElement Header()
    {
        var panel = new DockPanel { Margin = new Thickness(4, 0, 4, 8) };
        DockPanel.SetDock(_search, Dock.Right);
        panel.Children.Add(_search);
        _count.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(_count);
        return panel;
    }

    void RenderList()
    {
        _list.Children.Clear();
        var all = _settings.Vocabulary.Terms;
        // The count covers all terms, not just those matching the search.
        _count.Text = all.Count == 1 ? "1 word" : $"{all.Count} words";
        // The search box appears only from seven terms upward; with six or fewer it is collapsed.
        _search.Visibility = all.Count > 6 ? Visibility.Visible : Visibility.Collapsed;

        if (all.Count == 0)
        {
            // Appends the example to the empty list and saves, which redraws and replaces this
            // placeholder with the new row.
            var start = Ui.With(Ui.Outline("Add STACKIT as an example",
                () => Save(all.Append(new Term { Heard = "stack it", Written = "STACKIT" }).ToList())),
                b => b.HorizontalAlignment = HorizontalAlignment.Center);
            var panel = Ui.Stack(8,
                Ui.With(Ui.Icon("\uE8BD", 30, "Muted"), i => i.HorizontalAlignment = HorizontalAlignment.Center),
                Ui.With(Ui.Text("No words yet", 16, FontWeights.SemiBold, false, true),
                    t => t.HorizontalAlignment = HorizontalAlignment.Center),
                Ui.With(Ui.Text("Add the names of customers, products and colleagues that come back spelled wrong.",
                    13.5, wrap: true), t => { t.TextAlignment = TextAlignment.Center; t.MaxWidth = 360; }),
                start);
            _list.Children.Add(Ui.Card(panel, 30, "Surface"));
            return;
        }

        // The search is a case-insensitive substring match on either side. For example, "stack"
        // matches a term heard as "stack it". The list is reversed, so the most recently appended
        // terms show first.
        var needle = _search.Text.Trim().ToLowerInvariant();
        var shown = Enumerable.Reverse(all).Where(t =>
            needle.Length == 0 || t.Heard.ToLowerInvariant().Contains(needle)
            || t.Written.ToLowerInvariant().Contains(needle)).ToList();
        var rows = new StackPanel();
        foreach (var term in shown)
        {
            if (rows.Children.Count > 0)
                rows.Children.Add(Ui.With(Ui.Divider(), d => d.Margin = new Thickness(0)));
            rows.Children.Add(Row(term));
        }

        if (shown.Count == 0)
            rows.Children.Add(Ui.With(Ui.Text($"No word matches “{_search.Text}”.", 13.5, wrap: true), t =>
            {
                t.Margin = new Thickness(20);
                t.HorizontalAlignment = HorizontalAlignment.Center;
            }));
        _list.Children.Add(Ui.Card(rows, 4, "Surface"));
    }

    UIElement Row(Term term)
    {
        var row = new Grid { Margin = new Thickness(12, 6, 6, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Commits on Enter and again on LostFocus, so one edit can reach Replace twice; the second
        // call finds an equal record and returns.
        TextBox Field(string text, bool strong, Func<string, Term> change)
        {
            var box = new TextBox
            {
                Text = text, BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                FontSize = 14, FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // Only the "heard" side uses the muted brush; the written side is bold instead.
            if (!strong) box.SetResourceReference(Control.ForegroundProperty, "Muted");
            box.LostFocus += (_, _) => Replace(term.Id, change(box.Text.Trim()));
            box.KeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter) { Replace(term.Id, change(box.Text.Trim())); e.Handled = true; }
            };
            return box;
        }

        // Each edit starts from the term as it stands now, so committing one field keeps an edit
        // already committed in the other.
        Term Current() => _settings.Vocabulary.Terms.Find(t => t.Id == term.Id) ?? term;
        // The row captures the term as it was when drawn, so each change goes through Current to
        // pick up the latest stored version.
        var heard = Field(term.Heard, false, v => Current() with { Heard = v });
        var arrow = Ui.With(Ui.Text("→", 12), t =>
        {
            t.Margin = new Thickness(10, 0, 10, 0);
            t.VerticalAlignment = VerticalAlignment.Center;
        });
        var written = Field(term.Written, true, v => Current() with { Written = v });
        // Removal builds a new list without this Id, then Save redraws so the row disappears.
        var remove = Ui.IconButton("\uE74D", "Remove", () =>
            Save(_settings.Vocabulary.Terms.Where(t => t.Id != term.Id).ToList()), 13);
        Grid.SetColumn(arrow, 1); Grid.SetColumn(written, 2); Grid.SetColumn(remove, 3);
        row.Children.Add(heard);
        row.Children.Add(arrow);
        row.Children.Add(written);
        row.Children.Add(remove);
        return row;
    }

    void Replace(Guid id, Term updated)
    {
        var terms = _settings.Vocabulary.Terms;
        var i = terms.FindIndex(t => t.Id == id);
        // Returns without writing when the term is gone or the record is unchanged (record
        // equality). It also returns when Written was emptied, leaving the stored term as it was.
        if (i < 0 || terms[i] == updated || updated.Written.Length == 0) return;
        terms[i] = updated;
        // No redraw follows, so the text box being edited keeps its place and focus.
        _settings.Vocabulary = _settings.Vocabulary with { Terms = terms };
    }

    void Add()
    {
        var written = _written.Text.Trim();
        if (written.Length == 0) return;
        var heard = _heard.Text.Trim();
        // An empty "Heard as" defaults to the written form. For example, Written "STACKIT" alone
        // gives Heard "STACKIT", which fixes capitalisation only.
        var term = new Term { Heard = heard.Length == 0 ? written : heard, Written = written };
        var terms = _settings.Vocabulary.Terms;
        // Heard is compared ignoring case, while Written must match exactly. So "Stack It" →
        // "STACKIT" is skipped when "stack it" → "STACKIT" exists, but "stack it" → "StackIt" is
        // added. The inputs are cleared either way.
        if (!terms.Any(t => t.Heard.Equals(term.Heard, StringComparison.OrdinalIgnoreCase)
                            && t.Written == term.Written))
            terms.Add(term);
        // Clearing the search makes the new term visible; this also fires the search callback's
        // RenderList before Save redraws again.
        _written.Text = _heard.Text = _search.Text = "";
        Save(terms);
        // Returns focus to "Heard as" so the next word can be typed straight away.
        _heard.Focus();
    }

    void Save(List<Term> terms)
    {
        // Every caller passes a complete list, so Terms is replaced as a whole before the list is
        // redrawn from it.
        _settings.Vocabulary = _settings.Vocabulary with { Terms = terms };
        RenderList();
    }
}
