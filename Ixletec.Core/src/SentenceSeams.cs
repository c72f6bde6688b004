using System.Text.RegularExpressions;

namespace Ixletec.Core;

/// <summary>
/// Where one piece of speech meets the next. A recognizer ends each stretch as a sentence and starts
/// the next with a capital even when the speaker went on mid-sentence; these put the seam back.
/// </summary>
public static class SentenceSeams
{
    private static readonly Regex FirstWord = new(@"^\W*\w+", RegexOptions.Compiled);
    private static readonly Regex Ending = new(@"[.!?…,;:\s]*$", RegexOptions.Compiled);

    /// <summary>The cleaned text with its first word written as it was heard.</summary>
    public static string AsHeard(string shown, string raw)
    {
        var heard = FirstWord.Match(raw);
        var first = FirstWord.Match(shown);
        return heard.Success && first.Success && string.Equals(heard.Value.Trim(), first.Value.Trim(), StringComparison.OrdinalIgnoreCase)
            ? shown[..first.Index] + heard.Value.Trim() + shown[(first.Index + first.Length)..]
            : shown;
    }

    /// <summary>The cleaned text with the punctuation it was heard ending with.</summary>
    public static string EndAsHeard(string shown, string raw) =>
        shown[..Ending.Match(shown).Index] + Ending.Match(raw).Value.Trim();

    /// <summary>
    /// The pieces in order, each full stop dropped where the next piece goes on in lower case: the
    /// sentence did not end there.
    /// </summary>
    public static IEnumerable<string> Mend(List<string> texts)
    {
        for (var i = 0; i < texts.Count; i++)
        {
            var text = texts[i];
            if (i + 1 < texts.Count && text.EndsWith('.') && !text.EndsWith("..")
                && texts[i + 1].Length > 0 && char.IsLower(texts[i + 1][0]))
                text = text[..^1];
            yield return text;
        }
    }

    /// <summary>
    /// A capital after a comma or mid-sentence that the same text elsewhere writes in lower case is a
    /// seam's leftover, and is written in lower case too.
    /// </summary>
    public static string WithoutStrayCapitals(string text) =>
        Regex.Replace(text, @"(?<=[\p{Ll},]\s+)(\p{Lu}\p{Ll}+)\b", m =>
        {
            var lower = m.Value.ToLowerInvariant();
            return Regex.IsMatch(text, @"\b" + lower + @"\b") ? lower : m.Value;
        });
}
