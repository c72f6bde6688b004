using System.ComponentModel;

namespace Ixletec.Core;

/// <summary>Value accessors for AppSettings.</summary>
public sealed partial class AppSettings : INotifyPropertyChanged
{
    // MARK: Dictation

    /// <summary>Free text appended to the voice-cleanup prompt.
    /// Settings.swift cleanupPrompt.</summary>
    public string PolishPromptRaw { get => GetOr(Keys.PolishPrompt, ""); set => SetRaw(Keys.PolishPrompt, value); }

    /// <summary>The email template's best-effort formatting steps
    /// Settings.swift emailTemplateShortParagraphs.</summary>
    public bool EmailShortParagraphs { get => GetOr(Keys.EmailShortParagraphs, false); set => SetRaw(Keys.EmailShortParagraphs, value); }

    /// <summary>Settings.swift emailTemplateBlankLines.</summary>
    public bool EmailBlankLines { get => GetOr(Keys.EmailBlankLines, true); set => SetRaw(Keys.EmailBlankLines, value); }

    /// <summary>Settings.swift emailTemplateBullets.</summary>
    public bool EmailBullets { get => GetOr(Keys.EmailBullets, true); set => SetRaw(Keys.EmailBullets, value); }

    // MARK: Transcription

    /// <summary>Settings.swift hotkeyTrigger, enum-keyed with RightControl fallback.</summary>
    public HotkeyTrigger Hotkey
    {
        // Stored as the enum name and parsed without regard to case. An unknown or missing name
        // reads as RightControl instead of throwing.
        get => Enum.TryParse<HotkeyTrigger>(GetOr(Keys.Hotkey, "RightControl"), ignoreCase: true, out var trigger)
            ? trigger
            : HotkeyTrigger.RightControl;
        // Writes the name, not the number, so reordering the enum can't change what a saved file
        // means.
        set => SetRaw(Keys.Hotkey, value.ToString());
    }

    /// <summary>Stored here, resolved to the file at the use site. Resolving in
    /// the getter broke `settings.DictationModelFile = "x"` — the setter wrote
    /// the resolution rather than the pick, so the swap lost, and losing the
    /// download lost the user's choice.</summary>
    public string DictationModelRaw { get => GetOr(Keys.DictationModel, RecommendedModel); set => SetRaw(Keys.DictationModel, value); }

    /// <summary>
    /// Same default rule as dictation; kept apart so the two picks can differ.
    /// </summary>
    public string MeetingModelRaw { get => GetOr(Keys.MeetingModel, RecommendedModel); set => SetRaw(Keys.MeetingModel, value); }

    /// <summary>What a new user gets: Parakeet, the fast English model.
    /// Settings.swift recommendedModel. A user past onboarding has either picked
    /// in it or, if they never reached it, was handed the accurate route — and
    /// flipping an established install under them is not ours to do.</summary>
    string RecommendedModel => OnboardingCompleted ? "ggml-small.bin" : ParakeetModelId;

    /// <summary>"mlx-qwen" no longer exists; anything but "rules" reads as the
    /// endpoint. The backend itself is Cleanup/LocalLLMCleanup.cs.</summary>
    public PolishBackendKind PolishBackend
    {
        // Only the exact string "rules" selects Passthrough. Any other value, the legacy ones
        // included, reads as Endpoint.
        get => GetOr(Keys.PolishBackend, "endpoint") == "rules" ? PolishBackendKind.Passthrough : PolishBackendKind.Endpoint;
        set => SetRaw(Keys.PolishBackend, SettingsEnums.Raw(value));
    }

    /// <summary>Which installed model cleanup runs, or "" for a cloud endpoint.
    /// A change here changes <see cref="TextEndpoint"/> too.</summary>
    public string LocalModelId
    {
        get => GetOr(Keys.LocalModelId, "");
        // TextEndpoint is computed from LocalModelId, so listeners to it must be told here; SetRaw
        // only announces LocalModelId.
        set { SetRaw(Keys.LocalModelId, value); Notify(nameof(TextEndpoint)); }
    }

