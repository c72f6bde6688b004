namespace Ixletec.Core;

/// <summary>
/// The language a recording is transcribed in.
/// </summary>
public enum TranscriptionLanguage
{
    /// <summary>Let Whisper decide which of the set languages it hears.</summary>
    Auto,

    English,
    German
}

public static class TranscriptionLanguages
{
    /// <summary>The stored form of the language.</summary>
    public static string Raw(this TranscriptionLanguage language) => language switch
    {
        TranscriptionLanguage.English => "en",
        TranscriptionLanguage.German => "de",
        _ => "auto",
    };

    /// <summary>
    /// Only the exact lowercase stored forms are recognised; anything else, including null, yields
    /// null so the caller chooses the fallback.
    /// </summary>
    public static TranscriptionLanguage? FromRaw(string? raw) => raw switch
    {
        "auto" => TranscriptionLanguage.Auto,
        "en" => TranscriptionLanguage.English,
        "de" => TranscriptionLanguage.German,
        _ => null,
    };

    /// <summary>The name shown for the choice.</summary>
    public static string DisplayName(this TranscriptionLanguage language) => language switch
    {
        TranscriptionLanguage.Auto => "Automatic (German + English)",
        TranscriptionLanguage.English => "English",
        _ => "German / Deutsch",
    };

    /// <summary>What WhisperKit's <c>DecodingOptions.language</c> takes; <c>null</c> leaves detection to the model.</summary>
    public static string? WhisperCode(this TranscriptionLanguage language) => language switch
    {
        TranscriptionLanguage.English => "en",
        TranscriptionLanguage.German => "de",
        _ => null,
    };

    /// <summary>
    /// The English-only models produce English only, so every other setting needs a multilingual model.
    /// </summary>
    public static bool RequiresMultilingualModel(this TranscriptionLanguage language) =>
        language != TranscriptionLanguage.English;

    /// <summary>The language code WhisperKit reports as spoken, in any case: <c>"de"</c>, <c>"EN"</c>…</summary>
    public static TranscriptionLanguage? FromDetected(string? code) => code?.ToLowerInvariant() switch
    {
        "en" => TranscriptionLanguage.English,
        "de" => TranscriptionLanguage.German,
        _ => null,
    };
}
