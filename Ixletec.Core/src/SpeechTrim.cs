namespace Ixletec.Core;

/// <summary>
/// Removes stretches of a recording with no speech in them.
/// </summary>
/// <remarks>
/// Silence before the first and after the last speech is cut down to a short lead and tail, and
/// long pauses in between are shortened.
/// </remarks>
public static class SpeechTrim
{
    #region Algorithm constants

    /// <summary>Analysis frame, in samples (20ms at 16kHz).</summary>
    internal const int Frame = 320;

    /// <summary>Audio kept ahead of the first speech.</summary>
    public const double LeadSeconds = 0.25;

    /// <summary>Audio kept after the last speech, as <see cref="LeadSeconds"/>.</summary>
    public const double TailSeconds = 0.4;

    /// <summary>A pause longer than this is trimmed down to <see cref="ShortenedPauseSeconds"/>.</summary>
    public const double LongPauseSeconds = 2;

    /// <summary>What a trimmed pause becomes.</summary>
    public const double ShortenedPauseSeconds = 1;
    #endregion

    /// <summary>
    /// How far above the recording's quietest stretches a moment must rise to count as speech.
    /// A pause rarely reaches <c>0</c>: the microphone's noise floor is never perfectly silent.
    /// </summary>
    internal const float AboveFloor = 3.2f;

    /// <summary>A frame must also be louder than this, however quiet the room.</summary>
    internal const float AbsoluteFloor = 0.001f;

    public static float[] Trimmed(float[] samples, double sampleRate = 16_000)
    {
        // Four or fewer whole frames (up to 1,599 samples) are returned unchanged, as the same
        // array instance.
        if (samples.Length / Frame <= 4)
        {
            return samples;
        }

        // A trailing partial frame is never analysed; it is kept only if the tail reaches past the
        // last whole frame.
        int n = samples.Length / Frame;
        var rms = new float[n];
        for (int f = 0; f < n; f++)
        {
            float sum = 0;
            for (int i = f * Frame; i < (f + 1) * Frame; i++)
            {
                sum += samples[i] * samples[i];
            }

            rms[f] = System.MathF.Sqrt(sum / Frame);
        }

        var sortedRms = new float[n];
        System.Array.Copy(rms, sortedRms, n);
        System.Array.Sort(sortedRms);
        // Tenth-percentile frame as the room floor, as in EmptyDictation.HasQuietSpeech.
        var floor = sortedRms[n / 10];
        var threshold = System.Math.Max(floor * AboveFloor, AbsoluteFloor);

        var loud = rms.Select(level => level > threshold).ToArray();

        int first = System.Array.IndexOf(loud, true);
        int last = System.Array.LastIndexOf(loud, true);

        // No loud frame means the input is returned as is, not emptied.
        if (first < 0)
        {
            return samples;
        }

        // Frames are 20ms apart at 16kHz, so the sample rate is measured in them rather than
        // assumed, and the analysis stays right if WhisperKit ever hands over something else.
        var framesPerSecond = sampleRate / Frame;

        // At 16kHz that is 50 frames per second: lead 12, tail 20, long pause 100 frames, kept
        // pause 50 frames.
        int lead = (int)(LeadSeconds * framesPerSecond);
        int tail = (int)(TailSeconds * framesPerSecond);
        int longPause = (int)(LongPauseSeconds * framesPerSecond);

        int start = System.Math.Max(0, first - lead) * Frame;
        // The end is clamped, so a tail past the buffer keeps the trailing partial frame too.
        int end = System.Math.Min(samples.Length, (last + 1 + tail) * Frame);
        int keptPause = (int)(ShortenedPauseSeconds * framesPerSecond) * Frame;

        var result = new System.Collections.Generic.List<float>(end - start);
        int copied = start;

        int frame = first;
        while (frame <= last)
        {
            if (loud[frame])
            {
                frame++;
                continue;
            }

            int gapStart = frame;
            while (frame <= last && !loud[frame])
            {
                frame++;
            }

            int gapLength = frame - gapStart;
            if (gapLength > longPause)
            {
                // Half the kept pause stays on each side: a 150-frame gap at 16kHz keeps 25 frames
                // after the speech and 25 before the next, cutting 100.
                int from = (gapStart + keptPause / Frame / 2) * Frame;
                int to = (frame - keptPause / Frame / 2) * Frame;

                // copied always sits on a frame boundary at or before from, so each copied slice
                // is in order and non-negative.
                result.AddRange(new System.ArraySegment<float>(samples, copied, from - copied));
                copied = to;
            }
        }

        result.AddRange(new System.ArraySegment<float>(samples, copied, end - copied));
        return result.ToArray();
    }
}
