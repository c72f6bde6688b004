using System.Numerics;
using System.Threading.Tasks;

namespace Ixletec.Audio;

/// <summary>
///     Weighted Prediction Error dereverberation (Nakatani et al. 2010) on a single
///     channel: for each frequency bin, the late reverberation is predicted from delayed
///     earlier frames and subtracted.
/// </summary>
public static class Dereverberation
{
     public const int FrameSize = 512; // 32 ms at 16 kHz
     public const int Hop = FrameSize / 2;
     public const int Taps = 20; // frames of prediction
     public const int Delay = 2; // predict from two frames back, not closer
     public const int Iterations = 3;

     /// <summary>
     ///     Dereverberates <paramref name="samples"/>.
     ///     A recording too short to hold two analysis frames comes back unchanged.
     /// </summary>
     public static float[] Wpe(float[] samples, int taps = Taps, int delay = Delay, int iterations = Iterations, int hop = Hop)
     {
          // Shorter input is returned as the same array, not a copy.
          if (samples.Length < FrameSize * 2) return samples;

          // The analysis window is a square-root Hann. Synthesis windows each frame again and
          // divides by the summed squared window, so the round trip has unity gain.
          var window = new float[FrameSize];
          for (var n = 0; n < FrameSize; n++)
               window[n] = (float) Math.Sqrt(0.5 - 0.5 * Math.Cos(2 * Math.PI * n / FrameSize));

          // Trailing samples past the last whole frame get no frame; the synthesis fallback
          // returns them as they were.
          var frames = (samples.Length - FrameSize) / hop + 1;
          // A real input's spectrum is conjugate-symmetric, so 257 of the 512 bins suffice.
          var bins = FrameSize / 2 + 1;
          var spectra = new Complex[bins, frames];

          // These buffers are shared by analysis and synthesis, which both run outside
          // Parallel.For.
          var re = new float[FrameSize];
          var im = new float[FrameSize];
          for (var frame = 0; frame < frames; frame++)
          {
               for (var n = 0; n < FrameSize; n++)
               {
                    re[n] = samples[frame * hop + n] * window[n];
                    im[n] = 0f;
               }

               Fft.Transform(re, im);
               for (var k = 0; k < bins; k++)
                    spectra[k, frame] = new Complex(re[k], im[k]);
          }

          var dereverberated = new Complex[bins, frames];

          // Frequency bins are independent under the STFT model, so they run in parallel.
          Parallel.For(0, bins, bin =>
          {
               // Each bin works in its own arrays and writes only its own row of dereverberated,
               // so the parallel bins never share state.
               var observed = new double[frames];
               var observedIm = new double[frames];
               var variance = new double[frames];
               var weight = new double[frames];

               for (var frame = 0; frame < frames; frame++)
               {
                    observed[frame] = spectra[bin, frame].Real;
                    observedIm[frame] = spectra[bin, frame].Imaginary;
               }

               // The first iteration weights by the observed power, since there is no estimate
               // yet.
               var estimate = (double[]) observed.Clone();
               var estimateIm = (double[]) observedIm.Clone();

               for (var iter = 0; iter < iterations; iter++)
               {
                    // Speech on this bin is non-stationary with roughly frame-to-frame
                    // correlation, so the variance is smoothed over a three-frame
                    // neighbourhood — that is what keeps the IRLS step meaningful.
                    var total = 0d;
                    for (var frame = 0; frame < frames; frame++)
                    {
                         variance[frame] = estimate[frame] * estimate[frame] + estimateIm[frame] * estimateIm[frame];
                         total += variance[frame];
                    }
                    // The floor, 1e-4 of the mean power but at least 1e-12, keeps a near-silent
                    // frame from receiving an unbounded weight.
                    var floor = Math.Max(total / frames * 1e-4, 1e-12);
                    for (var frame = 0; frame < frames; frame++)
                    {
                         var v = variance[frame];
                         var count = 1;
                         // At the first and last frames only two neighbours exist, so the average
                         // is over two.
                         if (frame > 0)
                         {
                              v += variance[frame - 1];
                              count++;
                         }
                         if (frame < frames - 1)
                         {
                              v += variance[frame + 1];
                              count++;
                         }

                         weight[frame] = 1.0 / Math.Max(v / count, floor);
                    }

                    // The weighted correlation of the delayed history, as real (phi) and
                    // imaginary (gamma) parts, and its correlation with the current frame.
                    var phi = new double[taps, taps];
                    var gamma = new double[taps, taps];
                    var target = new double[taps];
                    var targetIm = new double[taps];

                    // Earlier frames lack a full delayed history; the first used is frame delay +
                    // taps - 1, 21 with the defaults, whose oldest tap is frame 0.
                    for (var frame = delay + taps - 1; frame < frames; frame++)
                    {
                         var w = weight[frame];
                         var er = observed[frame] * w;
                         var ei = observedIm[frame] * w;

                         for (var t1 = 0; t1 < taps; t1++)
                         {
                              var historyFrame = frame - delay - t1;
                              var hr1 = observed[historyFrame];
                              var hi1 = observedIm[historyFrame];

                              target[t1] += hr1 * er + hi1 * ei;
                              targetIm[t1] += hi1 * er - hr1 * ei;

                              var pr1 = hr1 * w;
                              var pi1 = hi1 * w;
                              // Only the upper triangle is accumulated; the lower is filled from
                              // it by conjugation below.
                              for (var t2 = t1; t2 < taps; t2++)
                              {
                                   var historyFrame2 = frame - delay - t2;
                                   phi[t1, t2] += pr1 * observed[historyFrame2] + pi1 * observedIm[historyFrame2];
                                   gamma[t1, t2] += pi1 * observed[historyFrame2] - pr1 * observedIm[historyFrame2];
                              }
                         }
                    }

                    // Phi is Hermitian; its lower half is the conjugate transpose of the upper.
                    var phiComplex = new Complex[taps, taps];
                    var targetComplex = new Complex[taps];
                    var trace = 0d;
                    for (var i = 0; i < taps; i++)
                    {
                         targetComplex[i] = new Complex(target[i], targetIm[i]);
                         trace += phi[i, i];
                         for (var j = i; j < taps; j++)
                         {
                              phiComplex[i, j] = new Complex(phi[i, j], gamma[i, j]);
                              phiComplex[j, i] = new Complex(phi[i, j], -gamma[i, j]);
                         }
                    }

                    // Diagonal loading keeps near-silent low-frequency bins from
                    // producing an arbitrary filter.
                    for (var i = 0; i < taps; i++)
                         phiComplex[i, i] += trace / taps * 1e-3 + 1e-12;

                    // An all-zero matrix gives a zero filter from Solve, so that bin comes back
                    // unchanged.
                    var filter = Solve(phiComplex, targetComplex);

                    var fr = new double[taps];
                    var fi = new double[taps];
                    for (var t = 0; t < taps; t++)
                    {
                         fr[t] = filter[t].Real;
                         fi[t] = filter[t].Imaginary;
                    }

                    // Prediction always uses the observed history, not the estimate, so each
                    // iteration's filter is applied to the same input.
                    for (var frame = 0; frame < frames; frame++)
                    {
                         var pr = 0d;
                         var pi = 0d;
                         for (var t = 0; t < taps; t++)
                         {
                              var history = frame - delay - t;
                              // Early frames use only the taps whose history exists, so frames
                              // before delay are left as observed.
                              if (history < 0) break;
                              pr += fr[t] * observed[history] + fi[t] * observedIm[history];
                              pi += fr[t] * observedIm[history] - fi[t] * observed[history];
                         }
                         estimate[frame] = observed[frame] - pr;
                         estimateIm[frame] = observedIm[frame] - pi;
                    }
               }

               for (var frame = 0; frame < frames; frame++)
                    dereverberated[bin, frame] = new Complex(estimate[frame], estimateIm[frame]);
          });

          // Overlap-add synthesis, normalised by the summed squared window.
          var output = new double[samples.Length];
          var windowSum = new double[samples.Length];

          for (var frame = 0; frame < frames; frame++)
          {
               for (var k = 0; k < bins; k++)
               {
                    re[k] = (float) dereverberated[k, frame].Real;
                    im[k] = (float) dereverberated[k, frame].Imaginary;
               }
               // Hermitian extension; the DC and Nyquist terms stay real.
               for (var k = 1; k < Hop; k++)
               {
                    re[FrameSize - k] = re[k];
                    im[FrameSize - k] = -im[k];
               }

               Fft.Inverse(re, im);

               for (var n = 0; n < FrameSize; n++)
               {
                    // Frames are written in sequence, so overlapping frames accumulate rather than
                    // overwrite.
                    output[frame * hop + n] += re[n] * window[n];
                    windowSum[frame * hop + n] += window[n] * window[n];
               }
          }

          var result = new float[samples.Length];
          for (var n = 0; n < result.Length; n++)
               result[n] = windowSum[n] > 1e-6 ? (float) (output[n] / windowSum[n]) : samples[n];

          return result;
     }

