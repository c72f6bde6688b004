using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wasapi.CoreAudioApi.Interfaces;
using NAudio.Wave;
using Ixletec.Audio;
using Ixletec.Core;

namespace Ixletec.Windows;

/// <summary>
/// Records what one application plays — the other side of a call — resampled to the 16 kHz
/// mono the recogniser works in, the way <see cref="MicRecorder"/> streams the microphone.
///
/// <para>Windows records a single process tree through process loopback. Where it cannot, the
/// tap records everything the default output plays instead, and says so in
/// <see cref="CapturesEverything"/>.</para>
/// </summary>
public sealed class ProcessAudioTap
{
    private readonly CaptureMeter _meter = new();
    private readonly SilenceFiller _filler = new(MicRecorder.SampleRate);
    private readonly object _gate = new();
    private MonoResampler? _resampler;
    private WavWriter? _writer;
    private TestAudioFeed? _feed;
    private WasapiLoopbackCapture? _loopback;
    private Thread? _thread;
    private volatile bool _stopping;
    private Timer? _gaps;
    private double _sessionStart;
    /// <summary>Negative means no sample has arrived since the last Start.</summary>
    private double _firstSampleAt = -1;
    private DateTime _startedAt;

    /// <summary>Raised when the capture stops of its own accord.</summary>
    public event Action<Exception>? Failed;

    /// <summary>Called with every block of 16 kHz mono samples as it arrives.</summary>
    public Action<float[]>? OnSamples { get; set; }

    /// <summary>Where every block of samples is also appended, when set.</summary>
    public AudioRingBuffer? Ring { get; set; }

    /// <summary>What went wrong with the recording, if anything did.</summary>
    public Exception? RecordingError { get; private set; }

    /// <summary>Whether everything the PC plays is recorded, because Windows could not record
    /// the one application.</summary>
    public bool CapturesEverything { get; private set; }

    public float CurrentLevel => _meter.Level;

    /// <summary>How many samples have been recorded since Start.</summary>
    public long FrameCount => _meter.Frames;

    /// <summary>How far into the session the first sample was heard.</summary>
    public double StartOffset => _firstSampleAt < 0 ? 0 : _firstSampleAt - _sessionStart;

    /// <summary>Starts recording <paramref name="pid"/> and its child processes into
    /// <paramref name="wavPath"/>, with <paramref name="sessionClock"/> the
    /// <see cref="MicRecorder.Clock"/> reading the session began at. Throws when nothing can be
    /// recorded.</summary>
    public void Start(int pid, string appName, double sessionClock, string wavPath)
    {
        _sessionStart = sessionClock;
        _firstSampleAt = -1;
        RecordingError = null;
        CapturesEverything = false;
        _meter.Reset();
        _startedAt = DateTime.UtcNow;
        // The writer is created first, so the first delivered block already has a file to go to.
        _writer = new WavWriter(wavPath, 16000);
        try
        {
            _feed = TestAudioFeed.FromEnvironment(TestAudioFeed.CallAudioVariable, DeliverSamples);
            if (_feed is not null) { _feed.Start(); return; }
            // Loopback delivers nothing while nothing plays; the gaps are filled with silence so
            // the file stays in step with the microphone.
            _filler.Start(sessionClock);
            try
            {
                TapProcess((uint)pid);
                Log.File($"call audio: recording {appName} (process {pid}) alone");
            }
            catch (Exception found)
            {
                Log.File($"call audio: {appName} cannot be recorded alone ({found.Message}); recording everything played");
                TapEverything();
            }
            _gaps = new Timer(_ => FillGaps(), null, 250, 250);
        }
        catch
        {
            _writer.Dispose();
            _writer = null;
            throw;
        }
    }

    /// <summary>Stops and yields the file the audio was written to. A failure to finish the
    /// file is kept in <see cref="RecordingError"/>.</summary>
    public string? Stop()
    {
        _gaps?.Dispose();
        _gaps = null;
        _filler.Stop();
        _feed?.Dispose();
        _feed = null;
        _stopping = true;
        // Bounded like MicRecorder's stop, so a capture thread stuck in a callback cannot hang the caller.
        _thread?.Join(TimeSpan.FromSeconds(2));
        _thread = null;
        _loopback?.Dispose();
        _loopback = null;
        string? path = _writer?.Path;
        lock (_gate)
        {
            try { _writer?.Dispose(); }
            catch (Exception found) { RecordingError = found; }
            _writer = null;
        }
        return path;
    }

    /// <summary>Whether a running recording has heard nothing at all
    /// <paramref name="seconds"/> after it started.</summary>
    public bool IsSilent(double seconds)
        => _writer is not null && !_meter.HeardAnything && (DateTime.UtcNow - _startedAt).TotalSeconds >= seconds;

    /// <summary>Records everything the default output plays (system-wide loopback).</summary>
    private void TapEverything()
    {
        WasapiLoopbackCapture loopback = new();
        WaveFormat format = loopback.WaveFormat;
        _resampler = new MonoResampler(format.SampleRate, format.Channels, 16000);
        loopback.DataAvailable += (_, e) => Deliver(e.Buffer, e.BytesRecorded, format);
        loopback.RecordingStopped += (_, e) => { if (e.Exception is not null) Lose(e.Exception); };
        try { loopback.StartRecording(); }
        catch { loopback.Dispose(); throw; }
        _loopback = loopback;
        CapturesEverything = true;
    }

