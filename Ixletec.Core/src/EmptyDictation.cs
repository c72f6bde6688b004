namespace Ixletec.Core;

/// <summary>
/// Levels are linear sample amplitudes, with full scale at 1.
/// </summary>
public static class EmptyDictation
{
    /// <summary>Below this, nothing in the recording was ever meant to be heard.</summary>
    public const float SilencePeak = 0.008f;

    /// <summary>Average level (RMS) below which a dictation may be silent.</summary>
    public const float SilenceRMS = 0.0006f;

    /// <summary>A recording shorter than this, in seconds, counts as empty.</summary>
    public const double MinimumSeconds = 0.35;

    /// <summary>Mean energy below which a finished meeting counts as empty.</summary>
    public const float MeetingSilenceRMS = 0.003f;

    /// <summary>Mean energy (RMS) for one analysis frame that can count as speech.</summary>
    public const float QuietSpeechFrame = 0.0005f;

    /// <summary>
    /// A quiet frame must also be this many times above the room floor, so a steady hiss that
    /// still clears the absolute threshold does not read as someone talking.
    /// </summary>
    public const float QuietSpeechAboveRoom = 6f;

    /// <summary>
    /// Seconds of frames above the floor needed before a quiet recording counts as speech.
    /// </summary>
    public const double QuietSpeechSeconds = 0.12;

    /// <summary>
    /// True when a finished meeting heard nothing worth transcribing: the microphone was muted,
    /// pointed at the desk, or the room was simply empty.
    /// </summary>
    /// <remarks>
    /// Judged on the audio itself, before the model reads a word.
    /// </remarks>
    public static bool IsMeetingSilence(System.ReadOnlySpan<float> samples, double sampleRate = 16_000)
    {
        // With 16kHz the minimum is 5,600 samples; shorter clips are empty whatever they contain,
        // and an empty span also lands here.
        if (samples.Length / sampleRate < MinimumSeconds)
        {
            return true;
        }

        var (peak, average) = Levels(samples);
        // Both the peak and the mean must clear their levels; a single click has a high peak but a
        // low mean and falls through to the frame check.
        if (peak >= SilencePeak && average >= MeetingSilenceRMS)
        {
            return false;
        }

        // A quiet voice in a quiet room can stay under both levels; look for stretches that are
        // louder than the room instead.
        return !HasQuietSpeech(samples, sampleRate);
    }

    /// <summary>
    /// The loudest instant and the average of a recording, for judging whether anything in it was said.
    /// </summary>
    public static (float Peak, float Rms) Levels(System.ReadOnlySpan<float> samples)
    {
        if (samples.IsEmpty)
        {
            return (0f, 0f);
        }

        float peak = 0f;
        double sum = 0;
        foreach (var s in samples)
        {
            var a = System.Math.Abs(s);
            if (a > peak) peak = a;
            // Squares are summed in double so long recordings do not lose precision in the running
            // total.
            sum += (double)s * s;
        }

        return (peak, (float)System.Math.Sqrt(sum / samples.Length));
    }

    /// <summary>
    /// True when a finished dictation heard nothing worth transcribing: the microphone was muted,
    /// pointed at the desk, or the user let go without speaking.
    /// </summary>
    public static bool IsSilent(System.ReadOnlySpan<float> samples, double sampleRate = 16_000)
    {
        if (samples.Length / sampleRate < MinimumSeconds)
        {
            return true;
        }

        // Speech has big peaks, a muted microphone has none.
        var (peak, average) = Levels(samples);

        if (peak >= SilencePeak && average >= SilenceRMS)
        {
            return false;
        }

        // Quiet speech can stay under both levels; check it against the room, as the meeting path does.
        return !HasQuietSpeech(samples, sampleRate);
    }

    /// <summary>
    /// True when enough 20ms frames of a quiet capture are plainly louder than the room around them.
    /// </summary>
    public static bool HasQuietSpeech(System.ReadOnlySpan<float> samples, double sampleRate = 16_000)
    {
        // At 16kHz a frame is 320 samples; Max keeps the frame at least one sample for very low
        // rates.
        int frame = System.Math.Max(1, (int)(sampleRate * 0.02));
        int frames = samples.Length / frame;
        // Fewer than 10 frames (200ms) is too short to place a tenth percentile.
        if (frames < 10)
        {
            return false;
        }

        var loudness = new float[frames];
        for (int f = 0; f < frames; f++)
        {
            double sum = 0;
            foreach (var s in samples.Slice(f * frame, frame))
            {
                sum += (double)s * s;
            }

            loudness[f] = (float)System.Math.Sqrt(sum / frame);
        }

        // The room is measured at the tenth percentile of the frames rather than the quietest one,
        // so a few near-silent frames do not set it.
        var quietest = (float[])loudness.Clone();
        System.Array.Sort(quietest);
        // Example: with a tenth-percentile frame of 0.0002, the floor is 0.0012; with 0.00005 it
        // would be 0.0003, so QuietSpeechFrame's 0.0005 applies.
        var floor = System.Math.Max(quietest[frames / 10] * QuietSpeechAboveRoom, QuietSpeechFrame);

        int speaking = 0;
        foreach (var l in loudness)
        {
            if (l > floor) speaking++;
        }

        // The count uses 20ms per frame regardless of the rate, so 0.12s means 6 frames above the
        // floor.
        return speaking * 0.02 >= QuietSpeechSeconds;
    }

    // Caption annotations a model writes instead of words: [Music], (applause), ♪, *Music*.
    private static readonly System.Text.RegularExpressions.Regex[] Annotations =
    {
        new(@"\[[^\]]*\]"),
        new(@"\([^\)]*\)"),
        new(@"♪"),
        new(@"\*[^\*]*\*"),
    };

