namespace Ixletec.Core;

/// <summary>
/// Automatic input gain for the transcriber. A quiet
/// speaker's voice arrives at the recogniser as a fraction
/// of its usual range, so the level is measured per speech
/// segment and a gain is derived from it.
///
/// The RMS of the loudest share of frames is brought to
/// <see cref="TargetSpeechRms"/>, while the peak is kept at
/// or below <see cref="TargetPeak"/> and the gain between
/// 1 and <see cref="MaximumGain"/>.
/// </summary>
public static class RecognitionGain
{
    public const float TargetSpeechRms = 0.06f;

    /// <summary>
    /// The highest sample magnitude the gain may produce, so
    /// a loud transient in a segment limits the boost instead
    /// of clipping.
    /// </summary>
    public const float TargetPeak = 0.5f;

    public const float MaximumGain = 31.6f;

    public const double SpeechShare = 0.3;

    /// <summary>
    /// The gain that brings the RMS of the loudest
    /// <see cref="SpeechShare"/> of 20 ms frames to
    /// <see cref="TargetSpeechRms"/>. The overall peak still
    /// limits the gain, so the highest allowed boost does not
    /// clip a loud utterance.
    /// </summary>
    public static float For(ReadOnlySpan<float> samples, int sampleRate = 16000)
    {
        var (peak, speech) = Measure(samples, sampleRate);
        // Silence, or input shorter than one frame, leaves the level unmeasured, so the samples
        // pass through at unity gain.
        if (peak <= 0f || speech <= 0) return 1f;

        // The smaller of the peak limit and the speech target wins, e.g. peak 0.25 and speech RMS
        // 0.01 give min(2, 6) = 2.
        double uncapped = Math.Min(
            TargetPeak / peak, TargetSpeechRms / speech);
        // A gain below 1 is raised to 1, so loud input is never attenuated; the ceiling holds even
        // when both limits allow more.
        return (float)Math.Clamp(
            uncapped, 1.0, MaximumGain);
    }

    public static (float Peak, double Speech) Measure(
        ReadOnlySpan<float> samples, int sampleRate = 16000)
    {
        // 20 ms frames: 320 samples at 16 kHz; very low rates still get at least one sample per
        // frame.
        int frame = Math.Max(1, sampleRate / 50);
        int frames = samples.Length / frame;
        if (frames == 0) return (0f, 0d);

        var energies = new double[frames];
        float peak = 0f;
        for (int index = 0; index < frames; index++)
        {
            double total = 0d;
            for (int sample = index * frame; sample < (index + 1) * frame; sample++)
            {
                float value = samples[sample];
                total += value * value;
                float magnitude = Math.Abs(value);
                if (magnitude > peak) peak = magnitude;
            }
            energies[index] = total / frame;
        }
        // Trailing samples that do not fill a frame still count toward the peak but not toward the
        // frame energies.
        for (int sample = frames * frame; sample < samples.Length; sample++)
        {
            peak = Math.Max(peak, Math.Abs(samples[sample]));
        }

        Array.Sort(energies);
        // At least one frame is always used; 10 frames give ceil(3.0) = 3, the three loudest,
        // averaged as mean energy before the square root.
        int topFrames = Math.Max(
            1, (int)Math.Ceiling(frames * SpeechShare));
        double speechEnergy = 0d;
        for (int index = frames - topFrames; index < frames; index++)
        {
            speechEnergy += energies[index];
        }
        return (peak, Math.Sqrt(speechEnergy / topFrames));
    }

    public static float[] Apply(float[] samples, out float gain)
    {
        // The rate is fixed at 16 kHz here, so the frame length assumes that input rate.
        gain = For(samples, 16000);
        // A gain this close to 1 is not worth a copy.
        if (gain < 1.05f) { gain = 1f; return samples; }
        // Only a real boost allocates a new buffer; the input array is never modified.
        var amplified = new float[samples.Length];
        for (int index = 0; index < amplified.Length; index++)
            amplified[index] = samples[index] * gain;
        return amplified;
    }
}
