/*
 * Turns a captured byte buffer into float samples, picking the conversion from the format's
 * encoding and bit depth; channels stay interleaved as captured, and unsupported depths yield an
 * empty array.
 */
using System;
using NAudio.Dmo;
using NAudio.Wave;

namespace Ixletec.Windows;

/// <summary>Turns captured bytes into float samples, whatever the device's sample format.</summary>
public static class Pcm
{
    public static float[] ToFloat(byte[] buffer, int bytes, WaveFormat format)
    {
        var encoding = format.Encoding;
        // An extensible format names its real encoding in its subformat: the float subformat is
        // read as IEEE float, any other as integer PCM.
        if (encoding == WaveFormatEncoding.Extensible && format is WaveFormatExtensible extensible)
            encoding = extensible.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT
                ? WaveFormatEncoding.IeeeFloat
                : WaveFormatEncoding.Pcm;

        if (encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
        {
            // Integer division drops a trailing partial sample; the bytes are already floats, so
            // they are copied without scaling.
            var floats = new float[bytes / 4];
            Buffer.BlockCopy(buffer, 0, floats, 0, floats.Length * 4);
            return floats;
        }

        switch (format.BitsPerSample)
        {
            case 16:
            {
                // Dividing by 32768 maps -32768..32767 to -1 up to just under 1, e.g. 16384
                // becomes 0.5.
                var samples = new float[bytes / 2];
                for (var i = 0; i < samples.Length; i++)
                    samples[i] = BitConverter.ToInt16(buffer, i * 2) / 32768f;
                return samples;
            }
            case 24:
            {
                var samples = new float[bytes / 3];
                for (var i = 0; i < samples.Length; i++)
                {
                    // Little-endian bytes; casting the top byte to sbyte carries the sign, so
                    // bytes 00 00 80 give -8388608, which scales to -1.
                    var value = buffer[i * 3] | buffer[i * 3 + 1] << 8 | (sbyte)buffer[i * 3 + 2] << 16;
                    samples[i] = value / 8388608f;
                }
                return samples;
            }
            case 32:
            {
                var samples = new float[bytes / 4];
                for (var i = 0; i < samples.Length; i++)
                    samples[i] = BitConverter.ToInt32(buffer, i * 4) / 2147483648f;
                return samples;
            }
            default:
                return [];
        }
    }
}
