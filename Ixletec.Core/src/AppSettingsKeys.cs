namespace Ixletec.Core;

/// <summary>Every UserDefaults key Ixletec reads or writes, in one place.
/// AppSettings.swift Keys — the same window
/// this build touches. If a feature lands keys on one side, the other side
/// reads as if they're missing until it's ported — so this list is the
/// checklist, not decoration.</summary>
public sealed partial class AppSettings
{
    /// <summary>
    /// Values are stored names in the JSON file; renaming one orphans what existing files hold
    /// under the old name.
    /// </summary>
    public static class Keys
    {
        /// <summary>
        /// The three email keys share a polish prefix that their property names drop; keep the
        /// strings as they are.
        /// </summary>
        public const string PolishPrompt = "polishPrompt";
        public const string EmailShortParagraphs = "polishEmailShortParagraphs";
        public const string EmailBlankLines = "polishEmailBlankLines";
        public const string EmailBullets = "polishEmailBullets";
        public const string Hotkey = "hotkeyTrigger";
        public const string DictationModel = "dictationModel";
        public const string MeetingModel = "meetingModel";
        public const string PolishBackend = "polishBackend";
        public const string DictationRetentionHours = "dictationRetentionHours";
        public const string VerbatimDictation = "verbatimDictation";
        /// <summary>
        /// Note the capital ID; the string must match the stored key exactly.
        /// </summary>
        public const string LocalModelId = "localModelID";
        public const string LocalModelEnabled = "localModelEnabled";
        public const string LocalUserName = "localUserName";
        public const string PlaySounds = "playSounds";
        public const string CountsAsActiveUser = "countsAsActiveUser";
        public const string UsageInstallId = "usageInstallID";
        public const string UsageLastPingDay = "usageLastPingDay";
        public const string Language = "language";
        public const string MicrophoneUid = "microphoneUID";
        public const string SummaryBackend = "summaryBackend";
        public const string AutoDetect = "autoDetectMeetings";
        public const string MeetingSilenceStop = "meetingSilenceStopMinutes";
        public const string HandsFreeSilenceStop = "handsFreeSilenceStopSeconds";
        public const string ShowWindowWhenRecording = "showWindowWhenRecording";
        public const string LiveAfterMeetingHintDismissed = "liveAfterMeetingHintDismissed";
        public const string ObsidianFolder = "obsidianFolder";
        public const string ObsidianIncludesTranscript = "obsidianIncludesTranscript";
        public const string ObsidianFilings = "obsidianFilings";
        public const string ObsidianSince = "obsidianSince";
        public const string EchoCancellation = "echoCancellation";
        public const string SummaryPrompt = "summaryPrompt";
        public const string CloudFormat = "cloudFormat";
        public const string CloudPreset = "cloudPreset";
        public const string CloudEndpoint = "cloudEndpoint";
        public const string CloudModel = "cloudModel";

        /// <summary>The human-readable label of the endpoint card in use. What the user thinks
        /// of it as — "Local model", "OpenAI" — and what names it in the record; the API format
        /// stays its own line, as it always was. Empty on a legacy record, and means the same
        /// thing there: no name until one of the cards is picked. SettingsModels.swift endpointName.</summary>
        public const string EndpointName = "endpointName";

        /// <summary>The cheaper sibling the long-form writers run on — the overnight catch-up
        /// and re-notes. Blank means the generic dictation model: exactly what those paths do
        /// today, so a Ixletec that predates this key behaves identically. SettingsModels.swift notesModel.</summary>
        public const string NotesModel = "notesModel";
        /// <summary>
        /// Holds server model lists keyed by host, not by endpoint card.
        /// </summary>
        public const string EndpointModels = "endpointModels";

        /// <summary>The saved endpoints, and which one the settings above currently describe.
        /// Key for key with upstream — one appliance can serve notes, a summary
        /// and a rename in the same session, and only the one you are looking at could hold a
        /// URL and a key before. SettingsModels.swift savedEndpoints/activeEndpoint.</summary>
        public const string SavedEndpoints = "savedEndpoints";
        public const string ActiveEndpoint = "activeEndpoint";
        /// <summary>
        /// Kept apart from the chat card keys so each list has its own selection.
        /// </summary>
        public const string SavedSpeechEndpoints = "savedSpeechEndpoints";
        public const string ActiveSpeechEndpoint = "activeSpeechEndpoint";
        public const string Vocabulary = "vocabulary";
        public const string MeetingFolders = "meetingFolders";
        public const string ShowsTalkShare = "showsTalkShare";
        public const string CustomTextModels = "customTextModels";
        public const string LaunchAtLogin = "launchAtLogin";
        public const string RunsElevated = "runsElevated";
        public const string OnboardingCompleted = "onboardingCompleted";
        public const string OnboardingStarted = "onboardingStarted";
        public const string HasSeenMainWindow = "hasSeenMainWindow";
        public const string MeetingSideBySide = "meetingSideBySide";
        /// <summary>
        /// The one dotted key here; it is a flat name, not a nested path.
        /// </summary>
        public const string ExportIncludesTranscript = "export.includeTranscript";
        public const string AppTheme = "appTheme";
    }
}
