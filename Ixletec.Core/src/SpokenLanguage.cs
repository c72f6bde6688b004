namespace Ixletec.Core;

/// <summary>
/// The language something was actually said in, as opposed to the language setting. The polish
/// prompt, the notes and the title follow it, so a German dictation is formatted in German even
/// when the setting is automatic.
/// </summary>
public static class SpokenLanguage
{
    /// <summary>Short words that occur in nearly every sentence of their language and rarely in the other.</summary>
    private static readonly HashSet<string> German = new(StringComparer.OrdinalIgnoreCase)
    {
        "der", "die", "das", "und", "ist", "nicht", "ich", "du", "wir", "ihr", "sie", "es", "ein", "eine",
        "einen", "zu", "mit", "auf", "für", "den", "dem", "des", "auch", "noch", "aber", "wie", "was",
        "bitte", "kannst", "habe", "haben", "wird", "sind", "mal", "schon", "dass", "oder", "wenn",
        "ja", "nein", "danke", "heute", "morgen", "jetzt", "hier", "mir", "dir", "uns", "bei", "von",
    };

    private static readonly HashSet<string> English = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "is", "are", "to", "of", "you", "it", "that", "this", "with", "for", "not", "have",
        "be", "we", "can", "will", "would", "please", "what", "they", "my", "your", "our", "on", "at",
        "do", "does", "there", "just", "yes", "thanks", "today", "tomorrow", "now", "here", "me", "from",
    };

    /// <summary>
    /// German or English judged from the words alone, or null when the text gives too little to go
    /// on: fewer than two telling words, or as many of one language as of the other.
    /// </summary>
    public static TranscriptionLanguage? Guess(string text)
    {
        int german = 0, english = 0;
        foreach (var word in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var bare = word.Trim('.', ',', '!', '?', ';', ':', '"', '\'', '(', ')', '“', '”', '„');
            // Umlauts and ß are German whatever the word.
            if (German.Contains(bare) || bare.IndexOfAny(['ä', 'ö', 'ü', 'ß', 'Ä', 'Ö', 'Ü']) >= 0) german++;
            else if (English.Contains(bare)) english++;
        }
        if (german >= 2 && german > english) return TranscriptionLanguage.German;
        if (english >= 2 && english > german) return TranscriptionLanguage.English;
        return null;
    }

    /// <summary>
    /// One dictation's language: what the recogniser reported (a Whisper code such as "de"), else
    /// what the words say, else a fixed setting, else the last dictation's language. Automatic
    /// when nothing is known.
    /// </summary>
    public static TranscriptionLanguage Resolve(
        string raw, string? reported, TranscriptionLanguage setting, TranscriptionLanguage? last) =>
        TranscriptionLanguages.FromDetected(reported)
        ?? Guess(raw)
        ?? (setting != TranscriptionLanguage.Auto ? setting : last)
        ?? TranscriptionLanguage.Auto;

    /// <summary>
    /// The language a meeting was held in, judged from everything that was said, falling back to
    /// the reported language and then to the setting.
    /// </summary>
    public static TranscriptionLanguage OfMeeting(
        MeetingTranscript transcript, TranscriptionLanguage reported, TranscriptionLanguage setting) =>
        Guess(string.Join(" ", transcript.Segments.Select(s => s.Text)))
        ?? (reported != TranscriptionLanguage.Auto ? reported : setting);
}
