namespace Ixletec.Core;

/// <summary>
/// The sums behind a meeting's playback: skipping the stretches nobody speaks in, and mixing the
/// microphone and call tracks loud enough to hear without clipping.
/// </summary>
public static class MeetingPlayback
{
    /// <summary>
    /// Where to jump to when <paramref name="position"/> lies in a silence of at least
    /// <paramref name="minimumGap"/> seconds: <paramref name="lead"/> seconds before the next line.
    /// Null while someone speaks, in a short pause, or after the last line.
    /// </summary>
    public static double? SilenceJump(double position, IReadOnlyList<AttributedSegment> segments, double minimumGap, double lead)
    {
        if (segments.Any(s => s.Start <= position && position < s.End)) return null;
        var next = segments.Where(s => s.Start > position).Select(s => s.Start).DefaultIfEmpty(double.NaN).Min();
        if (double.IsNaN(next) || next - position < minimumGap) return null;
        return next - lead;
    }

    /// <summary>The loudest peak a track is raised to, and the most it is raised.</summary>
    private const float Target = 0.9f, MostGain = 10f;

    /// <summary>
    /// The track raised so its loudest peak reaches the target, by at most tenfold; never made
    /// quieter. <paramref name="gain"/> is set to the factor used.
    /// </summary>
    public static float[] Louder(float[] samples, ref float gain)
    {
        var peak = samples.Length == 0 ? 0f : samples.Max(Math.Abs);
        gain = peak > 0 ? Math.Clamp(Target / peak, 1f, MostGain) : 1f;
        var factor = gain;
        return samples.Select(s => s * factor).ToArray();
    }

    /// <summary>
    /// Keeps a mixed sample inside -1…1: untouched up to the target, bent smoothly towards full
    /// scale above it rather than clipped.
    /// </summary>
    public static float Limit(float sample)
    {
        var size = Math.Abs(sample);
        if (size <= Target) return sample;
        return Math.Sign(sample) * (Target + (1 - Target) * MathF.Tanh((size - Target) / (1 - Target)));
    }
}
