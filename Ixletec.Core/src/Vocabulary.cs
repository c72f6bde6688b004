using System.Text.RegularExpressions;

namespace Ixletec.Core;

/// <summary>
/// The user's own dictionary: how a term is heard and how it is to be written. The replacements run
/// last on dictations, notes, titles and live text, so the user's spelling always wins. They are not
/// spelling suggestions: a term is replaced wherever it stands as a whole word or phrase, ignoring
/// case.
/// </summary>
public sealed record Vocabulary
{
    /// <summary>One heard → written pair. A term whose Heard is its Written only fixes capitals.</summary>
    public sealed record Term
    {
        public Guid Id { get; init; } = Guid.NewGuid();
        public string Heard { get; init; } = "";
        public string Written { get; init; } = "";
    }

    public List<Term> Terms { get; init; } = new();

    /// <summary>The text with every heard term written as the user wants it; longer phrases first.</summary>
    public string Apply(string text)
    {
        foreach (var term in Terms.Where(t => t.Written.Length > 0)
                     .Select(t => t with { Heard = t.Heard.Trim().Length == 0 ? t.Written : t.Heard.Trim() })
                     .OrderByDescending(t => t.Heard.Length))
        {
            // A space, a dot and a hyphen between the heard words match each other; a match must not
            // sit inside a word.
            var pattern = @"(?<![\w-])" + string.Join(@"[\s.-]+", term.Heard.Split([' ', '.', '-'], StringSplitOptions.RemoveEmptyEntries).Select(Regex.Escape)) + @"(?![\w-])";
            text = Regex.Replace(text, pattern, _ => term.Written, RegexOptions.IgnoreCase);
        }
        return text;
    }

    /// <summary>Each written form once, in the order the terms were added.</summary>
    public List<string> WrittenForms() =>
        Terms.Select(t => t.Written.Trim()).Where(w => w.Length > 0).Distinct().ToList();

    /// <summary>
    /// The written forms as a Whisper prompt: "Ixletec, PDFsharp." for those two; null with none,
    /// so no prompt is passed.
    /// </summary>
    public string? WhisperPrompt() =>
        WrittenForms() is { Count: > 0 } written ? string.Join(", ", written) + "." : null;

    /// <summary>
    /// The sentence that tells a language model how the user's terms are spelled, in the prompt's
    /// language; null when there are none.
    /// </summary>
    public string? PromptClause(TranscriptionLanguage? language)
    {
        var forms = WrittenForms();
        if (forms.Count == 0) return null;
        return language == TranscriptionLanguage.German
            ? "Diese Namen und Begriffe werden genau so geschrieben, auch wenn die Spracherkennung sie anders gehört hat: " + string.Join(", ", forms) + "."
            : "These names and terms are spelled exactly like this, even where the speech recognition heard them differently: " + string.Join(", ", forms) + ".";
    }

    public bool Equals(Vocabulary? other) => other is not null && Terms.SequenceEqual(other.Terms);

    public override int GetHashCode() => Terms.Aggregate(0, (h, t) => HashCode.Combine(h, t));
}
