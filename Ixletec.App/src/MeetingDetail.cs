using System.Windows;
using System.Windows.Controls;
using Ixletec.Core;
using static System.Windows.Controls.DockPanel;

namespace Ixletec.App;

/// One meeting
///
/// Its title and day, the notes written from it and what was said by whom, with the recording to play
/// back. From here the voices are named, the notes written again, the meeting asked about, filed in
/// Obsidian and exported.
public sealed class MeetingDetail
{
    TranscriptStore _store;
    StoredTranscript _stored;
    readonly Action _back;
    readonly (Func<IReadOnlyDictionary<string, string>> Titles, Action<string> Open) _links;
    readonly MeetingController _meetings = MeetingController.Shared;
    readonly AppSettings _settings = AppSettings.Shared;
    readonly MeetingPlayer _player;
    readonly StackPanel _header = new() { Margin = new Thickness(40, 26, 40, 8) };
    readonly StackPanel _content = new() { Margin = new Thickness(40, 14, 40, 130), MaxWidth = 820,
                                           HorizontalAlignment = HorizontalAlignment.Left };

    public MeetingDetail(StoredTranscript stored, TranscriptStore store, Action back,
        (Func<IReadOnlyDictionary<string, string>> Titles, Action<string> Open) links)
    {
        _stored = stored; _store = store; _back = back; _links = links;
        _player = new MeetingPlayer(stored.Id, stored.Transcript.Duration) { Segments = stored.Transcript.Segments };

        // The session outlives this page, so it reads the meeting from disk rather than from the page
        // that first opened it. Times in an answer seek only when there is a recording.
        var ask = new AskPanel(MeetingAssistant.ForMeeting(stored.Id, () => Current(stored), _settings),
            () => MeetingQuestionPrompt.Suggestions, links, seek: Recorded ? Play : null);

        var page = new DockPanel();
        SetDock(_header, Dock.Top);
        page.Children.Add(_header);
        page.Children.Add(Ui.Scroll(_content));
        // The question panel is added after the page in the same cell, so it draws over the page.
        Root = new Grid { Children = { page, ask } };
        // The player bar lets go of the player when the page is left, so the page is built again
        // whenever it is shown, and leaving it pauses the recording rather than playing on unseen.
        Root.Loaded += (_, _) => Render();
        Root.Unloaded += (_, _) => _player.Close();
    }

    public Grid Root { get; }

    bool Recorded => MeetingPlayer.HasRecording(_stored.Id);

    public void Reload(TranscriptStore store)
    {
        _store = store;
        // A meeting deleted meanwhile has nothing left to show, so the list comes back.
        if (store.Transcripts.FirstOrDefault(t => t.Id == _stored.Id) is not { } stored) { _back(); return; }
        _stored = stored;
        _player.Segments = stored.Transcript.Segments;
        Render();
    }

