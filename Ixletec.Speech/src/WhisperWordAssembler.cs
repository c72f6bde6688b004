using System.Linq;

namespace Ixletec.Speech;

/// <summary>
/// Pure converter from raw Whisper tokens (with their boundary markers) to
/// <see cref="Ixletec.Core.TimedWord"/>. No process spawning, no ggml, no
/// whisper.cpp imports — testable in isolation against synthetic token
/// sequences.
/// </summary>
/// <remarks>
/// <para>
/// Whisper's tokenizer (GPT-2 byte-level BPE) marks word starts with a
/// leading space. We want word-level granularity, so we glue
/// non-space tokens onto the most recently emitted word.
/// </para>
/// <para>
/// Special tokens (flagged as special, or whose text starts with
/// <c>[_</c>) are filtered out — they carry no user-facing text.
/// </para>
/// </remarks>
public static class WhisperWordAssembler
{
    /// <summary>
    /// Assemble whisper.cpp's per-token stream into per-word
    /// <see cref="Ixletec.Core.TimedWord"/> rows. Each word starts at the
    /// start of its first token and ends at the end of its last token.
    /// </summary>
    /// <param name="tokens">
    /// Raw per-token entries. Include all tokens — special ones (flagged
    /// <c>IsSpecial</c> or with text starting with <c>[_</c>) are filtered
    /// here, as are empty ones.
    /// </param>
    /// <param name="timeOffset">
    /// Seconds added to every word's Start/End. Whisper's timestamps are
    /// relative to the audio we passed in, so callers that need an absolute
    /// clock pass the chunk's start offset here.
    /// </param>
    public static System.Collections.Generic.List<Ixletec.Core.TimedWord> Assemble(
        System.Collections.Generic.IEnumerable<Token> tokens,
        double timeOffset = 0.0)
    {
        var words = new System.Collections.Generic.List<Ixletec.Core.TimedWord>();

        foreach (var tok in tokens)
        {
            if (tok.IsSpecial) continue;
            var text = tok.Text;
            if (text.Length == 0 || text.StartsWith("[_")) continue;

            // Centiseconds to seconds: 250 with an offset of 10.0 gives 12.5. Integer division is
            // avoided by dividing by 100.0.
            var start = tok.StartCentiseconds / 100.0 + timeOffset;
            var end = tok.EndCentiseconds / 100.0 + timeOffset;

            // A first token with no leading space still opens a word, since there is no earlier
            // word to join it onto.
            if (text.StartsWith(" ") || words.Count == 0)
            {
                var newWord = text.Trim(' ');
                // A token made only of spaces yields nothing here, so the next non-space token is
                // glued onto the previous word instead.
                if (newWord.Length > 0)
                {
                    words.Add(new Ixletec.Core.TimedWord(newWord, start, end));
                }
            }
            else
            {
                // Start is kept from the word's first token; only End moves forward.
                words[^1] = words[^1] with { Text = words[^1].Text + text, End = end };
            }
        }

        // Only space characters are trimmed above, so a word of tabs or newlines can survive until
        // this full-whitespace filter.
        return words.Where(w => w.Text.Trim().Length > 0).ToList();
    }

    /// <summary>
    /// A single decoded token from whisper.cpp. Caller is responsible for
    /// extracting these from the native API into managed strings; this
    /// function never touches native pointers.
    /// </summary>
    /// <param name="Text">Human-readable token text.</param>
    /// <param name="StartCentiseconds">Token start, in centiseconds.</param>
    /// <param name="EndCentiseconds">Token end, in centiseconds.</param>
    /// <param name="IsSpecial">
    /// Whether the token is a special (non-text) token such as
    /// <c>[_BEG_]</c> or <c>&lt;|endoftext|&gt;</c>.
    /// </param>
    public readonly record struct Token(
        string Text,
        int StartCentiseconds,
        int EndCentiseconds,
        bool IsSpecial = false);
}