    // Subtitle credits and sign-offs the model produces from silence. A short segment containing
    // one is discarded.
    internal static readonly string[] Hallucinations =
    {
        "untertitel", "untertitelung", "subtitles", "subtitle", "amara.org",
        "thanks for watching", "thank you for watching", "vielen dank fürs zuschauen",
        "vielen dank für's zuschauen", "blank_audio",
    };

    /// <summary>
    /// Phrases that are also said in real speech, so a segment is only discarded when it consists
    /// of nothing else. <c>"see you next time"</c> as the whole of a segment is a hallucination;
    /// as one piece of a longer one it is the speaker saying goodbye.
    /// </summary>
    internal static readonly string[] AmbiguousHallucinations =
    {
        "zdf", "swr", "wdr", "no speech", "kein ton", "silence", "stille",
        "i'll see you next time", "see you next time", "see you in the next",
        "bis zum nächsten mal", "tschüss und bis",
    };

    /// <summary>
    /// True for text that is empty after cleanup, a short segment containing a credit phrase, or a
    /// segment made up only of ambiguous phrases.
    /// </summary>
    public static bool IsMeaningless(string text)
    {
        // Strip the caption tokens first, so one wrapped around real words still counts as those words.
        string cleaned = text;
        foreach (var annotation in Annotations)
        {
            cleaned = annotation.Replace(cleaned, " ");
        }

        var trimmed = TrimPunctuationAndSymbols(cleaned);
        if (trimmed.Length == 0)
        {
            return true;
        }

        var lower = trimmed.ToLowerInvariant();

        var words = SplitWords(lower);

        // The 12-word cap keeps a long real sentence that mentions, say, subtitles from being
        // dropped.
        if (words.Count <= 12 && Hallucinations.Any(lower.Contains))
        {
            return true;
        }

        // An ambiguous phrase alone proves nothing; the segment is meaningless only when every one
        // of its words belongs to one of them.
        var matched = new HashSet<int>();
        foreach (var phrase in AmbiguousHallucinations)
        {
            matched.UnionWith(Positions(phrase, words));
        }

        // matched.Count > 0 prevents a segment with words but no matches from qualifying; an empty
        // word list already returned above.
        return matched.Count > 0 && matched.Count == words.Count;
    }

    /// <summary>
    /// The runs of letters and digits in the text, in order.
    /// </summary>
    internal static System.Collections.Generic.List<string> SplitWords(string text)
    {
        var words = new System.Collections.Generic.List<string>();
        var current = new System.Text.StringBuilder();

        // Apostrophes split words, so "i'll" becomes "i" and "ll" on both sides and still matches
        // word by word.
        foreach (var c in text)
        {
            if (char.IsLetterOrDigit(c))
            {
                current.Append(c);
            }
            else if (current.Length > 0)
            {
                words.Add(current.ToString());
                current.Clear();
            }
        }

        if (current.Length > 0)
        {
            words.Add(current.ToString());
        }

        return words;
    }

    // Strips whitespace, punctuation and symbols from both ends only.
    private static string TrimPunctuationAndSymbols(string s)
    {
        bool Strip(char c) => char.IsWhiteSpace(c) || char.IsPunctuation(c) || char.IsSymbol(c);

        int start = 0;
        int end = s.Length;

        while (start < end && Strip(s[start]))
        {
            start++;
        }

        while (end > start && Strip(s[end - 1]))
        {
            end--;
        }

        return s[start..end];
    }

    /// <summary>
    /// The positions in <paramref name="words"/> covered by each occurrence of <paramref name="phrase"/>,
    /// compared word by word.
    /// </summary>
    private static System.Collections.Generic.HashSet<int> Positions(
        string phrase, System.Collections.Generic.List<string> words)
    {
        var target = SplitWords(phrase);
        var found = new System.Collections.Generic.HashSet<int>();
        if (target.Count == 0 || target.Count > words.Count)
        {
            return found;
        }

        // Overlapping occurrences are all recorded; the set keeps each position once.
        for (int i = 0; i <= words.Count - target.Count; i++)
        {
            bool isMatch = true;
            for (int j = 0; j < target.Count; j++)
            {
                if (words[i + j] != target[j])
                {
                    isMatch = false;
                    break;
                }
            }

            if (isMatch)
            {
                for (int j = 0; j < target.Count; j++)
                {
                    found.Add(i + j);
                }
            }
        }

        return found;
    }

    /// <summary>
    /// The segments of a finished meeting worth reading: those over silent audio and those that are
    /// only subtitle boilerplate are dropped.
    /// </summary>
    public static System.Collections.Generic.List<TranscriptSegment> SpeechOnly(
        System.Collections.Generic.IEnumerable<TranscriptSegment> segments,
        float[] samples, double offset, double sampleRate = 16_000)
        => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(segments, segment =>
        {
            // Segment times are absolute, offset is the time of samples[0]; both ends are clamped
            // to the buffer, and a segment wholly outside it becomes empty and is dropped.
            int from = System.Math.Max(0, (int)((segment.Start - offset) * sampleRate));
            int to = System.Math.Min(samples.Length, (int)((segment.End - offset) * sampleRate));

            if (from >= to)
            {
                return false;
            }

            if (IsMeetingSilence(samples.AsSpan(from, to - from), sampleRate))
            {
                Log.File($"dropped segment at {segment.Start}s: below the speech threshold");
                return false;
            }

            if (IsMeaningless(segment.Text))
            {
                // The logged text is cut to 50 characters.
                Log.File($"dropped segment at {segment.Start}s as subtitle boilerplate: {segment.Text[..System.Math.Min(50, segment.Text.Length)]}");
                return false;
            }

            return true;
        }));
}
