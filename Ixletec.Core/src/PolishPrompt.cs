using System.Linq;

namespace Ixletec.Core;

/// <summary>
/// What polish asks a model: the instructions from <see cref="PolishInstructions"/>,
/// an optional style hint, and the dictation under its own label, so that a
/// dictation which happens to be a question does not read as a request to the model.
/// </summary>
public static class PolishPrompt
{
    public static string Build(string text, PolishContext context)
    {
        var system = PolishInstructions.Build(context.Language, context.TargetApp, context.Preferences);
        // Only a non-null hint is added; an empty string still adds a line.
        if (context.StyleHint is { } hint)
            system += context.Language == TranscriptionLanguage.German
                ? $"\n\nZusätzlich: {hint}."
                : $"\n\nAdditionally: {hint}.";
        var label = context.Language == TranscriptionLanguage.German ? "Diktat" : "Dictation";
        // The dictation comes last under its own label, after every instruction.
        return system + $"\n\n{label}:\n{text}";
    }
}
