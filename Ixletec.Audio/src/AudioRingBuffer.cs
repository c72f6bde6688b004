namespace Ixletec.Audio;

/// <summary>A circular buffer of the audio most recently captured, so it can be re-read by position.</summary>
/// <remarks>
///     The buffer is measured in samples of a fixed rate, not in time, because every
///     position handed to it is a sample count.
/// </remarks>
public sealed class AudioRingBuffer
{
     private readonly object _gate = new();
     private readonly float[] _storage;

     /// <summary>The number of <em>samples</em> written over the buffer's whole life, wrapped or not.</summary>
     /// <remarks>
     ///     Count in samples, not in time: every position handed about is a sample index.
     ///     Positions count from zero at the first sample written.
     /// </remarks>
     public long WrittenSamples { get; private set; }

     /// <summary>The number of samples the buffer holds — two positions further apart than this cannot both be read back.</summary>
     public int Capacity { get; }

     /// <summary>The rate of the audio held, in samples per second.</summary>
     public double SampleRate { get; }

     /// <summary>The number of reads for audio that had already been overwritten.</summary>
     public int MissedReads { get; private set; }

     public AudioRingBuffer(double seconds = 60, double sampleRate = 16_000)
     {
          SampleRate = sampleRate;
          // Truncates the product, and holds at least one sample so the modulo below never divides
          // by zero.
          Capacity = Math.Max(1, (int) (seconds * sampleRate));
          _storage = new float[Capacity];
     }

     /// <summary>Adds audio at the current end.</summary>
     public void Append(ReadOnlySpan<float> samples)
     {
          if (samples.IsEmpty)
               return;

          lock (_gate)
          {
               // Keep only what can still fit, so one oversized write cannot overwrite itself.
               var tail = samples.Length > Capacity ? samples[^Capacity..] : samples;
               // Dropped samples still advance the position, so positions stay sample counts. With
               // Capacity 10, WrittenSamples 3 and 25 incoming, the kept 10 start at (3 + 15) % 10
               // = 8.
               var position = (int) ((WrittenSamples + samples.Length - tail.Length) % Capacity);

               var sampleIndex = 0;
               while (sampleIndex < tail.Length)
               {
                    // A write stops at the end of storage and wraps, so at most two copies are
                    // made.
                    var length = Math.Min(tail.Length - sampleIndex, Capacity - position);
                    tail.Slice(sampleIndex, length).CopyTo(_storage.AsSpan(position, length));
                    position = (position + length) % Capacity;
                    sampleIndex += length;
               }

               // The full length counts, including samples dropped for not fitting.
               WrittenSamples += samples.Length;
          }
     }

     /// <summary>The range of positions that still hold audio.</summary>
     public (long Start, long End) AvailableRange
     {
          get
          {
               lock (_gate) return (Start: Math.Max(0, WrittenSamples - Capacity), End: WrittenSamples);
          }
     }

     /// <summary>
     ///     The audio between two positions, or <c>null</c> when any of it has already been
     ///     overwritten or not yet written. That counts as a miss, never a silent shift.
     /// </summary>
     public float[]? Read(long start, int count)
     {
          if (count <= 0 || start < 0)
               return null;

          lock (_gate)
          {
               var oldest = Math.Max(0, WrittenSamples - Capacity);
               // Any part outside the held range makes the whole read a miss; partial results are
               // never returned.
               if (start < oldest || start + count > WrittenSamples)
               {
                    MissedReads++;
                    return null;
               }

               var buffer = new float[count];
               // Position p always lives at p % Capacity, the same mapping Append uses.
               var index = (int) (start % Capacity);
               var written = 0;

               while (written < count)
               {
                    var length = Math.Min(count - written, Capacity - index);
                    _storage.AsSpan(index, length).CopyTo(buffer.AsSpan(written, length));
                    index = (index + length) % Capacity;
                    written += length;
               }

               return buffer;
          }
     }

     /// <summary>As above, but by position in milliseconds.</summary>
     public float[]? Read(int fromMs, int toMs)
     {
          // Each end is truncated on its own, so 0 to 1000 ms at 16 kHz reads samples 0 to 16000,
          // a count of 16000.
          var start = (long) (fromMs / 1000.0 * SampleRate);
          var end = (long) (toMs / 1000.0 * SampleRate);

          return Read(start, (int) (end - start));
     }

     /// <summary>How many seconds have been written since a position.</summary>
     public double SecondsBehind(long position)
     {
          // Positions ahead of what has been written give zero, not a negative time.
          lock (_gate) return Math.Max(0, WrittenSamples - position) / SampleRate;
     }
}