    /// <summary>Records one process tree on a thread of its own, and returns once it records.</summary>
    private void TapProcess(uint pid)
    {
        // Any format will do: the audio engine converts what the process plays into it.
        WaveFormat format = new(48000, 16, 2);
        _resampler = new MonoResampler(format.SampleRate, format.Channels, 16000);
        TaskCompletionSource started = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _stopping = false;
        Thread thread = new(() => Pump(pid, format, started)) { IsBackground = true, Name = "Ixletec call audio" };
        thread.Start();
        try { started.Task.WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult(); }
        catch
        {
            // A thread still starting up ends as soon as it sees this.
            _stopping = true;
            throw;
        }
        _thread = thread;
    }

    private void Pump(uint pid, WaveFormat format, TaskCompletionSource started)
    {
        AudioClient client;
        AudioCaptureClient reader;
        using AutoResetEvent ready = new(false);
        try
        {
            client = Activate(pid);
            client.Initialize(AudioClientShareMode.Shared,
                AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback
                | AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality,
                1_000_000, 0, format, Guid.Empty);   // a 100 ms buffer, in 100 ns units
            client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle());
            reader = client.AudioCaptureClient;
            client.Start();
        }
        catch (Exception found)
        {
            started.SetException(found);
            return;
        }
        started.SetResult();

        byte[] buffer = [];
        try
        {
            while (!_stopping)
            {
                if (!ready.WaitOne(100)) continue;
                while (reader.GetNextPacketSize() > 0)
                {
                    nint data = reader.GetBuffer(out int frames, out AudioClientBufferFlags flags);
                    int bytes = frames * format.BlockAlign;
                    if (buffer.Length < bytes) buffer = new byte[bytes];
                    if ((flags & AudioClientBufferFlags.Silent) != 0) Array.Clear(buffer, 0, bytes);
                    else Marshal.Copy(data, buffer, 0, bytes);
                    reader.ReleaseBuffer(frames);
                    Deliver(buffer, bytes, format);
                }
            }
            client.Stop();
        }
        catch (Exception found) { Lose(found); }
        finally { client.Dispose(); }
    }

    private void Lose(Exception error)
    {
        Log.File("call audio capture lost: " + error.Message);
        RecordingError = error;
        Failed?.Invoke(error);
    }

    private void Deliver(byte[] buffer, int bytes, WaveFormat format)
    {
        if (bytes <= 0 || _resampler is null) return;
        DeliverSamples(_resampler.Process(Pcm.ToFloat(buffer, bytes, format)));
    }

    private void FillGaps()
    {
        lock (_gate)
        {
            long missing = _filler.Missing(MicRecorder.Clock);
            if (missing > 0) DeliverSamples(new float[missing]);
        }
    }

    private void DeliverSamples(float[] samples)
    {
        if (samples.Length == 0) return;
        // The capture thread and the gap timer both deliver; one at a time keeps the file in order.
        lock (_gate)
        {
            // The first sample's time is taken back by the block's length.
            if (_firstSampleAt < 0) _firstSampleAt = MicRecorder.Clock - samples.Length / MicRecorder.SampleRate;
            _filler.Delivered(samples.Length);
            _meter.Add(samples);
            try { _writer?.Write(samples); }
            catch (Exception found) { RecordingError ??= found; }
            Ring?.Append(samples);
            OnSamples?.Invoke(samples);
        }
    }

    /// <summary>Asks Windows for an audio client that captures <paramref name="pid"/> and its
    /// children (ActivateAudioInterfaceAsync with AUDIOCLIENT_ACTIVATION_PARAMS), and waits for it.</summary>
    private static AudioClient Activate(uint pid)
    {
        // AUDIOCLIENT_ACTIVATION_PARAMS: PROCESS_LOOPBACK (1), the process, INCLUDE_TARGET_PROCESS_TREE (0)
        nint parameters = Marshal.AllocHGlobal(12);
        nint variant = Marshal.AllocHGlobal(Marshal.SizeOf<BlobVariant>());
        try
        {
            Marshal.WriteInt32(parameters, 0, 1);
            Marshal.WriteInt32(parameters, 4, (int)pid);
            Marshal.WriteInt32(parameters, 8, 0);
            Marshal.StructureToPtr(new BlobVariant { vt = 65, size = 12, data = parameters }, variant, false);   // VT_BLOB
            Completion completion = new();
            ActivateAudioInterfaceAsync("VAD\\Process_Loopback", typeof(IAudioClient).GUID, variant, completion, out _);
            return new AudioClient(completion.Client.Task.WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult());
        }
        finally
        {
            Marshal.FreeHGlobal(variant);
            Marshal.FreeHGlobal(parameters);
        }
    }

    /// <summary>A PROPVARIANT holding a BLOB.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BlobVariant
    {
        public ushort vt, reserved1, reserved2, reserved3;
        public int size;
        public nint data;
    }

    /// <summary>Receives the activated client. It is agile, so Windows may call it from any thread.</summary>
    private sealed class Completion : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public TaskCompletionSource<IAudioClient> Client { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
        {
            operation.GetActivateResult(out int result, out object client);
            if (result < 0) Client.SetException(Marshal.GetExceptionForHR(result)!);
            else Client.SetResult((IAudioClient)client);
        }
    }

    [ComImport, Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject { }

    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    private static extern void ActivateAudioInterfaceAsync([MarshalAs(UnmanagedType.LPWStr)] string path,
        [MarshalAs(UnmanagedType.LPStruct)] Guid iid, nint parameters,
        IActivateAudioInterfaceCompletionHandler completion, out IActivateAudioInterfaceAsyncOperation operation);
}
