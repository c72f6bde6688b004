namespace Ixletec.Core;

/// <summary>
/// Whether what a stretch reads as is in the meeting's language. What a model of the wrong language
/// makes of speech arrives as words none of the meeting is said in; such a stretch is decoded again
/// with the seconds before it. A meeting on automatic settles its language from the text it accepts.
/// </summary>
public sealed class MeetingLanguageGuard(TranscriptionLanguage language)
{
    private readonly MeetingLanguage _meeting = new(language);

    /// <summary>True only when both the meeting's language and the text's are known and differ.</summary>
    public bool IsOffLanguage(string text) =>
        _meeting.Settled is { } settled && SpokenLanguage.Guess(text) is { } heard && heard != settled;

    /// <summary>Takes accepted text as evidence of the meeting's language.</summary>
    public void Learn(string text) =>
        _meeting.Probe(SpokenLanguage.Guess(text), 1f, MeetingLanguage.SecondsToDecide);

    /// <summary>The stretch with the audio before it put in front, and how many ms that adds.</summary>
    public static (float[] Padded, int PaddingMs) WithRunUp(float[] before, float[] samples, int sampleRate) =>
        ([.. before, .. samples], (int)(before.Length * 1000L / sampleRate));

    /// <summary>Only the words of the stretch itself: those starting at or after its start.</summary>
    public static List<TimedWord> StretchWords(List<TimedWord> words, int startMs) =>
        words.Where(w => w.Start * 1000 >= startMs).ToList();
}
