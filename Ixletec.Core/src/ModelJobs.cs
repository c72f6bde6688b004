/*
 * Gives each model job and each tab group its user-facing title and description, through extension
 * methods that switch over the enum values. Every switch ends in a discard arm, so Diarize and
 * Diarization, and any value added later without an arm of its own, get the speaker-separation
 * wording.
 */
namespace Ixletec.Core;

/// <summary>The jobs shown as tabs, in the order they should be learned about.</summary>
public enum ModelJobGroup { SpeechToText, TextGeneration, Diarize }

/// <summary>
/// Nothing here maps a job to its group, so each job's text comes only from the Title and Detail
/// overloads below.
/// </summary>
public enum ModelJob
{
    Dictation,
    MeetingTranscription,
    DictationCleanup,
    MeetingSummary,
    Diarization,
}

public static class ModelJobs
{
    public static string Title(this ModelJobGroup g) => g switch
    {
        ModelJobGroup.SpeechToText => "Speech to text",
        ModelJobGroup.TextGeneration => "Text generation",
        _ => "Audio analysis",
    };

    public static string Detail(this ModelJobGroup g) => g switch
    {
        ModelJobGroup.SpeechToText => "Whisper and Parakeet, downloaded and run on this PC. Larger is more accurate and slower.",
        ModelJobGroup.TextGeneration => "Cleaning up and restructuring text, and writing meeting summaries.",
        _ => "Separating voices in a meeting. Runs on this PC.",
    };

    /// <summary>Short labels for when the group names the tab. The title is redundant up there.</summary>
    public static string TabTitle(this ModelJobGroup g) => g switch
    {
        ModelJobGroup.SpeechToText => "Speech",
        ModelJobGroup.TextGeneration => "Text",
        _ => "Speakers",
    };

    /// <summary>
    /// Overloads the group Title above, and the receiver's enum type picks which one runs:
    /// ModelJob.Dictation.Title() gives "Dictation", while ModelJobGroup.SpeechToText.Title() gives
    /// "Speech to text".
    /// </summary>
    public static string Title(this ModelJob j) => j switch
    {
        ModelJob.Dictation => "Dictation",
        ModelJob.MeetingTranscription => "Meeting transcription",
        ModelJob.DictationCleanup => "Dictation polishing",
        ModelJob.MeetingSummary => "Meeting summary",
        _ => "Telling speakers apart",
    };

    public static string Detail(this ModelJob j) => j switch
    {
        ModelJob.Dictation => "Turns what you say into text when you hold the push-to-talk key.",
        ModelJob.MeetingTranscription => "Turns a recorded meeting into text. Can use a slower, more accurate model than dictation.",
        ModelJob.DictationCleanup => "Removes filler words, fixes punctuation, and decides on its own whether what you said should come out as an email, a bullet list, a short message or plain prose.",
        ModelJob.MeetingSummary => "Writes key points, decisions and action items from a transcript.",
        _ => "Groups a meeting's audio by voice, producing Speaker 1, 2, 3.",
    };
}