    /// <summary>Off by default — the local model is an opt-in upgrade in about
    /// ~2 GB. Settings.swift; the older localModelEnabled bool keeps its value.</summary>
    public bool LocalModelEnabled { get => GetOr(Keys.LocalModelEnabled, false); set => SetRaw(Keys.LocalModelEnabled, value); }
    /// <summary>Settings.swift; until you set one it's your Windows display name.</summary>
    public string LocalUserName
    {
        // The default is only computed, never stored, until something sets the value. A blank
        // logon name gives "Me".
        get => GetOr(Keys.LocalUserName, string.IsNullOrWhiteSpace(Environment.UserName) ? "Me" : FullUserName());
        set => SetRaw(Keys.LocalUserName, value);
    }

    /// <summary>The display name Windows has for the account — the person's name,
    /// not the logon. Falls back to the logon only where the name is unreadable.</summary>
    static string FullUserName()
    {
        try
        {
            // The platform check comes first so the Windows-only call is never reached on another
            // OS. A blank display name falls through to the logon name.
            if (OperatingSystem.IsWindows() && WindowsUser.DisplayName() is var name && !string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
        }
        catch (Exception) { /* an unreadable name is not a reason to refuse to run */ }
        // Reached when the display name is blank, unreadable or throws.
        return Environment.UserName;
    }

    /// <summary>Start/stop cues for dictation and meetings.
    /// SettingsModels.swift playSounds.</summary>
    public bool PlaySounds
    {
        get => GetOr(Keys.PlaySounds, true);
        set => SetRaw(Keys.PlaySounds, value);
    }

    /// <summary>Whether the daily, anonymous, opt-out active-user ping runs.
    /// Settings.swift; means "may Ixletec ping at all", so switching it off
    /// forgets both the ID and the day's ping — at once, not on the next check.</summary>
    public bool CountsAsActiveUser
    {
        get => GetOr(Keys.CountsAsActiveUser, true);
        set
        {
            // The opt-out is saved first. Clearing the ID and the day comes after, so the clearing
            // never happens while the flag still reads as on.
            SetRaw(Keys.CountsAsActiveUser, value);
            if (!value)
            {
                // Written as JSON null, not removed. Get treats null as missing, so the next
                // UsageInstallId call mints a new ID.
                SetRaw<string?>(Keys.UsageInstallId, null, notify: false);
                SetRaw<string?>(Keys.UsageLastPingDay, null, notify: false);
            }
        }
    }

    /// <summary>The last UTC day a ping went out (yyyy-MM-dd). SettingsPanes.cs usageLastPingDay —
    /// this is what lets the ping outlive a quit that happens before the daily timer
    /// is due again.</summary>
    public string? UsageLastPingDay { get => Get<string>(Keys.UsageLastPingDay); set => SetRaw(Keys.UsageLastPingDay, value); }

    /// <summary>The anonymous install ID, minted the first time it's needed. The one
    /// telemetry carve-out Docs/privacy.md admits to — gated on countsAsActiveUser at the call.</summary>
    public string UsageInstallId()
    {
        // Anything stored that isn't a parseable GUID, such as a hand edit, is treated as missing.
        var id = Get<string>(Keys.UsageInstallId);
        if (id != null && Guid.TryParse(id, out _))
        {
            return id;
        }

        // A missing or unreadable ID is replaced and kept. Settings.swift usageInstallID().
        var minted = Guid.NewGuid().ToString("D");
        // Saved at once, so the same ID is returned on every later call until the opt-out clears
        // it.
        SetRaw(Keys.UsageInstallId, minted, notify: false);
        return minted;
    }

    /// <summary>Meeting mode's language, the only language setting — dictation
    /// stays on Auto-detect. SettingsModels.swift language.</summary>
    public TranscriptionLanguage Language
    {
        // A raw value FromRaw doesn't recognise reads as the enum's default value.
        get => TranscriptionLanguages.FromRaw(GetOr(Keys.Language, "auto")).GetValueOrDefault();
        set => SetRaw(Keys.Language, TranscriptionLanguages.Raw(value));
    }

    /// <summary>Empty = the system default. The UID is a DirectShow moniker, so
    /// it's only meaningful where that's the audio API. SettingsModels.swift microphoneUID.</summary>
    public string MicrophoneUid
    {
        get => GetOr(Keys.MicrophoneUid, "");
        set => SetRaw(Keys.MicrophoneUid, value);
    }

    /// <summary>The capture device, or null for the system default. One reader instead
    /// of each caller re-spelling the empty-means-default translation —
    /// SettingsModels.swift preferredMicrophone, kept
    /// on the backend rather than in the menu (ListeningMode.swift:10).</summary>
    public string? PreferredMicrophoneUid => MicrophoneUid.Length == 0 ? null : MicrophoneUid;

    /// <summary>SettingsView.swift autoDetectToggle. Off by default — when on, joining a
    /// call starts listening; see Meeting/AutoDetector.cs.</summary>
    public bool AutoDetectMeetings
    {
        get => GetOr(Keys.AutoDetect, false);
        set => SetRaw(Keys.AutoDetect, value);
    }

    /// <summary>How long the call may stay silent before it ends on its own
    /// (Meeting autoStopOnSilence). SettingsView.swift silenceStopOptions.</summary>
    public int MeetingSilenceStopMinutes { get => GetOr(Keys.MeetingSilenceStop, 15); set => SetRaw(Keys.MeetingSilenceStop, value); }

    /// <summary>How long a hands-free dictation may stay silent before it
    /// stops (Dictation silenceStopSeconds). SettingsView.swift handsFreeStopOptions.</summary>
    public int HandsFreeSilenceStopSeconds { get => GetOr(Keys.HandsFreeSilenceStop, 30); set => SetRaw(Keys.HandsFreeSilenceStop, value); }

    /// <summary>Whether the window surfaces on its own while recording.
    /// SettingsModels.swift showWindowWhenRecording. On — the window is what carries the
    /// "stop here" buttons, and a recording with no visible control is the failure mode.</summary>
    public bool ShowWindowWhenRecording
    {
        get => GetOr(Keys.ShowWindowWhenRecording, true);
        set => SetRaw(Keys.ShowWindowWhenRecording, value);
    }

    /// <summary>LiveTranscriptionNudge dismissal is key-compatible with the Mac.</summary>
    public bool LiveAfterMeetingHintDismissed
    {
        get => GetOr(Keys.LiveAfterMeetingHintDismissed, false);
        set => SetRaw(Keys.LiveAfterMeetingHintDismissed, value);
    }

    // MARK: Meetings → Advanced

    /// <summary>OFF by default without apology. SettingsView.swift. The
    /// consent for capturing the remote side lands with the feature, not before.</summary>
    public bool EchoCancellation { get => GetOr(Keys.EchoCancellation, false); set => SetRaw(Keys.EchoCancellation, value); }

    /// <summary>The meeting summary prompt, free text — "built-in" or blank falls back
    /// to the default at the use site (Settings.swift). It shapes how the notes read,
    /// not how the model is asked for or what it returns, so it's safe to leave
    /// free and opt out of tamper-proofing.</summary>
    public string SummaryPromptRaw { get => GetOr(Keys.SummaryPrompt, ""); set => SetRaw(Keys.SummaryPrompt, value); }

    /// <summary>The retention length — one of <see cref="RetentionChoice.Hours"/>.
    /// The value, not the name, is what's persisted (SettingsModels.swift).</summary>
    public int DictationRetentionHours { get => GetOr(Keys.DictationRetentionHours, 5); set => SetRaw(Keys.DictationRetentionHours, value); }

    /// <summary>Verbatim dictation — the parakeet whisper model returns punctuation and
    /// capitalisation, the one shipped model that cleaned dictation can lean on.</summary>
    public bool VerbatimDictation { get => GetOr(Keys.VerbatimDictation, false); set => SetRaw(Keys.VerbatimDictation, value); }

    /// <summary>Offered, but not configured yet (Platform apart from this file) — so this
    /// is a preference, not an effect. SettingsModels.swift runAtStartup.</summary>
    public bool LaunchAtLogin { get => GetOr(Keys.LaunchAtLogin, true); set => SetRaw(Keys.LaunchAtLogin, value); }
    public bool RunsElevated
    {
        get => GetOr(Keys.RunsElevated, false);
        set => SetRaw(Keys.RunsElevated, value);
    }
    public bool OnboardingCompleted { get => GetOr(Keys.OnboardingCompleted, false); set => SetRaw(Keys.OnboardingCompleted, value); }

    /// <summary>Set the first time anything writes a model — never by reading
    /// the describer, because reading ShippedWhisperInstalled is what HIDES
    /// this screen. Nobody downloaded their model if they never saw the screen.
    /// SettingsModels.swift onboardingStarted.</summary>
    public bool OnboardingStarted { get => GetOr(Keys.OnboardingStarted, false); set => SetRaw(Keys.OnboardingStarted, value); }

    /// <summary>Gates onboarding promotion for existing installs. Settings.swift.</summary>
    public bool HasSeenMainWindow { get => GetOr(Keys.HasSeenMainWindow, false); set => SetRaw(Keys.HasSeenMainWindow, value); }

    /// <summary>OFF removes the Talk and Share tabs from the main window but not
    /// their menu — the only route back to them. SettingsModels.swift showsTalkShare.</summary>
    public bool ShowsTalkShare { get => GetOr(Keys.ShowsTalkShare, true); set => SetRaw(Keys.ShowsTalkShare, value); }

    /// <summary>Meeting side by side: the main window watches the call and the built
    /// note lands beside the meeting as an inline panel the user reads and copies —
    /// Ixletec moves no text and WRITES NOTHING THERE. Off by default.
    /// SettingsView.swift.</summary>
    public bool MeetingSideBySide { get => GetOr(Keys.MeetingSideBySide, false); set => SetRaw(Keys.MeetingSideBySide, value); }

    /// <summary>The saved export's transcript block — ON keeps a complete
    /// record beside the notes. MeetingExporter.swift, same bool.</summary>
    public bool ExportIncludesTranscript { get => GetOr(Keys.ExportIncludesTranscript, true); set => SetRaw(Keys.ExportIncludesTranscript, value); }

    /// <summary>The colour scheme — "system", "light" or "dark"; the theme
    /// machinery and the picker both read and write it.</summary>
    public string AppTheme { get => GetOr(Keys.AppTheme, "system"); set => SetRaw(Keys.AppTheme, value); }

    /// <summary>"none" switches summaries off; anything else reads as the endpoint.
    /// SettingsModels.swift summaryBackend.</summary>
    public SummaryBackend SummaryBackend
    {
        get => GetOr(Keys.SummaryBackend, "endpoint") == "none" ? Ixletec.Core.SummaryBackend.None : Ixletec.Core.SummaryBackend.Endpoint;
        set => SetRaw(Keys.SummaryBackend, value == Ixletec.Core.SummaryBackend.None ? "none" : "endpoint");
    }

    /// <summary>The vault's absolute path; empty means not configured. SettingsPanes.cs obsidianFolder.</summary>
    public string ObsidianFolder
    {
        get => GetOr(Keys.ObsidianFolder, "");
        set
        {
            var previous = ObsidianFolder;
            SetRaw(Keys.ObsidianFolder, value);

            // Pointing at a (new) vault starts the backlog off unshared — never the history
            // already on disk. Leaving a vault starts again from the same honest floor SettingsPanes.cs.
            if (value != previous)
            {
                // Only a real change resets the start date. An empty path clears it; a new path
                // takes the current local time with its offset.
                ObsidianSince = value.Length == 0 ? null : DateTimeOffset.Now;
            }
        }
    }

    /// <summary>Whether saved notes carry the spoken transcript underneath them.
    /// Off by default — SettingsPanes.cs ship the notes, not the rest of
    /// the record.</summary>
    public bool ObsidianIncludesTranscript { get => GetOr(Keys.ObsidianIncludesTranscript, false); set => SetRaw(Keys.ObsidianIncludesTranscript, value); }

    /// <summary>The per-meeting filing ledger, keyed by meeting ID. SettingsPanes.cs.</summary>
    public Dictionary<string, ObsidianFiling> ObsidianFilings
    {
        // Each read deserializes a new dictionary, so changes to it are lost unless the whole
        // dictionary is assigned back.
        get => Get<Dictionary<string, ObsidianFiling>>(Keys.ObsidianFilings) ?? new();
        set => SetRaw(Keys.ObsidianFilings, value);
    }

    /// <summary>Null until a vault is chosen — there is no backlog to offer one for.</summary>
    public DateTimeOffset? ObsidianSince { get => Get<DateTimeOffset?>(Keys.ObsidianSince); set => SetRaw(Keys.ObsidianSince, value); }

    /// <summary>Terms fed to both recognisers as context — the vocabulary pane edits the copy.
    /// SettingsModels.swift vocabulary.</summary>
    public Vocabulary Vocabulary
    {
        get => Get<Vocabulary>(Keys.Vocabulary) ?? new Vocabulary();
        set => SetRaw(Keys.Vocabulary, value);
    }

    /// <summary>Where clearly-one-customer notes belong, and who counts as unfiled —
    /// empty means the Records folder. The Windows analogue of the JSON blob the
    /// Mac app now keeps in the inbox. SettingsPanes.cs meetingFolders.</summary>
    public MeetingFolders MeetingFolders
    {
        get => Get<MeetingFolders>(Keys.MeetingFolders) ?? new MeetingFolders();
        set => SetRaw(Keys.MeetingFolders, value);
    }

    /// <summary>Where this meeting's record goes, decided by its own filing — so sending a note
    /// to a customer moves the transcript with it, and the one on screen is the one on disk.</summary>
    public MeetingFolders.Folder FolderFor(string meetingId)
    {
        // No filing yet is the finished state the indexer reads, and it belongs in the inbox.
        ObsidianFilings.TryGetValue(meetingId, out var filing);
        // A skipped filing, or no filing at all, passes a null customer.
        return MeetingFolders.FolderFor(meetingId, filing is { Skipped: false } ? filing.Customer : null);
    }

    /// <summary>Reads the folders, applies the change and writes them back.</summary>
    public void EditFolders(Action<MeetingFolders> change)
    {
        // The getter returns a new deserialized copy. Mutating it without the assignment below
        // would change nothing stored.
        var folders = MeetingFolders;
        change(folders);
        MeetingFolders = folders;
    }

    /// <summary>Settings.swift.</summary>
    public List<LocalLLM> CustomTextModels
    {
        get => Get<List<LocalLLM>>(Keys.CustomTextModels) ?? new();
        set => SetRaw(Keys.CustomTextModels, value);
    }

    /// <summary>The preferences the cleanup step applies, pulled together — the
    /// call sites were spelling it out each time. AppSettings.swift polishPreferences,
    /// renamed because .NET's common abbreviation is Prefs.</summary>
    public PolishPreferences PolishPreferences => new()
    {
        Prompt = PolishPromptRaw,
        EmailShortParagraphs = EmailShortParagraphs,
        EmailBlankLines = EmailBlankLines,
        EmailBullets = EmailBullets,
        Vocabulary = Vocabulary,
    };

    /// <summary>Whether verbatim would actually be applied with this model.
    /// Settings.swift verbatimIsPossible; because something must ask the model, which the raw flag cannot.</summary>
    public bool VerbatimIsPossible(string? modelFileName)
        => ModelCatalog.VerbatimSupportFor(modelFileName) == VerbatimSupport.Native;

    /// <summary>Settings.swift dictationIsVerbatim.</summary>
    public bool DictationIsVerbatim => VerbatimDictation && VerbatimIsPossible(EffectiveDictationModelFile);
}
