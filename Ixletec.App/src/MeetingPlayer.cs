using System.IO;
using Ixletec.Core;
using Ixletec.Audio;

namespace Ixletec.App;

/// <summary>Plays a recording back: pause, go back or forward, change speed, and optionally jump
/// over silence. The tracks are mixed for playback only, and the mix is rebuilt only when a
/// recording has changed.</summary>
public sealed class MeetingPlayer : IDisposable
{
    private readonly string _id;
    private readonly System.Windows.Media.MediaPlayer _player = new();
    /// <summary>
    /// The silence check and the Changed notification run on this tick, so 80 ms is how often the
    /// transport refreshes while playing.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(80) };
    private string? _file;
    /// <summary>
    /// Kept after completion, so a second play press awaits the same mix instead of starting
    /// another one.
    /// </summary>
    private Task<string?>? _preparing;
    /// <summary>
    /// Used only until the media has reported its own length, so seeking can be clamped before
    /// anything is opened.
    /// </summary>
    private double _fallbackDuration;
    private double _speed = 1.0;
    /// <summary>
    /// A seek made before a file is open; applied and cleared by the next play.
    /// </summary>
    private double? _pending;

    public event Action? Changed;

    public bool Playing { get; private set; }
    public bool Preparing => _preparing != null && !_preparing.IsCompleted;

    /// <summary>The transcript's segments, used to find the silent stretches.</summary>
    public IReadOnlyList<AttributedSegment> Segments { get; set; } = Array.Empty<AttributedSegment>();
    public double Position => _player.Position.TotalSeconds;
    /// <summary>What the transport shows: the point a click asked for while nothing has been
    /// opened yet, so positioning works even before the first press of play.</summary>
    public double Time => _pending ?? Position;
    public double Speed { get => _speed; set { _speed = value; _player.SpeedRatio = value; Changed?.Invoke(); } }
    public bool SkipsSilence { get; set; }
    /// <summary>True once playback has actually been started.</summary>
    public bool Started { get; private set; }

    public double Duration => _player.NaturalDuration.HasTimeSpan ? _player.NaturalDuration.TimeSpan.TotalSeconds : _fallbackDuration;

    public MeetingPlayer(string meetingId, double duration = 0)
    {
        _id = meetingId;
        _fallbackDuration = duration;
        // Stopped whenever playback pauses or ends, so no jump is made while paused.
        _timer.Tick += (_, __) =>
        {
            // While playing with silence skipping on, a silent stretch is jumped over.
            if (SkipsSilence && Playing && MeetingPlayback.SilenceJump(Position, Segments, 1.5, 0.3) is { } to)
                _player.Position = TimeSpan.FromSeconds(to);

            // Raised on every tick, not only after a jump, so the shown position follows playback.
            Changed?.Invoke();
        };
        // Reaching the end counts as a pause: Playing turns false and the next play starts from
        // where the player now stands.
        _player.MediaEnded += (_, __) => { Playing = false; _timer.Stop(); Changed?.Invoke(); };
    }

    public static bool HasRecording(string meetingId)
    {
        var dir = Path.Combine(Paths.Recordings, meetingId);
        return File.Exists(Path.Combine(dir, "local.wav")) || File.Exists(Path.Combine(dir, "remote.wav"));
    }

    public async Task PlayAsync(double? from = null)
    {
        // The mix is prepared and opened only on the first play; later plays reuse the opened
        // file.
        if (_file == null)
        {
            // Built in the background, at most once.
            _preparing ??= Task.Run(() => Mix(_id));
            Changed?.Invoke();
            _file = await _preparing;

            // A failed mix leaves _file null and _preparing completed with null, so later plays
            // get the same null without retrying.
            if (_file == null) { Changed?.Invoke(); return; }
            _player.Open(new Uri(_file));
        }

        // An explicit start point wins over a pending seek; a negative one is treated as zero.
        if ((from ?? _pending) is { } to) _player.Position = TimeSpan.FromSeconds(Math.Max(0, to));
        _pending = null;
        Started = true;
        // Reapplied on every play, since the speed may have been changed before the media was
        // opened.
        _player.SpeedRatio = _speed;
        _player.Play();
        Playing = true;
        _timer.Start();
        Changed?.Invoke();
    }

