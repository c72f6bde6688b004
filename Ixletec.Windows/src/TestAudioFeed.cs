using Ixletec.Audio;
using Ixletec.Core;

namespace Ixletec.Windows;

/// <summary>Plays a WAV file in place of a capture device, so recording and dictation
/// can be exercised on a machine without audio hardware.
///
/// <para>Delivers ~50 ms blocks at the real pace, and once the file is spent,
/// continues with silence — just as a real microphone does.</para></summary>
public sealed class TestAudioFeed : IDisposable
{
    public const string MicrophoneVariable = "IXLETEC_TEST_MICROPHONE";
    public const string CallAudioVariable = "IXLETEC_TEST_CALL_AUDIO";

    /// <summary>True when the variable names a file that exists.</summary>
    public static bool IsActive(string variable)
    {
        string? path = Environment.GetEnvironmentVariable(variable);
        // Unlike FromEnvironment, a whitespace-only value passes this length check, but
        // File.Exists then decides.
        return path is { Length: > 0 } && File.Exists(path);
    }

    /// <summary>The feed for one variable, or null when it is not set to a file that exists.</summary>
    public static TestAudioFeed? FromEnvironment(string variable, Action<float[]> deliver)
    {
        string? path = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        Log.File($"{variable}: playing {path} in place of a capture device");
        // The file is read and converted to 16 kHz here, matching the rate Run assumes.
        return new TestAudioFeed(WavFile.ReadAs16k(path), deliver, $"Test recording ({Path.GetFileName(path)})");
    }

    private const int BlockMs = 50;   // the real capture thread's pace

    private readonly float[] _samples;
    private readonly Action<float[]> _deliver;
    private readonly CancellationTokenSource _stop = new();
    private Thread? _thread;
    public string Name { get; }

    private TestAudioFeed(float[] samples, Action<float[]> deliver, string name)
    {
        _samples = samples;
        _deliver = deliver;
        Name = name;
    }

    public void Start()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "Ixletec test audio" };
        _thread.Start();
    }

    private void Run()
    {
        // 16000 × 50 / 1000 = 800 samples per block.
        int block = 16000 * BlockMs / 1000;
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        long delivered = 0;

        while (!_stop.IsCancellationRequested)
        {
            // After 1234 ms, 19744 samples are due; a block goes out only once all 800 of its
            // samples are due, so any shortfall carries over instead of drifting.
            long due = clock.ElapsedMilliseconds * 16000 / 1000;   // sample-accurate, not block-quantised
            // After a stall, this loop sends every overdue block at once to catch up with the
            // clock.
            while (delivered + block <= due)
            {
                float[] chunk = new float[block];
                // Once delivered passes the end of the file, the chunk stays zeroed, which gives
                // the silence.
                if (delivered < _samples.Length)
                    Array.Copy(_samples, delivered, chunk, 0, (int)Math.Min(block, _samples.Length - delivered));
                _deliver(chunk);
                delivered += block;
            }
            // Waiting on the token's handle wakes at once on Dispose instead of sleeping out the
            // 25 ms.
            _stop.Token.WaitHandle.WaitOne(25);
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // The join waits at most one second, so Dispose returns even if a deliver callback hangs.
        _thread?.Join(1000);
    }
}
