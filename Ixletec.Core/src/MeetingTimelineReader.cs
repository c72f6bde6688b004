namespace Ixletec.Core;

/// <summary>
/// Reads a meeting's stored turns, speaker labels and running state into the
/// transcript the app shows.
/// </summary>
public sealed class MeetingTimelineReader(MeetingDatabase database)
{
    private readonly MeetingDatabase _database = database;

    /// <summary>The most turns an unnamed voice may have to count as stray.</summary>
    public const int StrayMaximumTurns = 3;

    /// <summary>The most seconds an unnamed voice may speak to count as stray.</summary>
    public const double StrayMaximumSeconds = 12d;

    /// <summary>The largest share of the remote speech a stray voice may hold.</summary>
    public const double StrayMaximumShare = 0.05;

    /// <summary>The most words an unplaced fragment may have to be dropped.</summary>
    public const int UnplacedFragmentMaximumWords = 2;

    /// <summary>Speaker label with names substituted, falling back to the
    /// localised generic word for unvoiced speakers.</summary>
    public static string DisplayName(
        string speakerId,
        IReadOnlyDictionary<string, string> labels,
        string localUserName,
        Ixletec.Core.TranscriptionLanguage language,
        MeetingMode mode = MeetingMode.Online)
    {
        // A label only wins when it is non-empty, so clearing a name falls back to the generic
        // wording below.
        if (labels.TryGetValue(speakerId, out string? name) && name.Length > 0) return name;
        if (speakerId == "LOCAL_USER") return localUserName;
        if (speakerId == "PENDING")
        {
            // Nothing has been identified yet. On a phone call the microphone
            // is the local user, so a speaker awaiting a name is someone else.
            return MeetingModes.MicrophoneIsLocalUser(mode)
                ? TranscriptLabels.RemoteLabel(language)
                : TranscriptLabels.UnidentifiedLabel(language);
        }
        // Ids the reconciler can number show as the localised prefix and that number; any other id
        // is shown as it stands.
        if (SpeakerReconciler.Number(speakerId) is { } n)
            return $"{TranscriptLabels.SpeakerPrefix(language)} {n}";
        return speakerId;
    }

    /// <summary>
    /// Every identified speaker id, in order of first appearance.
    /// </summary>
    public List<string> RenameableSpeakers()
    {
        var ids = new List<string>();
        foreach (var t in _database.Turns())
        {
            // PENDING is never offered for renaming, and each id is listed once even when it
            // speaks many times.
            if (t.SpeakerId == "PENDING" || ids.Contains(t.SpeakerId)) continue;
            ids.Add(t.SpeakerId);
        }
        return ids;
    }

    /// <summary>
    /// Inspect the state table as a string.
    /// </summary>
    public string? RenderedState(Ixletec.Core.TranscriptionLanguage language)
    {
        var items = _database.State();
        if (items.Count == 0) return null;
        // Every language other than German gets the English headings.
        bool de = language == TranscriptionLanguage.German;
        (MeetingStateItem.ItemKind kind, string heading)[] sections =
        {
            (MeetingStateItem.ItemKind.Summary, de ? "Zusammenfassung" : "Summary"),
            (MeetingStateItem.ItemKind.Decision, de ? "Entscheidungen" : "Decisions"),
            (MeetingStateItem.ItemKind.ActionItem, de ? "Aufgaben" : "Action items"),
            (MeetingStateItem.ItemKind.OpenQuestion, de ? "Offene Fragen" : "Open questions"),
            (MeetingStateItem.ItemKind.Topic, de ? "Themen" : "Topics"),
        };
        var lines = new List<string>();
        // Sections always come out in this fixed order, whatever order the state table holds; a
        // kind with no rows gets no heading.
        foreach (var (kind, heading) in sections)
        {
            var rows = items.Where(i => i.Kind == kind).ToList();
            if (rows.Count == 0) continue;
            lines.Add($"**{heading}**");
            foreach (var r in rows)
                lines.Add("- " + (r.Owner is { } o ? $"**{o}:** " : "") + r.Text);
            lines.Add("");
        }
        // Each section ends with an empty line, so the result carries a trailing newline.
        return lines.Count > 0 ? string.Join("\n", lines) : null;
    }

