/*
 * Records and reads back 16-bit mono PCM WAV files. WavWriter streams float samples to a file and
 * rewrites its header as data grows. WavFile builds the 44-byte header, encodes whole buffers, and
 * reads sample ranges back as floats, taking the data length from the file size so a file still
 * being recorded can be read. MonoResampler downmixes interleaved channels and converts the rate
 * to 16 kHz across successive buffers. ReadAs16k uses it for files written at another rate.
 */
using System.Buffers.Binary;

namespace Ixletec.Audio;

public sealed class WavWriter : IDisposable
{
    private readonly FileStream _stream;
    private readonly int _sampleRate;
    private long _dataBytes;
    public string Path { get; }
    /// <summary>
    /// The five-second header refresh is timed from construction.
    /// </summary>
    private DateTime _lastHeader = DateTime.UtcNow;
    private readonly object _gate = new();

    public WavWriter(string path, int sampleRate = 16_000)
    {
        Path = path;
        _sampleRate = sampleRate;
        // The file is created or truncated. FileShare.Read lets the readers below open it while
        // recording goes on.
        _stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 65_536);
        WriteHeader();
    }

    /// <summary>
    /// Each sample takes two bytes.
    /// </summary>
    public long SamplesWritten { get { lock (_gate) return _dataBytes / 2; } }

    public void Write(ReadOnlySpan<float> samples)
    {
        if (samples.IsEmpty) return;
        // Conversion happens outside the lock, so only the file write is serialised.
        var bytes = new byte[samples.Length * 2];
        for (var index = 0; index < samples.Length; index++)
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(index * 2), (short)(Math.Clamp(samples[index], -1f, 1f) * 32767));
        lock (_gate)
        {
            _stream.Write(bytes);
            _dataBytes += bytes.Length;
            if (DateTime.UtcNow - _lastHeader > TimeSpan.FromSeconds(5))
            {
                // Refresh the header every five seconds so a file cut off mid-recording still
                // carries valid sizes.
                _lastHeader = DateTime.UtcNow;
                WriteHeader(); _stream.Flush();
            }
        }
    }

    private void WriteHeader()
    {
        var position = _stream.Position;
        _stream.Position = 0;
        _stream.Write(WavFile.Header(_sampleRate, _dataBytes));
        // The stream returns to where writing left off. At construction that position is 0, so the
        // Max moves it past the header to 44.
        _stream.Position = Math.Max(position, 44);
    }

    public void Dispose()
    {
        // The final header carries the exact data size before the file is flushed to disk and
        // closed.
        lock (_gate) { WriteHeader(); _stream.Flush(flushToDisk: true); _stream.Dispose(); }
    }
}

public static class WavFile
{
    public static byte[] Header(int sampleRate, long dataBytes)
    {
        var header = new byte[44];
        "RIFF"u8.CopyTo(header);
        // The RIFF size is the data plus the 36 header bytes after this field, clamped to what 32
        // bits hold.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), (uint)Math.Min(uint.MaxValue, 36 + dataBytes));
        "WAVEfmt "u8.CopyTo(header.AsSpan(8));
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), 16);
        // Format 1 is PCM, followed by one channel.
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(20), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(22), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(24), (uint)sampleRate);
        // The byte rate is rate × 2 and the block align is 2, both matching one 16-bit channel.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(28), (uint)(sampleRate * 2));
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(32), 2);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(34), 16);
        "data"u8.CopyTo(header.AsSpan(36));
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(40), (uint)Math.Min(uint.MaxValue, dataBytes));
        return header;
    }

    public static byte[] Encode(ReadOnlySpan<float> samples, int sampleRate = 16_000)
    {
        var bytes = new byte[44 + samples.Length * 2];
        Header(sampleRate, (long)samples.Length * 2).CopyTo(bytes);
        for (var index = 0; index < samples.Length; index++)
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(44 + index * 2), (short)(Math.Clamp(samples[index], -1f, 1f) * 32767));
        return bytes;
    }

    public static float[] ReadRange(string path, double start, double duration)
    {
        // The shared access lets a file be read while a WavWriter is still writing it, or while it
        // is being deleted.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        var header = new byte[44];
        if (stream.Read(header, 0, 44) < 44) return [];
        // The rate comes from the header at offset 24. A missing or non-positive rate falls back
        // to 16000.
        var rate = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(24));
        if (rate <= 0) rate = 16_000;
        var availableSamples = (stream.Length - 44) / 2;
        // For a start of 2.5 s at 16000 Hz, begin is sample 40000, clamped to the samples present.
        var begin = (long)Math.Min(availableSamples, Math.Min(start * rate, availableSamples));
        // The count is capped at int.MaxValue / 4, so count × 2 bytes still fits in an int.
        // ReadAll's double.MaxValue duration therefore reads to the end of the file.
        var count = (int)Math.Max(0, Math.Min(availableSamples - begin, Math.Min(duration * rate, int.MaxValue / 4)));
        stream.Position = 44 + begin * 2;
        var bytes = new byte[count * 2];
        var got = 0;
        // A single Read may return fewer bytes than asked, so reading loops until the buffer is
        // full or the stream ends.
        while (got < bytes.Length)
        {
            var read = stream.Read(bytes, got, bytes.Length - got);
            if (read == 0) break;
            got += read;
        }
        var result = new float[got / 2];
        // Dividing by 32768 maps the samples onto [-1, 32767/32768].
        for (var index = 0; index < result.Length; index++) result[index] = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(index * 2)) / 32768f;
        return result;
    }

    public static float[] ReadAll(string path) => ReadRange(path, 0, double.MaxValue);

    /// <summary>Read a WAV as 16 kHz mono, resampling when the file was written at another rate.</summary>
    public static float[] ReadAs16k(string path)
    {
        var rate = SampleRateOf(path);
        var samples = ReadAll(path);
        return rate == 16_000 ? samples : new MonoResampler(rate, 1).Process(samples);
    }

    public static int SampleRateOf(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        var header = new byte[28];
        // A file shorter than 28 bytes is taken as 16 kHz.
        return stream.Read(header, 0, 28) == 28 ? BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(24)) : 16_000;
    }

    public static double DurationSeconds(string path)
    {
        try
        {
            // The duration assumes 16 kHz, 16-bit mono whatever the header says. An IOException,
            // such as a missing file, yields 0.
            return Math.Max(0, new FileInfo(path).Length - 44) / 2d / 16_000d;
        }
        catch (IOException) { return 0; }
    }
}

