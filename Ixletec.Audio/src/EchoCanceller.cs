using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Ixletec.Audio;

/// <summary>
///     Cancels a track's own speech out of the microphone that heard it.
///     The reference is shifted by the delay at which the two streams line up, and a
///     normalised LMS filter over 112 ms of it predicts the echo, which is subtracted from
///     the capture. Adaptation pauses while the reference is silent, and while the residual
///     stays near the microphone level once the filter has converged.
/// </summary>
public sealed class EchoCanceller
{
     public const double SampleRate = 16_000;
     public const double TailSeconds = 0.112;

     private const float Mu = 0.5f; // NLMS step size
     private const float Smoothing = 1f / 320; // ~20 ms power-estimate time constant
     private const float FarEndFloor = 1e-5f; // below this the reference is treated as silence
     private const float NearEndRatio = 0.5f;

     private readonly int _taps;

     // Two copies of every reference sample at distance _taps, so one contiguous slice
     // [_cursor, _cursor+_taps) always holds the last _taps samples oldest-first — that is the
     // only layout the vectorised dot product and update below can use.
     private readonly float[] _history;
     private readonly float _regularisation;

     private float[] _weights;
     private int _cursor;

     private float _referencePower;  // smoothed E[x^2]
     private float _errorPower;      // smoothed E[e^2] after cancellation — includes near-end residual
     private float _microphonePower; // smoothed E[m^2] — the unconditional level the detector compares against
     private double _echoEnergy;     // sum of m^2 over samples where the reference was active
     private double _residualEnergy; // sum of e^2 over those same samples
     private bool _converged;
     private int _lost;

     // ERLE per 10 s block, over the samples in it where the reference was active.
     private double _blockEcho, _blockResidual;
     private int _blockSamples;
     public List<double> Blocks { get; } = [];

     /// <summary>The echo the filter predicted for each sample of the last <see cref="Process"/> call.</summary>
     public float[] LastEstimate { get; private set; } = [];

     public EchoCanceller()
     {
          // 0.112 × 16000 = 1792 taps.
          _taps = (int) Math.Round(TailSeconds * SampleRate);
          _weights = new float[_taps];
          _history = new float[_taps * 2];
          _regularisation = _taps * 1e-4f; // keeps the step bounded while the reference is near silence
     }

     /// <summary>The lag at which the microphone's envelope best matches the far end's, in samples.</summary>
     /// <remarks>
     ///     Correlates the log-energy envelopes of the two signals, in 64-sample frames, over
     ///     lags up to <paramref name="maxSeconds"/>. Returns <c>null</c> when the peak is weak
     ///     or not clearly above the median score, in which case the caller keeps whatever it
     ///     had rather than guessing.
     /// </remarks>
     public static int? EstimateDelay(float[] microphone, float[] reference, double maxSeconds = 1.0)
     {
          const int window = 64; // 4 ms at 16 kHz
          // With one second, maxLag is 16000 / 64 = 250 envelope frames.
          var maxLag = (int) (maxSeconds * SampleRate) / window;
          var frames = Math.Min(microphone.Length, reference.Length) / window;
          // At least twice maxLag frames are needed so even the longest lag keeps half of them to
          // correlate.
          if (frames <= maxLag * 2 || maxLag <= 0) return null;

          float[] Envelope(float[] samples)
          {
               var env = new float[frames];
               for (var i = 0; i < frames; i++)
                    env[i] = MathF.Log(SumOfSquares(samples.AsSpan(i * window, window)) + 1e-9f);

               var mean = 0f;
               for (var i = 0; i < frames; i++) mean += env[i];
               mean /= frames;

               for (var i = 0; i < frames; i++) env[i] -= mean;

               // Normalise so the score below is a correlation coefficient, comparable across
               // utterances of very different loudness, rather than an unbounded dot product.
               var norm = SumOfSquares(env);
               // A flat envelope has zero norm and stays all zeros, so every lag scores zero and
               // the peak test returns null.
               var scale = norm > 0 ? 1f / MathF.Sqrt(norm / frames) : 0f;
               for (var i = 0; i < frames; i++) env[i] *= scale;

               return env;
          }

          var microphoneEnvelope = Envelope(microphone);
          var referenceEnvelope = Envelope(reference);
          var scores = new float[maxLag];
          for (var lag = 0; lag < maxLag; lag++)
          {
               var usable = frames - lag;
               // Only positive lags are tried, with the microphone trailing the reference.
               scores[lag] = Dot(microphoneEnvelope.AsSpan(lag, usable), referenceEnvelope.AsSpan(0, usable))
                             / usable;
          }

          var best = 0;
          for (var lag = 1; lag < maxLag; lag++)
               if (scores[lag] > scores[best]) best = lag;
          var peak = scores[best];
          if (peak <= 0) return null;

          // Uniqueness: a real lag dominates every other alignment. Noise-on-noise instead
          // scores uniformly across all of them, and no single maximum clears this at all.
          var sorted = (float[]) scores.Clone();
          Array.Sort(sorted);
          var median = sorted[maxLag / 2];
          // For example, a peak of 0.4 over a median of 0.35 is rejected, and so is any peak at or
          // below 0.25.
          if (peak <= 0.25f || peak - median <= 0.08f) return null;

          // The lag is in envelope frames; multiplying by 64 returns samples, so the delay
          // resolves only to 4 ms.
          return best * window;
     }

