namespace Ixletec.Core;

/// <summary>
/// Whether a transcript is long enough to summarise.
/// </summary>
public static class MeetingSummaryEligibility
{
    /// <summary>
    /// The fewest transcribed words worth summarising.
    /// </summary>
    public const int MinimumWords = 30;

    /// <summary>The shortest recording, in seconds, worth summarising.</summary>
    public const double MinimumSeconds = 20;

    /// <summary>
    /// Determines if transcript is too short
    /// </summary>
    /// <param name="wordCount">The wordCount.</param>
    /// <param name="duration">Duration of the recording in seconds.</param>
    /// <returns>True if condition is met, false otherwise.</returns>
    public static bool TooShort(int wordCount, double duration)
        => wordCount < MinimumWords || duration < MinimumSeconds;

    /// <summary>
    /// Explains why a transcript is too short to summarise
    /// </summary>
    /// <param name="wordCount">The input wordCount.</param>
    /// <param name="duration">Transcription duration in seconds</param>
    /// <param name="language">Language of the explanation message</param>
    /// <returns>The explanation, naming the word count or the recording's length.</returns>
    public static string Explanation(int wordCount, double duration, Ixletec.Core.TranscriptionLanguage language)
    {
        bool de = language == TranscriptionLanguage.German;
        // Half seconds are rounded with banker's rounding, so 20.5 shows as 20.
        int seconds = (int)Math.Round(duration);
        // The word count is reported first whenever it is too low, even if the duration is also
        // too short.
        if (wordCount < MinimumWords)
            return de
                ? $"Zu kurz für eine Zusammenfassung: {wordCount} Wörter wurden transkribiert. Das Transkript ist vollständig — es gibt nur nichts zusammenzufassen."
                : $"Too short to summarise: {wordCount} words were transcribed. The transcript is complete — there is simply nothing to condense.";
        return de
            ? $"Zu kurz für eine Zusammenfassung: die Aufnahme dauert {seconds} Sekunden."
            : $"Too short to summarise: the recording is {seconds} seconds long.";
    }
}
