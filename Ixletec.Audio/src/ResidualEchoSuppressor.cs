using System.Linq;

namespace Ixletec.Audio;

/// <summary>
///     Removes the part of a track's echo that the linear filter left behind.
///     Each frame's spectrum is compared with the spectrum of the filter's echo estimate,
///     and every bin gets the gain sqrt(max(0, e - alpha * p) / e), where e is the residual's
///     power and p the estimate's, clipped below at a floor and smoothed across frames.
///     Input is processed streaming: samples are held until a whole frame is available, so
///     the caller flushes the end with a frame of zeros.
/// </summary>
public sealed class ResidualEchoSuppressor
{
     public const int Frame = 512;
     public const int Hop = 256;
     private const int Bins = Frame / 2 + 1;

     /// <summary>How strongly to subtract what is left: 1 removes all of it, 2 is over-suppression.</summary>
     public float OverSubtraction { get; set; } = 2f;

     /// <summary>The lowest gain any bin is allowed.</summary>
     public float FloorGain { get; set; } = 0.15f;

     /// <summary>Per-bin smoothing so gains do not jump between frames, which is what produces musical noise.</summary>
     private readonly float[] _previousGain = [.. Enumerable.Repeat(1f, Bins)];

     /// <summary>Samples not yet consumed; <see cref="_read"/> is where the next frame starts.</summary>
     private readonly List<float> _pendingError = [];
     private readonly List<float> _pendingEstimate = [];
     private int _read;

     /// <summary>The last <see cref="Hop"/> samples of overlap-add still owed to the next frame.</summary>
     private readonly float[] _tail = new float[Hop];

     /// <summary>Processes a whole block. <c>estimate</c> is the far end's predicted echo for the same samples.</summary>
     public float[] Process(float[] error, float[] estimate)
     {
          if (error.Length != estimate.Length)
               throw new ArgumentException("error and estimate differ in length");

          _pendingError.AddRange(error);
          _pendingEstimate.AddRange(estimate);

          // Compact only once the consumed prefix is large enough that the shifting is
          // amortised; removing from the front on every call would be the same cost.
          if (_read > 65536)
          {
               _pendingError.RemoveRange(0, _read);
               _pendingEstimate.RemoveRange(0, _read);
               _read = 0;
          }

          var output = new List<float>();
          var re = new float[Frame];
          var im = new float[Frame];
          var eRe = new float[Frame];
          var eIm = new float[Frame];

          while (_pendingError.Count - _read >= Frame)
          {
               for (var n = 0; n < Frame; n++)
               {
                    re[n] = _pendingError[_read + n] * Window[n];
                    im[n] = 0;
                    eRe[n] = _pendingEstimate[_read + n] * Window[n];
                    eIm[n] = 0;
               }

               Fft.Transform(re, im);
               Fft.Transform(eRe, eIm);

               for (var k = 0; k < Bins; k++)
               {
                    var powError = re[k] * re[k] + im[k] * im[k];
                    var powEstimate = eRe[k] * eRe[k] + eIm[k] * eIm[k];

                    var target = MathF.Max(0, powError - OverSubtraction * powEstimate);
                    var gain = powError > 0 ? MathF.Sqrt(target / powError) : 1f;
                    // The gain is clipped to [FloorGain, 1], so no bin is fully silenced or
                    // amplified.
                    gain = MathF.Max(FloorGain, MathF.Min(1, gain));

                    // Resynthesis reads each sample from two overlapping frames; a gain jump
                    // between them leaves an audible click at every hop, so the gain is
                    // smoothed per bin across frames.
                    gain = 0.6f * _previousGain[k] + 0.4f * gain;
                    _previousGain[k] = gain;

                    re[k] *= gain;
                    im[k] *= gain;

                    // The mirrored bin gets the same gain, so the inverse stays real.
                    if (k > 0 && k < Hop)
                    {
                         re[Frame - k] *= gain;
                         im[Frame - k] *= gain;
                    }
                }

               Fft.Inverse(re, im);

               // Overlap-add at the hop: take the completed half, keep the other half as
               // the start of the next frame.
               for (var n = 0; n < Hop; n++)
                    output.Add(_tail[n] + re[n] * Window[n]);

               for (var n = 0; n < Hop; n++)
               {
                    var nextFrame = n + Hop;
                    // nextFrame is always at least Hop, so the old tail term is always zero and
                    // the new tail is just the second half of this frame.
                    _tail[n] = (nextFrame < Hop ? _tail[nextFrame] : 0) + re[n + Hop] * Window[n + Hop];
               }

               // The frames overlap by half, so each advances only one hop of the pending input.
               _read += Hop;
          }

          return [.. output];
     }

     private static readonly float[] Window = [.. Enumerable.Range(0, Frame)
          .Select(i => MathF.Sqrt(0.5f * (1 - MathF.Cos(2 * MathF.PI * i / Frame))))];
}