/// <summary>Streaming interleaved float -> 16 kHz mono resampler. It keeps its position and last
/// sample across buffer boundaries so a stream delivered in pieces resamples continuously.</summary>
public sealed class MonoResampler
{
    private readonly int _inputRate, _channels;
    /// <summary>
    /// Step is the number of input samples per output sample; for example, 48000 Hz gives 3.
    /// </summary>
    private readonly double _step;
    /// <summary>
    /// This is the fractional input index of the next output sample, counted from the start of the
    /// current buffer.
    /// </summary>
    private double _position;
    private float _previous;

    public MonoResampler(int inputRate, int channels, int outputRate = 16_000)
    {
        _inputRate = inputRate; _channels = Math.Max(1, channels); _step = (double)inputRate / outputRate;
    }

    public float[] Process(ReadOnlySpan<float> interleaved)
    {
        var frames = interleaved.Length / _channels;
        if (frames == 0) return [];
        var mono = new float[frames];
        for (var index = 0; index < frames; index++)
        {
            // Average the channels in float.
            var sum = 0f;
            for (var channel = 0; channel < _channels; channel++) sum += interleaved[index * _channels + channel];
            mono[index] = sum / _channels;
        }
        if (_inputRate == 16_000) return mono;

        // Moving average over the span each output sample covers, to limit aliasing before the
        // samples are picked.
        var boxCount = Math.Max(1, (int)Math.Round(_step));
        if (boxCount > 1)
        {
            var filtered = new float[frames];
            float sum = 0;
            for (var index = 0; index < frames; index++)
            {
                sum += mono[index];
                if (index >= boxCount) sum -= mono[index - boxCount];
                // The running sum starts afresh in each call, so the first boxCount - 1 outputs
                // average only the samples seen so far.
                filtered[index] = sum / Math.Min(index + 1, boxCount);
            }
            mono = filtered;
        }

        var output = new List<float>((int)(frames / _step) + 2);
        while (_position < frames)
        {
            var index = (int)_position;
            var fraction = (float)(_position - index);
            // Interpolation runs between the sample before index and index itself. At index 0 it
            // uses the last sample of the previous buffer; a position of 0.5 there lands halfway
            // between _previous and mono[0].
            var left = index > 0 ? mono[index - 1] : _previous;
            var right = mono[index];
            output.Add(left + (right - left) * fraction);
            _position += _step;
        }
        // The remainder carries into the next buffer. With 1000 frames and a step of 3, outputs
        // fall at 0, 3, …, 999 (334 samples), the position reaches 1002, and the next buffer
        // begins at 2.
        _position -= frames;
        _previous = mono[^1];
        return output.ToArray();
    }
}