     /// <summary>Whether <see cref="Cancel"/> also runs the residual echo suppressor on the filter's output.</summary>
     public static bool SuppressResidual { get; set; } = true;

     /// <summary>Estimates the delay, warms the filter up on the first 20 s of the capture, then cancels across all of it.</summary>
     public static (float[] Cleaned, double Erle, int Delay)? Cancel(float[] microphone, float[] reference)
     {
          if (EstimateDelay(microphone, reference) is not { } delay)
               return null;

          // Start the reference 16 ms early, so the filter also covers an echo that arrives
          // slightly before the estimated delay.
          var before = Math.Max(0, delay - LiveEchoCanceller.MarginSamples);

          var canceller = new EchoCanceller();

          // The reference shifted by the delay, with silence where it has no samples.
          var aligned = new float[microphone.Length];
          for (var i = 0; i < microphone.Length; i++)
          {
               var index = i - before;
               aligned[i] = index >= 0 && index < reference.Length ? reference[index] : 0;
          }

          // 20 s at 16 kHz is 320000 samples, or the whole capture when it is shorter.
          var warmup = Math.Min(microphone.Length, 20 * (int) SampleRate);
          canceller.Process(microphone[..warmup], aligned[..warmup]);

          // Keep the warmed-up weights, but start the history and the measurement afresh.
          canceller.ClearHistory();
          // Both the warm-up and the full run see the first 20 s, so the reported ERLE covers only
          // the second run.
          canceller.ResetMeasurement();

          var cleaned = canceller.Process(microphone, aligned);

          if (!SuppressResidual)
               return (cleaned, canceller.ErleDb, before);

          var suppressor = new ResidualEchoSuppressor();
          var suppressed = new List<float>(suppressor.Process(cleaned, canceller.LastEstimate));

          // One frame of zeros flushes what the suppressor still holds back.
          var flush = new float[ResidualEchoSuppressor.Frame];
          // The suppressor emits only whole hops and lags behind its input, so zeros push the last
          // samples out.
          suppressed.AddRange(suppressor.Process(flush, flush));

          // The flush can produce a few samples past the end; these are cut so the result matches
          // the microphone's length.
          var result = suppressed.Take(microphone.Length).ToArray();

          // Measured on the final audio, after suppression.
          return (result, MeasureErle(microphone, aligned, result), before);
     }

     /// <summary>
     ///     The whole-file ERLE of <paramref name="cleaned"/> against its input, over the
     ///     samples where the reference was active.
     /// </summary>
     private static double MeasureErle(float[] microphone, float[] reference, float[] cleaned)
     {
          var power = 0f;
          double echo = 0, residual = 0;
          for (var i = 0; i < Math.Min(microphone.Length, cleaned.Length); i++)
          {
               // The same smoothed reference power as in Process decides which samples count, so
               // both ERLEs cover comparable samples.
               power += Smoothing * (reference[i] * reference[i] - power);
               if (power <= FarEndFloor)
                    continue;

               echo += microphone[i] * microphone[i];
               residual += cleaned[i] * cleaned[i];
          }

          return echo > 0 && residual > 0 ? 10 * Math.Log10(echo / residual) : 0;
     }

     /// <summary>SIMD-vectorised dot product, with a scalar tail.</summary>
     internal static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
     {
          var width = Vector<float>.Count;
          var accum = Vector<float>.Zero;
          var i = 0;
          // Vector<float>.Count is hardware dependent, so the split between vector loop and scalar
          // tail varies by machine.
          for (; i <= a.Length - width; i += width)
               accum += new Vector<float>(a[i..]) * new Vector<float>(b[i..]);

          // Dotting with all ones sums the lanes of the accumulator.
          var result = Vector.Dot(accum, Vector<float>.One);
          for (; i < a.Length; i++) result += a[i] * b[i];

          return result;
     }

     /// <summary>Vectorised sum of squares.</summary>
     internal static float SumOfSquares(ReadOnlySpan<float> a) => Dot(a, a);

     private static void AddScaled(Span<float> weights, ReadOnlySpan<float> values, float step)
     {
          var width = Vector<float>.Count;
          var step_ = new Vector<float>(step);
          var i = 0;
          for (; i <= weights.Length - width; i += width)
               (new Vector<float>(weights[i..]) + step_ * new Vector<float>(values[i..])).CopyTo(weights[i..]);

          for (; i < weights.Length; i++)
               weights[i] += step * values[i];
     }

