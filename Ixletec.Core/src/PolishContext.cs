namespace Ixletec.Core;

public sealed record PolishContext
{
    // No target app, style hint or language, and default preferences.
    public static readonly PolishContext None = new();

    /// <summary>App name of the foreground window when polishing was dispatched.</summary>
    public string? TargetApp { get; init; }

    /// <summary>
    /// Appended to the instructions as an extra sentence in the prompt's language.
    /// </summary>
    public string? StyleHint { get; init; }

    /// <summary>Detected transcription language; picks the polish prompt language.</summary>
    public TranscriptionLanguage? Language { get; init; }

    public PolishPreferences Preferences { get; init; } = new();
}

/// <summary>
/// Failure with a message safe to show to the user verbatim.
/// </summary>
public sealed class PolishException : Exception
{
    public PolishException(string message) : base(message) { }

    /// <summary>
    /// The text is shown to the user as it stands.
    /// </summary>
    public static PolishException MissingApiKey() => new("This endpoint needs a token. Save one in Models.");
    public static PolishException TimedOut() => new("The polish backend timed out.");
}
