/*
 * Computes an in-place complex discrete Fourier transform over separate real and imaginary float
 * arrays whose length is a power of two. Transform and Inverse both call Run. Run reorders the
 * samples by bit-reversed index and then merges butterflies of doubling length. Inverse flips the
 * twiddle sign and divides every element by N, so Inverse after Transform gives back the input up
 * to float rounding.
 */
using System.Numerics;

namespace Ixletec.Audio;

/// Radix-2 in-place FFT over parallel real/imaginary arrays. The length must be a power of two.
internal static class Fft
{
    public static void Transform(float[] re, float[] im) => Run(re, im, inverse: false);

    /// Inverse transform, scaled by 1/N.
    public static void Inverse(float[] re, float[] im)
    {
        Run(re, im, inverse: true);
        float scale = 1f / re.Length;
        for (int i = 0; i < re.Length; i++)
        {
            re[i] *= scale;
            im[i] *= scale;
        }
    }

    private static void Run(float[] re, float[] im, bool inverse)
    {
        int size = re.Length;
        // Bit-reversal first so each butterfly pass lands in order.
        for (int i = 1, j = 0; i < size; i++)
        {
            // j holds the bit reverse of i and is advanced by adding one from the top bit down:
            // set bits are cleared while the carry runs, then the first clear bit is set. For size
            // 8, i = 1, 2, 3 give j = 4, 2, 6.
            int bit = size >> 1;
            for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
            j ^= bit;
            // Swapping only when i < j exchanges each pair once, and leaves self-reversed indices
            // alone.
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        for (int length = 2; length <= size; length <<= 1)
        {
            // The forward transform rotates by -2π/length and the inverse by +2π/length.
            double angle = (inverse ? 2 : -2) * Math.PI / length;
            float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
            for (int start = 0; start < size; start += length)
            {
                float w_re = 1f, w_im = 0f;
                for (int k = 0; k < length / 2; k++)
                {
                    int a = start + k, b = a + length / 2;
                    float t_re = re[b] * w_re - im[b] * w_im;
                    float t_im = re[b] * w_im + im[b] * w_re;
                    // b is written before a, because both updates need the old re[a] and im[a].
                    re[b] = re[a] - t_re; im[b] = im[a] - t_im;
                    re[a] = re[a] + t_re; im[a] = im[a] + t_im;
                    float next = w_re * cos - w_im * sin;
                    w_im = w_re * sin + w_im * cos;
                    w_re = next;
                }
            }
        }
    }
}