    /// <summary>
    /// Meeting transcript built from stored transcript rows.
    /// </summary>
    public MeetingTranscript Transcript(
        string id,
        string title,
        DateTimeOffset startedAt,
        string localUserName,
        Ixletec.Core.TranscriptionLanguage language = Ixletec.Core.TranscriptionLanguage.German,
        MeetingMode mode = MeetingMode.Online,
        MicrophoneTimeline? microphone = null,
        Vocabulary? vocabulary = null)
    {
        var labels = _database.Labels();
        var turns = _database.Turns();
        // The energy test runs here, where the microphone's voice timeline is
        // at hand. A mode that does not carry system audio has no cross-talk to
        // remove.
        if (MeetingModes.CapturesSystemAudio(mode))
        {
            // Cross-talk removal runs before any speaker clean-up, so stray and fragment rules
            // only see turns that survived it.
            turns = new CrossTalkFilter().Filter(turns, microphone);
        }
        // Order matters: strays are merged before the lone-voice check counts voices, so a stray
        // no longer blocks a single remaining voice from taking the PENDING turns. Fragments are
        // dropped last, after lone-voice settling has had its chance to place them.
        turns = DroppingUnplacedFragments(SettlingLoneVoice(MergingStrayVoices(turns, mode, labels), mode), mode);
        // Display text is worked out against the cleaned list, so seams look at neighbours that
        // are still shown.
        var segments = turns.Select((t, i) => (turn: t, text: DisplayText(turns, i)))
            .Select(p => new AttributedSegment(
                start: p.turn.StartMs / 1000.0,
                end: p.turn.EndMs / 1000.0,
                text: vocabulary?.Apply(p.text) ?? p.text,
                speaker: DisplayName(p.turn.SpeakerId, labels, localUserName, language, mode),
                source: p.turn.Attribution))
            .ToList();
        // Who spoke, in order of first speaking.
        var speakers = new List<string>();
        // Participants are the display names, so two ids sharing a label appear once.
        foreach (var s in segments)
            if (!speakers.Contains(s.Speaker)) speakers.Add(s.Speaker);

        return new MeetingTranscript
        {
            Id = id,
            Title = title,
            StartedAt = startedAt,
            Duration = turns.Count == 0 ? 0 : turns.Max(t => t.EndMs) / 1000.0,
            Participants = TranscriptLabels.People(speakers),
            Segments = segments,
            Summary = RenderedState(language),
        };
    }

    /// <summary>
    /// The text a turn shows. A cleaned turn that continues the same speaker's
    /// previous turn on its track closely (within 1.5 s) keeps its opening as
    /// heard, and one that the same speaker continues within 0.8 s keeps its
    /// ending as heard.
    /// </summary>
    private static string DisplayText(List<TurnRecord> turns, int index)
    {
        var turn = turns[index];
        // Only cleaned turns have seams to restore; a turn without clean text is shown unchanged.
        if (turn.CleanText == null) return turn.DisplayText;
        // Neighbours are looked up on the same source only, so a turn on the other track between
        // them does not break the seam.
        var previous = turns.Take(index).LastOrDefault(p => p.Source == turn.Source);
        string text = previous is not null && previous.SpeakerId == turn.SpeakerId && turn.StartMs - previous.EndMs <= 1500
            ? SentenceSeams.AsHeard(turn.DisplayText, turn.RawText)
            : turn.DisplayText;
        var next = turns.Skip(index + 1).FirstOrDefault(n => n.Source == turn.Source);
        if (next is null || next.SpeakerId != turn.SpeakerId || next.StartMs - turn.EndMs > 800) return text;
        return SentenceSeams.EndAsHeard(text, turn.RawText);
    }