    void Render()
    {
        var transcript = _stored.Transcript;
        var id = _stored.Id;
        var recorded = Recorded;
        _header.Children.Clear();
        _content.Children.Clear();

        var actions = Ui.Row(2,
            recorded ? Ui.IconButton("\uE768", "Play the recording", _player.Toggle, 15) : null,
            Ui.IconButton("\uE716", "Who spoke? Name the voices", WhoSpoke, 15),
            Ui.IconButton("\uE72C", "Write the notes again", () => _ = _meetings.RewriteNotesAsync(_stored), 15)
                .With(b => b.IsEnabled = _meetings.PendingSummaryId is null),
            ObsidianPanel.Button(() => _stored),
            DocumentSaver.Button(() => _stored.Title, include => MeetingExport.For(_stored.Transcript, include)));
        SetDock(actions, Dock.Right);
        var back = Ui.LabeledIconButton("\uE72B", "All meetings", _back, "OutlineButton");
        back.HorizontalAlignment = HorizontalAlignment.Left;
        _header.Children.Add(new DockPanel { Children = { actions, back } });

        var title = Ui.Plain(Ui.Title(_stored.Title, 32), () => Rename());
        title.ToolTip = "Rename";
        title.HorizontalAlignment = HorizontalAlignment.Left;
        title.Margin = new Thickness(0, 14, 0, 4);
        _header.Children.Add(title);
        // A name still being written is said so; one that came back is offered until it is taken
        // or turned down.
        if (_meetings.IsSuggestingTitle(id))
            _header.Children.Add(Ui.Row(6, Motion.TypingDots(), Ui.Text("Finding a name for it…", 12.5, muted: true)));
        else if (_meetings.TitleSuggestion(id) is { } suggested)
            _header.Children.Add(Ui.Row(8, Ui.Text($"Call it “{suggested}”?", 12.5, muted: true),
                Ui.Plain("Rename", () => { _meetings.ForgetTitleSuggestion(id); Rename(suggested); }),
                Ui.Plain("Keep", () => { _meetings.ForgetTitleSuggestion(id); Render(); })));
        _header.Children.Add(Ui.Text($"{NotePresentation.DayLabel(_stored.Date)} • {_stored.Date.LocalDateTime:t} • "
            + MeetingQuestionPrompt.Spoken(transcript.Duration), 13.5, muted: true));

        if (_settings.ShowsTalkShare && transcript.Segments.Count > 0)
        {
            var lanes = new SpeakerLanes(_player, transcript);
            // The playhead follows the player only while the lanes are on screen.
            lanes.Loaded += (_, _) => _player.Changed += lanes.InvalidateVisual;
            lanes.Unloaded += (_, _) => _player.Changed -= lanes.InvalidateVisual;
            _header.Children.Add(Ui.Stack(6,
                Ui.Row(14, TalkShare.Of(transcript).Select(v => (UIElement)Ui.Text($"{v.Speaker} {v.Share:P0}", 12.5)
                    .With(t => t.Foreground = Theme.Speaker(v.Speaker))).ToArray()),
                lanes).With(s => s.Margin = new Thickness(0, 14, 0, 0)));
        }
        _header.Children.Add(new PlayerBar(_player, transcript) { Margin = new Thickness(0, 14, 0, 0) });

        // What the live recording saw is known only for the meeting just recorded, and only until
        // the next one starts.
        var justRecorded = !_meetings.IsBusy && _meetings.LastTranscript?.Id == id;
        if (justRecorded && _meetings.SeparationLooksStuck)
            _content.Children.Add(Ui.Card(Ui.Leading(10, Ui.Icon("\uE7BA", 14, "Accent"),
                Ui.Row(12, Ui.Text("Every voice in the room was heard as one person.", 13.5, wrap: true),
                    Ui.Outline("Who spoke?", WhoSpoke))), 12, "Lavender")
                .With(c => c.Margin = new Thickness(0, 0, 0, 14)));

        // Why the notes are missing or incomplete is known for the meeting just recorded.
        if (justRecorded && _meetings.SummaryError is { } problem)
            _content.Children.Add(Ui.Notice(problem, true).With(n => n.Margin = new Thickness(0, 0, 0, 14)));
        _content.Children.Add(Ui.SectionLabel("Notes").With(t => t.Margin = new Thickness(0, 0, 0, 10)));
        if (_meetings.PendingSummaryId == id)
            _content.Children.Add(Ui.Row(8, Motion.TypingDots(), Ui.Text("Writing your notes…", 13.5, muted: true)));
        else if (string.IsNullOrWhiteSpace(transcript.Summary))
            _content.Children.Add(Ui.Text("No notes yet.", 13.5, muted: true));
        else
            _content.Children.Add(MarkdownView.RenderDocument(transcript.Summary, _links.Titles(), _links.Open));

        _content.Children.Add(Ui.SectionLabel("Transcript").With(t => t.Margin = new Thickness(0, 28, 0, 0)));
        var overlapping = justRecorded ? _meetings.OverlappingTurns : [];
        var talkedOver = justRecorded ? _meetings.LiveTurns.Where(t => overlapping.Contains(t.Id)).Select(t => t.StartMs / 1000.0).ToList() : [];
        var paragraphs = TranscriptParagraphs.Paragraphs(transcript.Segments);
        for (var i = 0; i < paragraphs.Count; i++)
        {
            var p = paragraphs[i];
            var end = i + 1 < paragraphs.Count ? paragraphs[i + 1].Start : double.MaxValue;
            var time = Ui.Text(TranscriptExporter.Timestamp(p.Start), 12, muted: true);
            // The speaker is named where a run of theirs begins; the time plays from there.
            var label = p.OpensRun ? Ui.Row(8,
                Ui.Text(p.Speaker, 13, FontWeights.SemiBold).With(t => t.Foreground = Theme.Speaker(p.Speaker)),
                recorded ? Ui.Plain(time, () => Play(p.Start)) : time) : null;
            _content.Children.Add(Ui.Stack(4, label, Ui.Text(p.Text, 14, wrap: true),
                    talkedOver.Any(s => s >= p.Start && s < end) ? Ui.Text("people talking at the same time", 11.5, muted: true) : null)
                .With(s => s.Margin = new Thickness(0, p.OpensRun ? 16 : 4, 0, 0)));
        }
    }

    void Play(double seconds) => _ = _player.PlayAsync(seconds);

    void Rename(string? name = null)
    {
        name ??= Dialogs.Prompt("Rename Meeting", "The name shown in the list and on its notes.", _stored.Title);
        if (name is not null && _store.Rename(_stored, name) is { } renamed) _stored = renamed;
        Render();
    }

    void WhoSpoke()
    {
        var who = new WhoSpokeWindow(_stored.Transcript, _settings.LocalUserName, Play) { Owner = Window.GetWindow(Root) };
        if (who.ShowDialog() != true || who.Changes.Count == 0) return;
        // The names land on the meeting as it is on disk; the notes named the old voices, so they
        // are written again.
        _stored = _store.Update(_stored, t => { foreach (var (from, to) in who.Changes) t.CorrectSpeaker(from, to); });
        Render();
        _ = _meetings.RewriteNotesAsync(_stored);
    }

    static MeetingTranscript Current(StoredTranscript stored)
    {
        var store = new TranscriptStore();
        store.Reload();
        return (store.Transcripts.FirstOrDefault(t => t.Id == stored.Id) ?? stored).Transcript;
    }
}
