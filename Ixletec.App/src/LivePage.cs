/*
 * Keeps a WPF page in step with the shared MeetingController while a meeting records and after it
 * stops. Controller events are posted to the dispatcher, set a dirty flag, and redraw only while
 * the page is visible; a page shown again later catches up. A 100 ms timer refreshes the header
 * (title, status, level meter, warnings, activity glyphs) while the page is shown and the meeting
 * is busy. Render turns live turns and previews into grouped paragraphs, reuses one ParagraphView
 * per index, and picks what sits at the foot. The Overview tab is rebuilt from LiveState only when
 * that state has changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Ixletec.Audio;
using Ixletec.Core;
using static Ixletec.App.Ui;

namespace Ixletec.App;

/// <summary>
/// The window while a meeting is being recorded: the transcript as it is made, a calm hero before
/// the first word, who is speaking right now, and once the meeting stops the same window finishes
/// the job — no clearing, no pop-up.
/// </summary>
public sealed class LivePage
{
    /// <summary>
    /// Both are the shared instances, taken once in the constructor; every refresh reads the
    /// meeting's current values from here.
    /// </summary>
    private readonly MeetingController _meeting;
    private readonly AppSettings _settings;
    /// <summary>
    /// Started by View() and when the page becomes visible; stopped by its own tick once the page
    /// is hidden, and by Header once the meeting is no longer busy.
    /// </summary>
    private readonly DispatcherTimer _timer;
    private readonly TextBlock _title;
    private readonly UIElement _dot;
    private readonly TextBlock _status;
    /// <summary>
    /// Twelve bars. Header lights bar i when i/12 is below InputLevel.
    /// </summary>
    private readonly Rectangle[] _meter = new Rectangle[12];
    private readonly StackPanel _meterRow = new() { Orientation = Orientation.Horizontal, Height = 12, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _copy;
    private readonly Button _stop;
    private readonly StackPanel _warnings = new();
    /// <summary>
    /// The last combined warning text Warnings built its rows from; an equal key means the rows on
    /// screen are still right.
    /// </summary>
    private string _warningKey = "";
    /// <summary>
    /// Filled when View() first builds the tab row; Select restyles every entry.
    /// </summary>
    private readonly Dictionary<Tab, (Button Button, TextBlock Text, Rectangle Rule)> _tabs = new();
    private Tab _tab;
    private readonly Grid _transcriptTab = new();
    private readonly ScrollViewer _scroll;
    private readonly StackPanel _column = new() { Margin = new Thickness(36, 28, 36, 0), MaxWidth = 852 };
    private readonly StackPanel _paragraphs = new();
    private readonly ContentControl _foot = new() { Margin = new Thickness(0, 22, 0, 0) };
    private readonly Border _hint;
    private readonly Grid _hero = new();
    private readonly Button _jump;
    /// <summary>
    /// Parallel to _paragraphs.Children: view i shows paragraph i of the last Render.
    /// </summary>
    private readonly List<ParagraphView> _views = new();
    /// <summary>
    /// True while the reader is at or near the end; Render scrolls to the end only then.
    /// </summary>
    private bool _follow = true;
    private readonly ContentControl _footGlyph = new() { Width = 26, Height = 18, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _footText = Ui.Text("", 13, null, true, false);
    private readonly StackPanel _footRow;
    private readonly ContentControl _heroGlyph = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _heroTitle = Ui.With(Ui.Title("", 22), t =>
    {
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.TextAlignment = TextAlignment.Center;
    });
    private readonly TextBlock _heroText = Ui.With(Ui.Text("", 13, null, true, true), t =>
    {
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.TextAlignment = TextAlignment.Center;
        t.MaxWidth = 360;
    });
    private readonly Ellipse[] _rings = new Ellipse[3];
    /// <summary>
    /// One instance each for foot and hero, kept so Activity can set their Level on every tick
    /// instead of building new bars.
    /// </summary>
    private readonly LevelBars _footBars = new(LevelBars.Live, 16, 3, 2.5, 3, "Accent", null);
    private readonly LevelBars _heroBars = new(LevelBars.Live, 22, 3, 2.5, 3, "Accent", null);
    /// <summary>
    /// The activity kind whose glyphs are currently shown; new glyph elements are created only when
    /// the kind changes, not on every tick.
    /// </summary>
    private string _glyphKind = "";
    private readonly Border _progress;
    private readonly TextBlock _progressText = Ui.Text("", 13, FontWeights.Medium);
    private readonly TextBlock _progressCounter = Ui.Text("", 12, null, true, false);
    private readonly StackPanel _notes = new() { Margin = new Thickness(36, 28, 36, 30), MaxWidth = 852 };
    private readonly ScrollViewer _notesTab;
    /// <summary>
    /// What the Overview tab last showed and the PolishesLive value it was built with; RenderNotes
    /// compares against both to skip a rebuild.
    /// </summary>
    private List<MeetingStateItem>? _shownState;
    private bool _shownPolishes;
    /// <summary>
    /// Null until View() builds the page, so IsShown is false and Render does nothing before then.
    /// </summary>
    private UIElement? _view;
    /// <summary>
    /// Set by every controller event, cleared at the start of Render; lets a hidden page redraw
    /// once when it is shown again.
    /// </summary>
    private bool _dirty = true;

    /// <summary>
    /// Builds the parts that do not depend on the page layout; the header, tab row and page itself
    /// are put together lazily in View().
    /// </summary>
    public LivePage()
    {
        _meeting = MeetingController.Shared;
        _settings = AppSettings.Shared;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };

        _title = Ui.With(Ui.Title("", 30), t => { t.TextWrapping = TextWrapping.NoWrap; t.TextTrimming = TextTrimming.CharacterEllipsis; });
        _dot = Motion.RecordingDot();
        _status = Ui.With(Ui.Text("", 12, null, true, false), t => Typography.SetNumeralAlignment(t, FontNumeralAlignment.Tabular));
        // Unlit bars are 5 px high, the same height Header gives unlit bars, so the first Header
        // pass only touches bars that are lit.
        for (var i = 0; i < _meter.Length; i++)
        {
            _meter[i] = new Rectangle
            {
                Width = 2.5, Height = 5, RadiusX = 1.25, RadiusY = 1.25,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(i == 0 ? 0 : 2, 0, 0, 0),
            };
            _meter[i].SetResourceReference(Rectangle.FillProperty, "Stroke");
            _meterRow.Children.Add(_meter[i]);
        }
        _meterRow.ToolTip = "The microphone's level";
        _copy = Ui.IconButton("\uE8C8", "Copy the transcript so far", CopyTranscript, 14);
        _stop = Ui.Filled("Stop and transcribe", () => _meeting.StopAsync());
        _scroll = Ui.Scroll(_column);
        _scroll.ScrollChanged += (_, e) =>
        {
            // Only the reader's own scrolling changes the anchor; new words arriving only grow the content.
            if (e.ExtentHeightChange == 0 && e.ViewportHeightChange == 0)
            {
                // Follow when within 60 px of the bottom: with ScrollableHeight 1000, an offset of
                // 950 follows and 930 does not.
                _follow = _scroll.VerticalOffset >= _scroll.ScrollableHeight - 60;
            }

            // Away from the end, the jump button stays visible.
            _jump.Visibility = _follow || _scroll.ScrollableHeight <= 0 ? Visibility.Collapsed : Visibility.Visible;
        };
        _column.Children.Add(_paragraphs);
        _column.Children.Add(_foot);
        // A fixed 40 px spacer after the foot, so the last paragraph does not sit against the
        // bottom edge.
        _column.Children.Add(new Border { Height = 40 });
        _hint = AfterMeetingHint();

        _footRow = Ui.Row(12, _footGlyph, _footText);
        // The card that stands at the foot after recording while the meeting reports Progress;
        // Render fills its text and counter.
        _progress = Ui.With(Ui.Card(With(new DockPanel(), d =>
        {
            // In a DockPanel the last child fills what is left, so the counter is docked right and
            // added before the row that takes the rest.
            DockPanel.SetDock(_progressCounter, Dock.Right);
            d.Children.Add(_progressCounter);
            d.Children.Add(Ui.Row(10, Motion.Pulse(Ui.Sparkle(13, "Accent"), 1.6, 0.4), _progressText));
        }), 0, "Surface"), c =>
        {
            c.Padding = new Thickness(14, 11, 14, 11);
            c.CornerRadius = new CornerRadius(10);
            c.BorderThickness = new Thickness(0);
        });

        // Clicking turns following back on and scrolls; the ScrollChanged handler then collapses
        // the button.
        _jump = Ui.Plain(Ui.Row(6, Ui.Icon("\uE74B", 12), Ui.Text("Jump to latest", 13, FontWeights.Medium)),
            () => { _follow = true; _scroll.ScrollToEnd(); });
        _jump.SetResourceReference(Control.BackgroundProperty, "Surface");
        _jump.Padding = new Thickness(14, 8, 14, 8);
        _jump.HorizontalAlignment = HorizontalAlignment.Center;
        _jump.VerticalAlignment = VerticalAlignment.Bottom;
        _jump.Margin = new Thickness(0, 0, 0, 18);
        _jump.Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = 0.14 };
        _jump.Visibility = Visibility.Collapsed;

        BuildHero();
        var transcriptTab = new DockPanel();
        DockPanel.SetDock(_hint, Dock.Top);
        transcriptTab.Children.Add(_hint);
        // Scroll, hero and jump share one grid cell: Render shows either the hero or the scroll,
        // and the jump button, added last, draws above both.
        transcriptTab.Children.Add(With(new Grid(), g =>
        {
            g.Children.Add(_scroll);
            g.Children.Add(_hero);
            g.Children.Add(_jump);
        }));
        _transcriptTab.Children.Add(transcriptTab);

        _notesTab = Ui.Scroll(_notes);

        // LiveChanged only redraws the transcript. While the page is hidden, only the dirty flag
        // is set.
        _meeting.LiveChanged += () => Application.Current.Dispatcher.BeginInvoke(() =>
        {
            _dirty = true;
            if (IsShown) Render();
        });
        // A state change can alter the title, status, buttons and foot, so the header is refreshed
        // before the transcript.
        _meeting.StateChanged += _ => Application.Current.Dispatcher.BeginInvoke(() =>
        {
            _dirty = true;
            if (IsShown)
            {
                Header();
                Render();
            }
        });
        // A tick on a hidden page stops the timer instead of refreshing it.
        _timer.Tick += (_, _) =>
        {
            if (IsShown) Header();
            else _timer.Stop();
        };
    }

    /// <summary>
    /// WPF's IsVisible is false while the page or any ancestor is hidden or out of the visual tree,
    /// so updates are skipped until the page is really on screen.
    /// </summary>
    private bool IsShown => _view is FrameworkElement f && f.IsVisible;

    /// <summary>The page, built once and brought up to date each time it is asked for.</summary>
    public UIElement View()
    {
        // Only the first call builds the layout. Every call restarts the timer and redraws, which
        // brings back a timer that an idle meeting had stopped.
        if (_view is null)
        {
            var head = With(new DockPanel { Margin = new Thickness(32, 30, 32, 4) }, d =>
            {
                // The title takes all the width it can; the controls take what they need and stay pinned.
                var controls = Ui.Row(8, _copy, _stop);
                controls.VerticalAlignment = VerticalAlignment.Top;
                DockPanel.SetDock(controls, Dock.Right);
                d.Children.Add(controls);
                d.Children.Add(Ui.Stack(8,
                    Ui.Row(9, _dot, _title),
                    Ui.Row(10, _status, _meterRow)));
            });

            var tabRow = With(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(28, 22, 32, 0) }, row =>
            {
                // Transcript comes first and gets no left margin; each later tab is set 16 px
                // apart.
                foreach (var (tab, label) in new[] { (Tab.Transcript, "Live transcript"), (Tab.Notes, "Overview") })
                {
                    var text = Ui.Text(label, 13);
                    var rule = new Rectangle { Height = 2, Margin = new Thickness(0, 9, 0, 0) };
                    rule.SetResourceReference(Shape.FillProperty, "Ink");
                    // A foreach variable is fresh on each pass, so each button's lambda selects
                    // its own tab.
                    var button = Ui.Plain(Ui.Stack(0, text, rule), () => Select(tab));
                    button.Padding = new Thickness(4, 4, 4, 0);
                    button.Margin = new Thickness(row.Children.Count == 0 ? 0 : 16, 0, 0, 0);
                    _tabs[tab] = (button, text, rule);
                    row.Children.Add(button);
                }
            });

            var divider = new Border { Height = 1 };
            divider.SetResourceReference(Border.BackgroundProperty, "Stroke");
            var header = Ui.Stack(0, head, _warnings, tabRow, divider);

            // Both tab bodies share one grid cell; Select collapses the one not chosen.
            var tabs = new Grid();
            tabs.Children.Add(_transcriptTab);
            tabs.Children.Add(_notesTab);

            var page = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            page.Children.Add(header);
            page.Children.Add(tabs);
            // On becoming visible the timer restarts, and a full redraw runs only if an event
            // arrived while hidden.
            page.IsVisibleChanged += (_, e) =>
            {
                if ((bool)e.NewValue)
                {
                    _timer.Start();     // stopping it while off is what keeps a live session from waking the CPU forever
                    if (_dirty) Render();
                }
            };
            _view = page;
            // Applies the tab styling once; _tab starts as Transcript, the enum's zero value.
            Select(_tab);
        }

        _timer.Start();
        Header();
        Render();
        return _view;
    }

    /// <summary>
    /// Restyles every tab so only the chosen one is bold, in Ink and underlined. Overview is
    /// rendered on entry because Render refreshes it only while it is the selected tab.
    /// </summary>
    private void Select(Tab tab)
    {
        _tab = tab;
        foreach (var (t, (_, text, rule)) in _tabs)
        {
            var selected = t == tab;
            text.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
            text.SetResourceReference(TextBlock.ForegroundProperty, selected ? "Ink" : "Muted");
            rule.Opacity = selected ? 1 : 0;
        }

        _transcriptTab.Visibility = tab == Tab.Transcript ? Visibility.Visible : Visibility.Collapsed;
        _notesTab.Visibility = tab == Tab.Notes ? Visibility.Visible : Visibility.Collapsed;
        if (tab == Tab.Notes) RenderNotes();
    }

    /// <summary>
    /// Runs on every 100 ms tick, so each write goes through a change check to keep a tick cheap.
    /// </summary>
    private void Header()
    {
        var state = _meeting.State;
        Set(_title, _meeting.Title);
        _dot.Visibility = _meeting.IsRecording ? Visibility.Visible : Visibility.Collapsed;
        _meterRow.Visibility = _meeting.IsRecording ? Visibility.Visible : Visibility.Collapsed;
        // While recording the status is the mode word, a middle dot and the elapsed time; an error
        // shows its message here, however long.
        Set(_status, state switch
        {
            MeetingState.Recording => (_meeting.Mode == MeetingMode.InPerson ? "In the room" : "Call") + " · " + TranscriptExporter.Timestamp(_meeting.Elapsed),
            MeetingState.Processing p => p.Text,
            MeetingState.Finished => "Transcript saved — it is now under Meeting Notes",
            MeetingState.Error e => e.Message,
            MeetingState.Searching => "Starting…",
            _ => "No meeting is being recorded",
        });

        var level = _meeting.InputLevel;
        for (var i = 0; i < _meter.Length; i++)
        {
            // With level 0.3, bars 0 to 3 (0, 0.083, 0.167, 0.25) are lit and bar 4 (0.333) is
            // not; level 0 lights none.
            var lit = i / (float)_meter.Length < level;
            var height = lit ? 11.0 : 5.0;
            // Height doubles as the lit marker, so the fill resource is reset only for bars whose
            // state flipped.
            if (_meter[i].Height != height)
            {
                _meter[i].Height = height;
                _meter[i].SetResourceReference(Shape.FillProperty, lit ? "Accent" : "Stroke");
            }
        }

        _stop.Visibility = _meeting.IsRecording ? Visibility.Visible : Visibility.Collapsed;
        // Copy appears once at least one finished turn exists; previews alone do not count.
        _copy.Visibility = _meeting.LiveTurns.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        Warnings(state);
        Activity();

        // An idle meeting gets one last refresh, then the timer rests until View() or the page
        // becoming visible starts it again.
        if (!_meeting.IsBusy) _timer.Stop();
    }

    private static void Set(TextBlock block, string text)
    {
        // Writing the same string again is not free — it forces the block back through a measure.
        if (block.Text != text) block.Text = text;
    }

    /// <summary>The situations Ixletec cannot fix silently get one honest line each.</summary>
    private void Warnings(MeetingState state)
    {
        // The three sources joined by newlines; a null source adds nothing, so the key changes
        // whenever any of them appears, changes or goes.
        var key = $"{_meeting.CaptureScopeNotice}\n{_meeting.CaptureWarning}\n{(state as MeetingState.Error)?.Message}";
        if (key == _warningKey) return;
        _warningKey = key;
        _warnings.Children.Clear();

        if (_meeting.CaptureScopeNotice is { } scope)
        {
            _warnings.Children.Add(With(Ui.Text(scope, 12, null, true, true), t => t.Margin = new Thickness(32, 10, 32, 0)));
        }
        if (_meeting.CaptureWarning is { } notice)
        {
            _warnings.Children.Add(With(Ui.Notice(notice, true), n => n.Margin = new Thickness(32, 14, 32, 0)));
        }
        if (state is MeetingState.Error { Message: { } message } && message.Length > 90)
        {
            _warnings.Children.Add(With(Ui.Notice(message, true), n => n.Margin = new Thickness(32, 14, 32, 0)));
        }
    }

    /// <summary>What the meeting is doing right now, where eyes land while the transcript waits.</summary>
    private void Activity()
    {
        var kind = _meeting.Activity switch
        {
            LiveActivity.Listening => "listening",
            LiveActivity.Writing or LiveActivity.CatchingUp => "writing",
            _ => "quiet",
        };

        if (kind != _glyphKind)
        {
            _glyphKind = kind;
            _footGlyph.Content = kind switch
            {
                "listening" => _footBars,
                "writing" => Motion.TypingDots(5),
                _ => Motion.BreathingDot(),
            };
            _heroGlyph.Content = kind switch
            {
                "listening" => _heroBars,
                "writing" => Motion.TypingDots(6),
                _ => Motion.Waveform(22, "Accent"),
            };
        }

        // The level is read on every call but fed to the bars only while listening; the rings
        // below use it in every kind.
        var loud = _meeting.HeardLevel;
        if (kind == "listening")
        {
            _footBars.Level = loud;
            _heroBars.Level = loud;
        }

        if (_meeting.Activity is LiveActivity.CatchingUp { Seconds: var seconds })
        {
            Set(_footText, $"Catching up — about {seconds}s behind. Nothing is lost.");
        }
        else
        {
            Set(_footText, _meeting.Activity switch
            {
                LiveActivity.Listening => "Listening…",
                LiveActivity.Writing => "Writing it down…",
                _ => _meeting.Mode == MeetingMode.InPerson ? "Quiet in the room" : "Quiet on the call",
            });
        }

        // The hero's text and rings are left alone while it is collapsed.
        if (_hero.Visibility != Visibility.Visible) return;
        Set(_heroTitle, kind switch
        {
            "listening" => "Listening…",
            "writing" => "Writing down the first words…",
            _ => "Ready when you are",
        });
        Set(_heroText, _meeting.Activity switch
        {
            LiveActivity.Listening or LiveActivity.Writing => "Words appear as they are spoken.",
            LiveActivity.CatchingUp { Seconds: var behind } => $"About {behind}s behind — every word is recorded and will appear.",
            _ => _meeting.Mode == MeetingMode.InPerson
                ? "Recording the room. The transcript starts as soon as someone speaks."
                : "Recording the call. The transcript starts as soon as someone speaks.",
        });

        for (var i = 0; i < _rings.Length; i++)
        {
            // Each outer ring grows more. Listening at level 0.5, ring 2 targets 1 + 0.5·0.15·3 +
            // 0.08·3 = 1.465; when quiet the 0.08 step is dropped.
            var target = 1 + Math.Clamp(loud, 0f, 1f) * 0.15 * (i + 1) + (kind == "quiet" ? 0 : 0.08 * (i + 1));
            var t = (ScaleTransform)_rings[i].RenderTransform;
            // Moves halfway to the target each tick: from 1 toward 1.465 gives 1.2325, then 1.349,
            // so the rings ease instead of jumping.
            t.ScaleX += (target - t.ScaleX) * 0.5;
            t.ScaleY = t.ScaleX;
        }
    }

    /// <summary>
    /// Three 64 px accent circles fade out (opacity 0.10, 0.075, 0.05) and are scaled about their
    /// centre by Activity; a solid dot and the activity glyph sit on top.
    /// </summary>
    private void BuildHero()
    {
        var ring = new Grid { Width = 140, Height = 140, HorizontalAlignment = HorizontalAlignment.Center };
        for (var i = 0; i < _rings.Length; i++)
        {
            _rings[i] = new Ellipse
            {
                Width = 64, Height = 64,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(1, 1),
                Opacity = 0.10 - i * 0.025,
            };
            _rings[i].SetResourceReference(Shape.FillProperty, "Accent");
            ring.Children.Add(_rings[i]);
        }
        ring.Children.Add(With(Motion.Dot(64, "Lavender"), d => d.HorizontalAlignment = HorizontalAlignment.Center));
        ring.Children.Add(_heroGlyph);
        var text = Ui.Stack(6, _heroTitle, _heroText);
        var hero = Ui.Stack(22, ring, text);
        hero.VerticalAlignment = VerticalAlignment.Center;
        hero.HorizontalAlignment = HorizontalAlignment.Center;
        hero.Margin = new Thickness(20);
        _hero.Children.Add(hero);
    }

    /// <summary>A dismissible note, shown while a meeting records, on what happens once it ends.</summary>
    private Border AfterMeetingHint()
    {
        var text = Ui.With(Ui.Text("", 12, null, true, true), t =>
        {
            t.TextTrimming = TextTrimming.CharacterEllipsis;
            // MaxHeight with ellipsis trimming caps the note at the lines that fit in 52 px.
            t.MaxHeight = 52;
        });

        // Assigned below, before the close button can be clicked.
        Border? hint = null;
        var close = Ui.IconButton("\uE711", "Don't show this again", () =>
        {
            _settings.LiveAfterMeetingHintDismissed = true;
            hint!.Visibility = Visibility.Collapsed;
        }, 10);
        close.Padding = new Thickness(6);

        var row = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        row.Children.Add(close);
        row.Children.Add(With(
            Ui.Leading(10,
                With(With(Ui.Sparkle(11, "Accent"), i => i.VerticalAlignment = VerticalAlignment.Top),
                    i => i.Margin = new Thickness(0, 2, 0, 0)),
                text),
            g => g.VerticalAlignment = VerticalAlignment.Center));

        hint = new Border { Margin = new Thickness(36, 16, 36, 0), MaxWidth = 852, Child = row, Tag = text };
        return hint;
    }

    /// <summary>
    /// One grouped paragraph. OpensRun takes the second value Group yields with each index list;
    /// Overlapping marks a paragraph with any turn MeetingInsight flags.
    /// </summary>
    private sealed record LiveParagraph(string Id, string SpeakerId, int StartMs, string Text, bool OpensRun, bool Settled, bool Overlapping);

    /// <summary>
    /// Builds three parallel lists, finished turns first and previews after, and hands them to
    /// TranscriptParagraphs.Group. An index below turns.Count is a turn; anything above is preview
    /// (index − turns.Count). While recording, speakers are keyed by audio source and raw text is
    /// used; afterwards by SpeakerId and display text.
    /// </summary>
    private List<LiveParagraph> Paragraphs()
    {
        var live = _meeting.IsRecording;
        var turns = _meeting.LiveTurns.OrderBy(t => t.StartMs).ToList();
        var previews = _meeting.LivePreviews;
        var overlapping = MeetingInsight.Overlapping(turns);
        var vocabulary = _settings.Vocabulary;

        // A preview from the microphone counts as the local user only when the mode says the
        // microphone is the local user; every other preview's speaker is PENDING.
        string LivePreviewSpeaker(LivePreview p) =>
            p.Source != AudioTrack.Microphone || !MeetingModes.MicrophoneIsLocalUser(_meeting.Mode) ? "PENDING" : "LOCAL_USER";

        // A preview is the newest part of what someone is saying, not a separate thought, so it
        // joins that person's run instead of opening a paragraph of its own.
        var speakers = turns.Select(t => live ? t.Source.ToString() : t.SpeakerId)
            .Concat(previews.Select(p => live ? p.Source.ToString() : LivePreviewSpeaker(p)))
            .ToList();
        // Previews lose trailing ellipses, so a joined paragraph does not break off mid-sentence.
        var texts = turns.Select(t => live ? t.RawText : t.DisplayText).Concat(previews.Select(p => WithoutTrailingEllipsis(p.Text))).ToList();
        var starts = turns.Select(t => t.StartMs / 1000.0).Concat(previews.Select(p => p.StartMs / 1000.0)).ToList();

        var result = new List<LiveParagraph>();
        foreach (var (indexes, settled) in TranscriptParagraphs.Group(speakers, starts, texts))
        {
            if (indexes.Count == 0) continue;
            var first = indexes[0];
            // Repeats are collapsed before the vocabulary is applied; a paragraph left with no
            // text is dropped.
            var text = vocabulary.Apply(TranscriptExporter.CollapseRepeats(indexes.Select(i => texts[i])));
            if (text.Length == 0) continue;
            // Only real turns decide Settled and Overlapping; previews have no clean text or turn
            // id.
            var paragraphTurns = indexes.Where(i => i < turns.Count).Select(i => turns[i]).ToList();
            // A preview has no id, so one is made from its start time.
            var id = first < turns.Count ? turns[first].Id : $"preview-{previews[first - turns.Count].StartMs}";
            var speaker = first < turns.Count ? turns[first].SpeakerId : LivePreviewSpeaker(previews[first - turns.Count]);
            result.Add(new LiveParagraph(id, speaker, (int)(starts[first] * 1000), text,
                OpensRun: settled, Settled: live || !_meeting.PolishesLive || paragraphTurns.All(t => t.CleanText is not null),
                Overlapping: paragraphTurns.Any(t => overlapping.Contains(t.Id))));
        }

        return result;
    }

    /// <summary>
    /// Reuses existing views by index, adds views for new paragraphs and removes surplus ones. The
    /// hero replaces the scroll only while recording with nothing to show. The foot becomes the
    /// activity row while recording, the progress card while Progress is set, or an empty-state
    /// message; otherwise it is cleared.
    /// </summary>
    private void Render()
    {
        if (_view is null) return;
        _dirty = false;
        var paragraphs = Paragraphs();
        var empty = paragraphs.Count == 0;

        _hero.Visibility = empty && _meeting.IsRecording ? Visibility.Visible : Visibility.Collapsed;
        _scroll.Visibility = empty && _meeting.IsRecording ? Visibility.Collapsed : Visibility.Visible;
        // The hint wording depends on whether the meeting polishes live; its visibility follows
        // the recording state and the stored dismissal.
        _hint.Visibility = _meeting.IsRecording && !_settings.LiveAfterMeetingHintDismissed ? Visibility.Visible : Visibility.Collapsed;
        ((TextBlock)_hint.Tag!).Text = _meeting.PolishesLive
            ? "After the meeting, Ixletec tidies the transcript, works out who said what and writes your notes."
            : "After the meeting, Ixletec finishes the transcript and saves it under Meeting Notes.";

        var live = _meeting.IsRecording;
        for (var i = 0; i < paragraphs.Count; i++)
        {
            // For paragraphs A (opens run), B (continues), C (opens run): A does not close, B
            // closes because C opens, and C closes because it is last.
            var closes = i + 1 == paragraphs.Count || paragraphs[i + 1].OpensRun;
            if (i < _views.Count)
            {
                _views[i].Show(paragraphs[i], i, closes, live, this);
            }
            else
            {
                var fresh = new ParagraphView();
                fresh.Show(paragraphs[i], i, closes, live, this);
                _views.Add(fresh);
                _paragraphs.Children.Add(fresh.Root);
                // Only paragraphs that arrive during recording are animated in; the whole list
                // built after recording appears at once.
                if (live) Motion.Arrive(fresh.Root);
            }
        }
        // Fewer paragraphs than before: the surplus views go too, or the old words sit under the new ones.
        while (_views.Count > paragraphs.Count)
        {
            _paragraphs.Children.Remove(_views[^1].Root);
            _views.RemoveAt(_views.Count - 1);
        }

        if (live)
        {
            // The same row object is kept, so it is only reassigned when something else was in the
            // foot.
            if (!ReferenceEquals(_foot.Content, _footRow)) _foot.Content = _footRow;
            _foot.Margin = new Thickness(0, 22, 0, 0);
        }
        else if (_meeting.Progress is { } progress)
        {
            _progressText.Text = progress.Text;
            _progressCounter.Text = progress.Counter ?? "";
            _foot.Content = _progress;
            _foot.Margin = new Thickness(0, 26, 0, 0);
        }
        else if (empty)
        {
            _foot.Content = With(Ui.Stack(10,
                With(Ui.Icon("\uE8BD", 26, "Muted"), i => i.HorizontalAlignment = HorizontalAlignment.Center),
                With(Ui.Text("No meeting is being recorded.", 13, null, true, true), t => t.HorizontalAlignment = HorizontalAlignment.Center)),
                s => s.Margin = new Thickness(0, 120, 0, 0));
        }
        else
        {
            _foot.Content = null;
        }

        if (_follow) _scroll.ScrollToEnd();
        if (_tab == Tab.Notes) RenderNotes();
    }

    /// <summary>Strips trailing ellipses, which a preview's text may end with.</summary>
    public static string WithoutTrailingEllipsis(string text)
    {
        var result = text.Trim();
        while (result.EndsWith('…') || result.EndsWith("..")) result = result[..^1].TrimEnd('.');
        return result.Trim();
    }

    /// <summary>
    /// One line per finished turn in start order, as [timestamp] speaker: text; previews are left
    /// out. The button shows another glyph for 1.6 s, then a one-shot timer that stops itself puts
    /// the original back.
    /// </summary>
    private void CopyTranscript()
    {
        var text = string.Join("\n", _meeting.LiveTurns.OrderBy(t => t.StartMs)
            .Select(t => $"[{TranscriptExporter.Timestamp(t.StartMs / 1000.0)}] {_meeting.DisplayName(t.SpeakerId)}: {t.DisplayText}"));
        Ui.CopyText(text);
        _copy.Content = Ui.Icon("\uE73E", 14);
        var reset = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
        reset.Tick += (_, _) => { reset.Stop(); _copy.Content = Ui.Icon("\uE8C8", 14); };
        reset.Start();
    }

    /// <summary>
    /// Skips the rebuild when the items match the last shown ones in order, PolishesLive is
    /// unchanged and the tab has content. Otherwise it shows a notice or placeholder if needed,
    /// then one section per item kind in a fixed order.
    /// </summary>
    private void RenderNotes()
    {
        var state = _meeting.LiveState;
        if (_shownState is not null && state.SequenceEqual(_shownState) && _shownPolishes == _meeting.PolishesLive && _notes.Children.Count > 0) return;
        _shownState = state;
        _shownPolishes = _meeting.PolishesLive;
        _notes.Children.Clear();
        // Section labels are German only for German transcription; every other language gets the
        // English labels.
        var german = _settings.Language == TranscriptionLanguage.German;

        if (!_meeting.PolishesLive)
        {
            _notes.Children.Add(Ui.Leading(8, With(Ui.Icon("\uE897", 12, "Muted"), i => i.VerticalAlignment = VerticalAlignment.Top),
                Ui.Text("The overview needs a text model. Choose one under Settings › Models, or read the transcript.", 12, null, true, true)));
        }
        else if (state.Count == 0)
        {
            // While recording the placeholder explains when the overview appears; otherwise it
            // just says there is none yet.
            _notes.Children.Add(Ui.Text(_meeting.IsRecording ? "The overview is written every two minutes, once there is something of the meeting to summarise." : "No overview yet.", 13, null, true, true));
        }

        foreach (var (kind, label) in new[]
        {
            (MeetingStateItem.ItemKind.Summary, german ? "Zusammenfassung" : "Summary"),
            (MeetingStateItem.ItemKind.Decision, german ? "Entscheidungen" : "Decisions"),
            (MeetingStateItem.ItemKind.ActionItem, german ? "Aufgaben" : "Action items"),
            (MeetingStateItem.ItemKind.OpenQuestion, german ? "Offene Fragen" : "Open questions"),
            (MeetingStateItem.ItemKind.Topic, german ? "Themen" : "Topics"),
        })
        {
            var entries = state.Where(i => i.Kind == kind).ToList();
            // Kinds with no items get no section, and the first section on the tab gets no top
            // margin.
            if (entries.Count == 0) continue;
            var section = new StackPanel { Margin = new Thickness(0, _notes.Children.Count == 0 ? 0 : 30, 0, 0) };
            section.Children.Add(With(Ui.SectionLabel(label), t => t.Margin = new Thickness(0, 0, 0, 12)));
            foreach (var entry in entries)
            {
                var text = new TextBlock { FontSize = 15, LineHeight = 23, TextWrapping = TextWrapping.Wrap };
                if (entry.Owner is { } owner)
                {
                    // An item with an owner starts with the owner's name in bold.
                    text.Inlines.Add(new Run(owner + ": ") { FontWeight = FontWeights.SemiBold });
                }
                text.Inlines.Add(new Run(entry.Text));
                var dot = With(Motion.Dot(4, "Muted"), d => { d.VerticalAlignment = VerticalAlignment.Top; d.Margin = new Thickness(0, 9.5, 0, 0); });
                // The section label is child 0, so the first item gets no top gap and each later
                // one 12 px.
                section.Children.Add(With(Ui.Leading(10, dot, text), g => g.Margin = new Thickness(0, section.Children.Count == 1 ? 0 : 12, 0, 0)));
            }
            _notes.Children.Add(section);
        }
    }

    /// <summary>One paragraph on screen: its label and rounded corners, and the text as it changes.</summary>
    private sealed class ParagraphView
    {
        /// <summary>
        /// One frozen brush, shared read-only by every view.
        /// </summary>
        private static readonly Brush Orange = With(new SolidColorBrush(Color.FromRgb(232, 138, 26)), (SolidColorBrush b) => b.Freeze());

        public readonly StackPanel Root;
        private readonly StackPanel _label;
        private readonly ContentControl _avatar;
        private readonly TextBlock _name, _time;
        private readonly Border _card;
        private readonly TextBlock _text;
        private readonly UIElement _overlap;
        private LiveParagraph? _shown;
        /// <summary>
        /// A gap of −1 matches no real shape, so the first Show always sets margin and corners.
        /// </summary>
        private (int GapTop, bool Opens, bool Closes) _shape = (-1, false, false);
        /// <summary>
        /// Speaker, start time and the pending flag together; Show rebuilds the label only when
        /// these change.
        /// </summary>
        private string _labelKey = "";

        public ParagraphView()
        {
            Root = new StackPanel();
            _label = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            _avatar = new ContentControl { Margin = new Thickness(0, 0, 8, 0) };
            _name = With(Ui.Text("", 13, FontWeights.SemiBold), t => t.VerticalAlignment = VerticalAlignment.Center);
            _time = With(Ui.Text("", 11, null, true, false), t => { t.VerticalAlignment = VerticalAlignment.Center; t.Margin = new Thickness(8, 0, 0, 0); Typography.SetNumeralAlignment(t, FontNumeralAlignment.Tabular); });
            _card = new Border { Padding = new Thickness(20, 14, 20, 14), BorderThickness = new Thickness(1) };
            _text = new TextBlock { FontSize = 15, LineHeight = 23, TextWrapping = TextWrapping.Wrap };

            _label.Children.Add(_avatar);
            _label.Children.Add(_name);
            _label.Children.Add(_time);
            _card.SetResourceReference(Border.BackgroundProperty, "Surface");
            _card.SetResourceReference(Border.BorderBrushProperty, "Stroke");
            _card.Child = _text;
            var overlap = Ui.Row(5,
                With(Ui.Icon("\uE7BA", 11), i => i.Foreground = Orange),
                With(Ui.Text("people talking at the same time", 11), t => t.Foreground = Orange));
            overlap.Margin = new Thickness(0, 8, 0, 0);
            _overlap = overlap;
            Root.Children.Add(_label);
            Root.Children.Add(_card);
            Root.Children.Add(_overlap);
        }

        public void Show(LiveParagraph paragraph, int index, bool closes, bool live, LivePage page)
        {
            // Gap 0 for the first paragraph, 24 px when it opens a run, 4 px when it continues
            // one.
            var shape = (GapTop: index == 0 ? 0 : paragraph.OpensRun ? 24 : 4, paragraph.OpensRun, closes);
            if (shape != _shape)
            {
                _shape = shape;
                Root.Margin = new Thickness(0, shape.GapTop, 0, 0);
                const double round = 18, pinch = 5;
                // Arguments run top-left, top-right, bottom-right, bottom-left: round on top only
                // when opening a run, round at the bottom only when closing one, so a run's cards
                // read as one block.
                _card.CornerRadius = new CornerRadius(paragraph.OpensRun ? round : pinch, paragraph.OpensRun ? round : pinch, closes ? round : pinch, closes ? round : pinch);
            }

            var pending = paragraph.SpeakerId == "PENDING";
            // A label appears only after recording, only on a run's first paragraph, and never for
            // a PENDING speaker in an in-person meeting.
            var labelled = !live && paragraph.OpensRun && (!pending || page._meeting.Mode != MeetingMode.InPerson);
            var speaker = labelled ? page._meeting.DisplayName(paragraph.SpeakerId) : "";
            var labelKey = labelled ? $"{speaker}\n{paragraph.StartMs}\n{pending}" : "";
            if (labelKey != _labelKey)
            {
                _labelKey = labelKey;
                _label.Visibility = labelled ? Visibility.Visible : Visibility.Collapsed;
                if (labelled)
                {
                    // A pending speaker gets no avatar and a muted name; a known one gets an
                    // avatar and its own speaker colour.
                    _avatar.Content = pending ? null : Motion.Avatar(speaker, 24);
                    _avatar.Visibility = pending ? Visibility.Collapsed : Visibility.Visible;
                    _name.Text = speaker;
                    if (pending) _name.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                    else _name.Foreground = Theme.Speaker(speaker);
                    _time.Text = TranscriptExporter.Timestamp(paragraph.StartMs / 1000.0);
                }
            }

            // Text and colour are rewritten only when they differ from what is shown; on the first
            // call _shown is null, so both are set.
            if (_shown?.Text != paragraph.Text) _text.Text = paragraph.Text;
            if (_shown?.Settled != paragraph.Settled)
                _text.SetResourceReference(TextBlock.ForegroundProperty, paragraph.Settled ? "Ink" : "Muted");
            _overlap.Visibility = paragraph.Overlapping ? Visibility.Visible : Visibility.Collapsed;
            _shown = paragraph;
        }
    }

    /// <summary>
    /// Transcript is the zero value, so it is the tab selected first.
    /// </summary>
    private enum Tab
    {
        Transcript,
        Notes,
    }
}