    /// <summary>
    /// When the microphone is the local user and the diarised track holds
    /// exactly one identified voice, every turn on that track still awaiting a
    /// speaker is given to that voice as the sole remote participant.
    /// </summary>
    public static List<TurnRecord> SettlingLoneVoice(List<TurnRecord> turns, MeetingMode mode)
    {
        if (!MeetingModes.MicrophoneIsLocalUser(mode)) return turns;
        var track = MeetingModes.DiarizedTrack(mode);
        var voices = turns.Where(t => t.Source == track && t.SpeakerId != "PENDING")
                          .Select(t => t.SpeakerId).Distinct().ToList();
        // Zero voices or two or more leave the PENDING turns as they are.
        if (voices.Count != 1) return turns;
        return turns.Select(t => t.Source == track && t.SpeakerId == "PENDING"
            ? t with { SpeakerId = voices[0], Attribution = AttributionSource.SoleRemoteParticipant }
            : t).ToList();
    }

    /// <summary>
    /// An unnamed voice on the diarised track with only a few turns, a few
    /// seconds of speech and a small share of all remote speech is taken for a
    /// diarisation stray; its turns go to the nearest turn's voice among the
    /// others.
    /// </summary>
    public static List<TurnRecord> MergingStrayVoices(List<TurnRecord> turns, MeetingMode mode,
        IReadOnlyDictionary<string, string>? labels = null)
    {
        // Without labels every voice counts as unnamed.
        labels ??= new Dictionary<string, string>();
        var track = MeetingModes.DiarizedTrack(mode);
        var remote = turns.Where(t => t.Source == track && t.SpeakerId != "PENDING" && t.SpeakerId != "LOCAL_USER").ToList();
        var seconds = remote.GroupBy(t => t.SpeakerId)
            .ToDictionary(g => g.Key, g => g.Sum(t => (t.EndMs - t.StartMs) / 1000.0));
        var count = remote.GroupBy(t => t.SpeakerId).ToDictionary(g => g.Key, g => g.Count());
        var total = seconds.Values.Sum();
        // All three limits must hold: at most 3 turns, under 12 s, and under 5% of remote speech.
        // For example, 100 s of remote speech makes the share limit 5 s, tighter than the 12 s
        // one.
        var stray = seconds.Keys.Where(id => labels.GetValueOrDefault(id, "").Length == 0
            && count[id] <= StrayMaximumTurns
            && seconds[id] < StrayMaximumSeconds
            && seconds[id] < total * StrayMaximumShare).ToHashSet();

        var kept = remote.Where(t => !stray.Contains(t.SpeakerId)).ToList();
        // If every voice is stray there is no voice to merge into, so nothing changes.
        if (stray.Count == 0 || kept.Count == 0) return turns;
        // The nearest voice is chosen by the gap to each kept turn; overlapping turns have gap 0,
        // and MinBy keeps the first of equal gaps.
        return turns.Select(t => t.Source == track && stray.Contains(t.SpeakerId)
            && kept.MinBy(k => Gap(k, t)) is { } nearest
            ? t with { SpeakerId = nearest.SpeakerId }
            : t).ToList();
    }

    /// <summary>
    /// When the microphone is the local user, a turn on the diarised track
    /// that no speaker was found for and that has no more than a couple of
    /// words is dropped as a fragment.
    /// </summary>
    public static List<TurnRecord> DroppingUnplacedFragments(List<TurnRecord> turns, MeetingMode mode)
    {
        if (!MeetingModes.MicrophoneIsLocalUser(mode)) return turns;
        var track = MeetingModes.DiarizedTrack(mode);
        // Words are split on any whitespace, so a turn of only spaces counts as zero words and is
        // dropped.
        return turns.Where(t => t.Source != track || t.SpeakerId != "PENDING"
            || t.DisplayText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length > UnplacedFragmentMaximumWords).ToList();
    }

    /// <summary>
    /// Gap between two time spans in ms; 0 when they touch or overlap.
    /// </summary>
    private static int Gap(TurnRecord a, TurnRecord b)
        => Math.Max(0, Math.Max(a.StartMs, b.StartMs) - Math.Min(a.EndMs, b.EndMs));
}
