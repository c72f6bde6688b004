using Ixletec.Audio;

namespace Ixletec.Windows;

/// <summary>Short cue tones, generated once and played in the background through
/// the default output device.</summary>
public static class Sounds
{
    public static void Start() => Play(StartWav.Value);
    public static void Stop() => Play(StopWav.Value);
    public static void Cancel() => Play(CancelWav.Value);

    private static void Play(byte[] wav)
    {
        if (!OperatingSystem.IsWindows()) return;
        // Playback runs on a pool thread so PlaySync never blocks the caller; the task is not
        // awaited.
        _ = Task.Run(() =>
        {
            try
            {
                using System.Media.SoundPlayer player = new(new MemoryStream(wav));
                player.PlaySync();
            }
            catch { /* a missing sound device must not matter */ }
        });
    }

    private static byte[] Tone((double Hz, double Seconds)[] notes, float volume)
    {
        const int rate = 16000;
        List<float> samples = [];
        foreach ((double hz, double seconds) in notes)
        {
            // Each note's sample count is its duration times the rate, e.g. 0.05 s × 16000 = 800
            // samples.
            int n = (int)(seconds * rate);
            for (int i = 0; i < n; i++)
            {
                // fade in over 5 ms and out over 25 ms so neither end clicks
                float edge = MathF.Min(1, MathF.Min(i / 80f, (n - i) / 400f));
                // The phase restarts at zero for each note, since i counts from zero within the
                // note.
                samples.Add(volume * edge * MathF.Sin((float)(2 * Math.PI * hz * i / rate)));
            }
        }
        return WavFile.Encode(samples.ToArray(), rate);
    }

    /// <summary>
    /// Lazy builds each tone once on first use and reuses the same bytes afterwards.
    /// </summary>
    private static readonly Lazy<byte[]> StartWav = new(() => Tone([(880, 0.05), (1320, 0.06)], 0.18f));
    private static readonly Lazy<byte[]> StopWav = new(() => Tone([(1320, 0.05), (880, 0.07)], 0.18f));
    private static readonly Lazy<byte[]> CancelWav = new(() => Tone([(520, 0.09), (390, 0.11)], 0.15f));
}