    public void Pause()
    {
        _player.Pause();
        Playing = false;
        _timer.Stop();
        Changed?.Invoke();
    }

    public void Skip(double seconds) => Seek(Time + seconds);

    public void Seek(double seconds)
    {
        // The upper bound is the fallback duration until the media is open; with neither known,
        // every seek goes to zero.
        seconds = Math.Clamp(seconds, 0, Math.Max(0, Duration));
        // Nothing is open yet, so the point is remembered and Time reports it.
        if (_file == null) _pending = seconds;
        else _player.Position = TimeSpan.FromSeconds(seconds);
        Changed?.Invoke();
    }

    public void Close()
    {
        Pause();
        // Unlike Pause, this also clears Started.
        Started = false;
        Changed?.Invoke();
    }

    public void Toggle()
    {
        if (Playing) Pause();
        else _ = PlayAsync();
    }

    private static string? Mix(string id)
    {
        try
        {
            var dir = Path.Combine(Paths.Recordings, id);
            var folder = Path.Combine(Paths.Root, "Playback");
            Directory.CreateDirectory(folder);

            // The tracks are brought to a listenable level and stored separately, so the
            // recordings themselves are never rewritten.
            var target = Path.Combine(folder, id + ".level.wav");

            // An earlier mix under a different name is deleted; a failure here must not stop the
            // new mix.
            var old = Path.Combine(folder, id + ".wav");
            if (File.Exists(old))
            {
                try { File.Delete(old); }
                catch { }
            }

            // Order matters: the transcription copy is listed before the plain microphone track,
            // and both are chosen over it below.
            var tracks = new[] { "local-transcription.wav", "local.wav", "remote.wav" }
                .Select(f => Path.Combine(dir, f)).Where(File.Exists).ToList();

            if (tracks.Count == 0) return null;

            // Only build it again when a recording has changed since that last mix.
            if (File.Exists(target) && tracks.All(f => File.GetLastWriteTimeUtc(f) <= File.GetLastWriteTimeUtc(target)))
                return target;

            // The microphone track (the transcription copy when there is one) and the call track
            // are each made louder, then added together.
            var local = tracks.FirstOrDefault(f => f.EndsWith("local-transcription.wav")) ?? tracks.FirstOrDefault(f => f.EndsWith("local.wav"));
            var remote = tracks.FirstOrDefault(f => f.EndsWith("remote.wav"));

            float micGain = 1f, callGain = 1f;
            var mic = local == null ? Array.Empty<float>() : MeetingPlayback.Louder(WavFile.ReadAs16k(local), ref micGain);
            var call = remote == null ? Array.Empty<float>() : MeetingPlayback.Louder(WavFile.ReadAs16k(remote), ref callGain);

            // Tracks of different lengths are padded with silence, so the mix is as long as the
            // longer one.
            var mixed = new float[Math.Max(mic.Length, call.Length)];
            for (int i = 0; i < mixed.Length; i++)
                mixed[i] = MeetingPlayback.Limit((i < mic.Length ? mic[i] : 0f) + (i < call.Length ? call[i] : 0f));

            Log.File($"playback: {id} prepared, microphone x{micGain:0.0}, call x{callGain:0.0}");
            File.WriteAllBytes(target, WavFile.Encode(mixed, 16000));
            return target;
        }
        catch (Exception ex)
        {
            Log.File($"playback: could not prepare {id}: {ex.Message}");
            // Any failure yields null, which the player treats as nothing to play.
            return null;
        }
    }

    public void Dispose() { _timer.Stop(); _player.Close(); }
}