     /// <summary>
     ///     Subtracts the estimated echo of <paramref name="reference"/> from
     ///     <paramref name="microphone"/>, adapting the filter as it goes, and returns what is left.
     /// </summary>
     public float[] Process(float[] microphone, float[] reference)
     {
          // Both streams are consumed sample for sample, so their lengths must match.
          if (microphone.Length != reference.Length)
               throw new ArgumentException("microphone and reference differ in length");

          var cleaned = new float[microphone.Length];
          var estimate = new float[microphone.Length];

          for (var i = 0; i < microphone.Length; i++)
          {
               // Write both copies, then advance, so [_cursor, _cursor+_taps) holds exactly
               // the last _taps reference samples.
               _history[_cursor] = reference[i];
               _history[_cursor + _taps] = reference[i];
               _cursor = (_cursor + 1) % _taps;

               // After advancing, _cursor points at the oldest sample, whose copy also sits at
               // _cursor + _taps.
               var window = _history.AsSpan(_cursor, _taps); // oldest sample first, newest last

               var predicted = Dot(window, _weights);
               var energy = SumOfSquares(window);

               var sample = microphone[i];
               var error = sample - predicted;

               cleaned[i] = error;
               estimate[i] = predicted;
               _referencePower += Smoothing * (reference[i] * reference[i] - _referencePower);
               _microphonePower += Smoothing * (sample * sample - _microphonePower);
               _errorPower += Smoothing * (error * error - _errorPower);

               if (ShouldAdapt)
                    AddScaled(_weights, window, Mu * error / (energy + _regularisation));

               if (_referencePower > FarEndFloor)
               {
                    _echoEnergy += sample * sample;
                    _residualEnergy += error * error;

                    // Convergence is a latch: it is set once the error falls well below the
                    // microphone level, and cleared only after the error has stayed near the
                    // microphone level for two seconds.
                    if (!_converged && _errorPower < 0.25f * _microphonePower)
                    {
                         _converged = true;
                         _lost = 0;
                    }
                    else if (_converged && _errorPower > 0.9f * _microphonePower)
                    {
                         // 32000 samples at 16 kHz is the two seconds the latch waits.
                         if (++_lost > 32_000)
                         {
                              _converged = false;
                              _lost = 0;
                         }
                    }
                    else
                    {
                         _lost = 0;
                    }

                    _blockEcho += sample * sample;
                    _blockResidual += error * error;
               }

               // The block counter advances on every sample, but only reference-active samples add
               // energy, so a silent block records zero.
               if (++_blockSamples >= 160_000) // ten seconds
               {
                    Blocks.Add(_blockEcho > 0 && _blockResidual > 0
                         ? 10 * Math.Log10(_blockEcho / _blockResidual)
                         : 0);
                    _blockEcho = _blockResidual = 0;
                    _blockSamples = 0;
               }
          }

          LastEstimate = estimate;

          return cleaned;
     }

     /// <summary>Freezes adaptation while the far end is silent, so tail noise cannot drag the weights around.</summary>
     private bool ShouldAdapt
     {
          get
          {
               // Once the filter has converged, only adapt while the residual error is well
               // below the microphone's level — otherwise near-end speech, which is not in
               // the reference, keeps driving the weights.
               if (_referencePower <= FarEndFloor)
                    return false;

               // Until convergence the filter adapts whenever the reference is active, since it
               // cannot yet tell near-end speech from echo.
               return !_converged || _errorPower < NearEndRatio * _microphonePower;
          }
     }

     /// <summary>
     ///     Shifts the filter's weights along the time axis by <paramref name="samples"/>,
     ///     treating absent taps as zero.
     /// </summary>
     public void ShiftResponse(int samples)
     {
          if (samples == 0) return;
          var shifted = new float[_taps];
          for (var i = 0; i < _taps; i++)
          {
               // A positive shift moves the response earlier, toward lower tap indices; taps
               // shifted in from outside are zero.
               var source = i + samples;
               if (source >= 0 && source < _taps) shifted[i] = _weights[source];
          }
          _weights = shifted;
     }

     internal void ClearHistory()
     {
          // Zero both copies, not just the cursor, so no earlier reference leaks into the next call.
          Array.Clear(_history, 0, _history.Length);
          _cursor = 0;
     }

     /// <summary>Restarts the ERLE measurement while keeping the adapted weights, so convergence and measurement can be separated.</summary>
     public void ResetMeasurement()
     {
          _echoEnergy = 0;
          _residualEnergy = 0;
     }

     /// <summary>ERLE — how much of the echo's energy the filter removed.</summary>
     public double ErleDb => _residualEnergy > 0 && _echoEnergy > 0
          ? 10 * Math.Log10(_echoEnergy / _residualEnergy)
          : 0;
}
