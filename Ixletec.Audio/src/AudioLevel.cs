namespace Ixletec.Audio;

/// <summary>How loud some audio is, in decibels relative to full scale.</summary>
public static class AudioLevel
{
     /// <summary>The level of <paramref name="samples"/>, between 0 (silence) and 1.</summary>
     /// <remarks>
     ///     Decibels, because that is how loudness is perceived. The floor is -55 dB and the
     ///     ceiling -6 dB; levels outside that span are clamped.
     /// </remarks>
     public static float Meter(ReadOnlySpan<float> samples)
     {
          // An empty span would divide by zero below and give NaN.
          if (samples.IsEmpty)
               return 0;

          var sum = 0f;
          foreach (var sample in samples) sum += sample * sample;
          var rms = MathF.Sqrt(sum / samples.Length);
          // Log10 of zero is negative infinity, so pure silence returns before the conversion.
          if (rms <= 0)
               return 0;

          // With rms 0.1 this is -20 dB, which maps to (-20 + 55) / 49 ≈ 0.71.
          var decibels = 20 * MathF.Log10(rms); // 0 dB is full scale
          const float floor = -55, ceiling = -6, span = ceiling - floor;

          return Math.Clamp((decibels - floor) / span, 0f, 1f);
     }
}

/// <summary>The level of the microphone while it is recording.</summary>
/// <remarks>
///     Measures the most recent 50 ms of 16 kHz capture, at the rate the capture callback
///     delivers it.
/// </remarks>
public sealed class CaptureMeter
{
     private readonly object _gate = new();
     /// <summary>
     /// 16000 / 20 = 800 samples, which is 50 ms at 16 kHz.
     /// </summary>
     private readonly float[] _window = new float[16_000 / 20]; // the recent past: 50 ms
     private int _filled, _cursor;
     private long _samples;
     private bool _heardAnything;

     /// <summary>Records the samples the microphone has just delivered.</summary>
     public void Add(ReadOnlySpan<float> samples)
     {
          lock (_gate)
          {
               _samples += samples.Length;
               foreach (var sample in samples)
               {
                    // The flag latches: once set, only Reset clears it, however quiet later audio
                    // is.
                    if (sample != 0) _heardAnything = true;

                    _window[_cursor] = sample;
                    _cursor = (_cursor + 1) % _window.Length;
                    // Until the window first fills, Level measures only the samples written so
                    // far, not trailing zeros.
                    if (_filled < _window.Length) _filled++;
               }
          }
     }

     /// <summary>The loudness of the recent past, between 0 (silence) and 1.</summary>
     public float Level
     {
          get
          {
               // Reading under the lock keeps Add from rewriting the window mid-measurement.
               lock (_gate) return AudioLevel.Meter(_window.AsSpan(0, _filled));
          }
     }

     /// <summary>How much has been measured, in seconds.</summary>
     /// <remarks>Counts the samples at the 16 kHz capture rate.</remarks>
     public double Seconds
     {
          get
          {
               lock (_gate) return _samples / 16_000d;
          }
     }

     /// <summary>How many samples have been measured — what <see cref="Seconds"/> counts in.</summary>
     public long Frames
     {
          get
          {
               lock (_gate) return _samples;
          }
     }

     /// <summary>Whether any nonzero sample has arrived at all.</summary>
     public bool HeardAnything
     {
          get
          {
               lock (_gate) return _heardAnything;
          }
     }

     /// <summary>Clears the measurement — the recording it followed is over.</summary>
     public void Reset()
     {
          lock (_gate)
          {
               _filled = _cursor = 0;
               _samples = 0;
               _heardAnything = false;
               // Clearing the window matters little for Level, since _filled is zero, but it
               // leaves no earlier recording in memory.
               Array.Clear(_window);
          }
     }
}