     /// <summary>Gaussian elimination with partial pivoting; the complex matrices here are Taps x Taps.</summary>
     private static Complex[] Solve(Complex[,] matrix, Complex[] rhs)
     {
          var n = rhs.Length;
          var a = (Complex[,]) matrix.Clone();
          var b = (Complex[]) rhs.Clone();

          for (var col = 0; col < n; col++)
          {
               var pivot = col;
               for (var row = col + 1; row < n; row++)
                    if (a[row, col].Magnitude > a[pivot, col].Magnitude)
                         pivot = row;

               // A column with no usable pivot is skipped, and its unknown is set to zero during
               // back substitution.
               if (a[pivot, col].Magnitude < 1e-30)
                    continue;

               if (pivot != col)
               {
                    for (var k = 0; k < n; k++)
                         (a[col, k], a[pivot, k]) = (a[pivot, k], a[col, k]);
                    (b[col], b[pivot]) = (b[pivot], b[col]);
               }

               for (var row = col + 1; row < n; row++)
               {
                    var factor = a[row, col] / a[col, col];
                    for (var k = col; k < n; k++)
                         a[row, k] -= factor * a[col, k];
                    b[row] -= factor * b[col];
               }
          }

          var x = new Complex[n];
          for (var row = n - 1; row >= 0; row--)
          {
               var sum = b[row];
               for (var k = row + 1; k < n; k++)
                    sum -= a[row, k] * x[k];

               // The same 1e-30 test gives zero for skipped columns instead of dividing by a
               // near-zero pivot.
               x[row] = a[row, row].Magnitude < 1e-30 ? Complex.Zero : sum / a[row, row];
          }

          return x;
     }

}
