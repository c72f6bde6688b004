using Ixletec.Core;

namespace Ixletec.Audio;

/// <summary>Reads ranges out of a recording that may still be being written, the memory ring's included.</summary>
/// <remarks>
///     The ring is consulted first because the tail lives only there until the file is
///     flushed; only the portion already flushed can be read from disk. The range read from
///     the file is trimmed or padded to the length asked for.
/// </remarks>
public sealed class AudioWindowSource
{
     private readonly AudioRingBuffer? _ring;
     private readonly string? _file;
     private readonly double _sampleRate;

     public AudioWindowSource(AudioRingBuffer? ring, string? file, double sampleRate = 16_000)
     {
          _ring = ring;
          _file = file;
          _sampleRate = sampleRate;
     }

     /// <summary>The audio between two points in the recording, memory first and the file behind it.</summary>
     public float[] Samples(int startMs, int endMs)
     {
          // An empty or reversed range gives no samples and reads neither source.
          if (endMs <= startMs)
               return [];

          // The ring first: it is the only thing holding the last seconds before the writer flushes.
          var samples = _ring?.Read(startMs, endMs);
          if (samples is not null)
               return samples;

          if (_file is null)
               throw new IOException($"Audio from {startMs}ms to {endMs}ms is neither in memory nor in the recording.");

          // A range the file cannot serve by more than one 50 ms frame is an error; a smaller
          // shortfall is padded with silence, and anything longer is cut to the length asked for.
          var startSample = (int) (startMs / 1000.0 * _sampleRate);
          var wanted = (int) (endMs / 1000.0 * _sampleRate) - startSample;
          // At 16 kHz slack is 800 samples.
          var slack = (int) (_sampleRate / 20); // one 50 ms frame of writer lag leaves the file slightly short

          var fromFile = WavFile.ReadRange(_file, startMs / 1000.0, (endMs - startMs) / 1000.0);
          // For example, wanting 16000 samples, 15300 read from the file is an error, while 15500
          // is padded to 16000.
          if (fromFile.Length < wanted - slack)
               throw new IOException($"Audio from {startMs}ms to {endMs}ms is neither in memory nor in the recording.");
          if (fromFile.Length != wanted)
               Array.Resize(ref fromFile, wanted); // the tail the writer has not flushed is read as silence, not shifted up

          return fromFile;
     }

     /// <summary>How many seconds have been captured since a position.</summary>
     /// <remarks>Bounded by the memory ring, not the file.</remarks>
     public double SecondsBehind(int positionMs)
          => _ring?.SecondsBehind((long) (positionMs / 1000.0 * _sampleRate)) ?? 0;
}

/// <summary>The two tracks' sources for a meeting, keyed by track.</summary>
public sealed class MeetingAudioWindows : IAudioWindowProvider
{
     private readonly Dictionary<AudioTrack, AudioWindowSource> _sources;

     public MeetingAudioWindows(AudioWindowSource microphone, AudioWindowSource? system)
     {
          _sources = new Dictionary<AudioTrack, AudioWindowSource> {[AudioTrack.Microphone] = microphone};
          // Without a system source, asking for that track throws rather than returning silence.
          if (system is not null) _sources[AudioTrack.SystemAudio] = system;
     }

     public float[] Samples(int fromMs, int toMs, AudioTrack source)
          => _sources.TryGetValue(source, out var window)
               ? window.Samples(fromMs, toMs)
               : throw new IOException($"No {source} track in this meeting.");
}
