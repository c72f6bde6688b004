using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using Ixletec.Audio;
using Ixletec.Core;

namespace Ixletec.Windows;

/// <summary>
/// Captures the microphone live and keeps what was heard, resampled to the
/// 16 kHz mono the recogniser works in.
///
/// <para>Opening the device is what costs the time. So where <see cref="KeepWarm"/> is set,
/// the device is opened ahead and kept open between presses, and a press is nothing but
/// turning the stream on.</para>
///
/// <para>A press reports a microphone that cannot be used rather than falling back to
/// another one.</para>
/// </summary>
public sealed class MicRecorder : IDisposable
{
    /// <summary>
    /// Every sample handed on is at this rate, so a block of 800 samples is 50 ms.
    /// </summary>
    public const double SampleRate = 16000d;

    private readonly CaptureMeter _meter = new();
    private readonly List<float> _collected = [];
    private readonly object _gate = new();
    private readonly object _deviceGate = new();
    /// <summary>
    /// Negative means no sample has arrived since the last StartStreaming.
    /// </summary>
    private double _firstSampleAt = -1;

    /// <summary>
    /// A capture stream kept from one press to the next, with what is known about its state.
    /// </summary>
    private sealed class WarmStream(WasapiCapture capture, string deviceId, string name)
    {
        /// <summary>
        /// NAudio opens the device only inside StartRecording; calling its non-public initialiser
        /// lets the device be opened ahead. Either lookup is null when the library does not have
        /// that member, and the code then falls back.
        /// </summary>
        private static readonly System.Reflection.MethodInfo? InitializeMethod =
            typeof(WasapiCapture).GetMethod(
                "InitializeCaptureDevice",
                System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic);
        private static readonly System.Reflection.FieldInfo? ClientField =
            typeof(WasapiCapture).GetField(
                "audioClient",
                System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic);

        public WasapiCapture Capture => capture;
        public string DeviceId => deviceId;
        public string Name => name;
        public WaveFormat Format { get; } = capture.WaveFormat;

        /// <summary>Signalled whenever the capture thread is not running, which is when
        /// the stream may be given back.</summary>
        public ManualResetEventSlim Stopped { get; } = new(initialState: true);

        /// <summary>A microphone that failed is never handed out again.</summary>
        public volatile bool Broken;

        /// <summary>Whether the device has been opened. A stream prepared ahead is not yet.</summary>
        public bool Initialized { get; set; }

        /// <summary>Whether this stream was already open when the current take began. Such a
        /// stream failing before anything arrived is opened again rather than reported.</summary>
        public bool Reused { get; set; }

        public bool Initialize()
        {
            if (Initialized) return true;
            if (InitializeMethod is null) return false;
            try
            {
                InitializeMethod.Invoke(Capture, null);
            }
            catch (System.Reflection.TargetInvocationException found) when (found.InnerException is not null)
            {
                // Rethrows the real device error with its own stack, so callers see the audio
                // failure and not the reflection wrapper.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(found.InnerException);
            }
            Initialized = true;
            return true;
        }

        /// <summary>Hands the stream back to the state it began in, so the next take cannot
        /// open on where and how this one ended.</summary>
        public bool Rewind()
        {
            try
            {
                (ClientField?.GetValue(Capture) as AudioClient)?.Reset();
                return true;
            }
            catch (System.Exception found)
            {
                Log.File("microphone could not be handed back: " + found.Message);
                return false;
            }
        }
    }

    /// <summary>Tells when a capture endpoint changes: one removed or changed state, the
    /// default communications microphone moved, or a device's format changed.</summary>
    private sealed class EndpointWatcher(Action<string?> changed) : IMMNotificationClient, IDisposable
    {
        private static readonly Guid DeviceFormat = new("f19f064d-082c-4e27-bc73-6882a1bb8e4c");
        private MMDeviceEnumerator? _enumerator;

        public void Register()
        {
            _enumerator = new MMDeviceEnumerator();
            _enumerator.RegisterEndpointNotificationCallback(this);
        }

        public void OnDeviceStateChanged(string deviceId, DeviceState newState) => changed(deviceId);

        public void OnDeviceAdded(string pwstrDeviceId) { }

        public void OnDeviceRemoved(string deviceId) => changed(deviceId);

        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            // Only the default communications capture device matters; a null id marks the kept
            // stream stale whatever device it holds.
            if (flow == DataFlow.Capture && role == Role.Communications)
                changed(null);
        }

        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
        {
            if (key.formatId == DeviceFormat)
                changed(pwstrDeviceId);
        }

        public void Dispose()
        {
            try { _enumerator?.UnregisterEndpointNotificationCallback(this); }
            catch (Exception) { }
            _enumerator?.Dispose();
        }
    }

    private WarmStream? _warm;
    private Ixletec.Audio.MonoResampler? _resampler;
    private volatile bool _collect;
    private double _sessionStart;
    private volatile bool _warmStale;
    private volatile bool _deliveredSinceStart;
    private EndpointWatcher? _watcher;
    private WasapiCapture? _capture;
    private TestAudioFeed? _feed;
    private WavWriter? _writer;
    private DateTime _startedAt;

    /// <summary>The microphone the person asked for, by its endpoint ID. Null lets
    /// <see cref="AudioDevices"/> choose.</summary>
    public string? PreferredDeviceId { get; set; }

    /// <summary>Called with every block of 16 kHz mono samples as it arrives.</summary>
    public Action<float[]>? OnSamples { get; set; }

    /// <summary>Where every block of samples is also appended, when set.</summary>
    public AudioRingBuffer? Ring { get; set; }

    /// <summary>What went wrong with the recording, if anything did.</summary>
    public Exception? RecordingError { get; private set; }

    public float CurrentLevel => _meter.Level;

    public double CurrentDuration => _meter.Seconds;

    public bool IsRunning => _capture is not null || _feed is not null;

    /// <summary>How far into the session the first sample was heard.</summary>
    public double StartOffset => _firstSampleAt < 0 ? 0 : _firstSampleAt - _sessionStart;

    /// <summary>The clock sessions and samples are measured against, in seconds.</summary>
    public static double Clock => (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;

    /// <summary>The microphone that is open right now, by name.</summary>
    public string? ActiveDeviceName { get; private set; }

    /// <summary>Keeps the microphone open and quiet between presses, so that a press only has
    /// to start the stream.</summary>
    public bool KeepWarm { get; init; }

    /// <summary>Sets the microphone up now, so that what is spoken a moment later is not lost
    /// to the time the device takes to open.</summary>
    public void Prepare()
    {
        // With a test feed configured no device is ever used, so nothing is opened ahead.
        if (!KeepWarm || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("IXLETEC_TEST_MICROPHONE")))
            return;
        lock (_deviceGate)
        {
            if (_capture is not null || _feed is not null) return;
            try
            {
                WatchEndpoints();
                var watch = System.Diagnostics.Stopwatch.StartNew();
                var device = AudioDevices.CaptureDevice(PreferredDeviceId);
                var kept = _warm;
                // What is kept is safe only while the device is the one that was set up. What
                // changes that while nothing is being dictated is answered by WatchEndpoints.
                if (kept is not null && !_warmStale && !kept.Broken
                    && kept.DeviceId == device.ID && kept.Initialized)
                {
                    // The kept stream is already open on the right device, so there is nothing to
                    // do.
                    return;
                }
                // Initializes the stream now, so that the first press finds it open; NAudio
                // would otherwise open it on the first take.
                var opened = Warm(device);
                if (!opened.Initialize())
                    Log.File("microphone cannot be set up ahead; it opens on the first press");
                else
                    Log.File($"microphone ready: {opened.Name}, set up in {watch.ElapsedMilliseconds} ms");
            }
            catch (System.Exception found)
            {
                // A half-built stream is given back so that the next press builds a fresh one.
                Discard();
                Log.File("microphone could not be set up ahead: " + found.Message);
            }
        }
    }

    public void Start()
    {
        // The buffer is cleared under the same lock the capture thread appends under, so no block
        // from an earlier take slips in.
        lock (_gate) { _collected.Clear(); _collect = true; }
        Begin();
    }

    /// <summary>Stops and yields what was heard.</summary>
    public float[] Stop()
    {
        End();
        // Collection is switched off in the same lock that copies, so no block can land after the
        // copy and then be cleared unseen.
        lock (_gate) { _collect = false; var audio = _collected.ToArray(); _collected.Clear(); return audio; }
    }

    /// <summary>The recording of the coming session, written to <paramref name="path"/>, with
    /// <paramref name="sessionStart"/> the clock reading the session began at.</summary>
    public void StartStreaming(string path, double sessionStart)
    {
        _sessionStart = sessionStart;
        _firstSampleAt = -1;
        RecordingError = null;
        // The writer is created before Begin, so the first delivered block already has a file to
        // go to.
        _writer = new WavWriter(path, 16000);
        Begin();
    }

    /// <summary>Stops and yields the file the audio was written to. A failure to finish the
    /// file is kept in <see cref="RecordingError"/>.</summary>
    public string? StopStreaming()
    {
        End();
        var path = _writer?.Path;
        try { _writer?.Dispose(); }
        catch (System.Exception found) { RecordingError = found; }
        _writer = null;
        return path;
    }

    /// <summary>
    /// Whether a recording has heard nothing at all <paramref name="afterSeconds"/> after it
    /// started — the sign of the device having gone away.
    /// </summary>
    public bool IsDigitallySilent(double afterSeconds)
    {
        // A recording that is not running is never reported silent.
        if (_capture is null && _feed is null) return false;
        // Judged by what the meter heard of the signal.
        if (_writer is not null && !_meter.HeardAnything
            && (DateTime.UtcNow - _startedAt).TotalSeconds >= afterSeconds) return true;
        return false;
    }

    private void Begin()
    {
        lock (_deviceGate)
        {
            if (_capture is not null || _feed is not null) return;
            _meter.Reset();
            var feed = TestAudioFeed.FromEnvironment("IXLETEC_TEST_MICROPHONE", DeliverSamples);
            if (feed is not null)
            {
                ActiveDeviceName = feed.Name;
                _startedAt = DateTime.UtcNow;
                _feed = feed;
                feed.Start();
                return;
            }
            Open();
        }
    }

    private void Open()
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        if (KeepWarm) WatchEndpoints();
        var device = AudioDevices.CaptureDevice(PreferredDeviceId);
        var stream = Warm(device);
        // Read before StartRecording, which leaves the stream open; it records whether this take
        // reused an open stream.
        var wasReady = stream.Initialized;
        ActiveDeviceName = stream.Name;
        _resampler = new Ixletec.Audio.MonoResampler(stream.Format.SampleRate, stream.Format.Channels, 16000);
        _deliveredSinceStart = false;
        // Only a reused stream may be reopened quietly by OnStopped; a fresh one that fails is
        // reported.
        stream.Reused = wasReady;
        // Cleared before starting so that End waits for this take's RecordingStopped and not an
        // earlier one.
        stream.Stopped.Reset();
        try
        {
            stream.Capture.StartRecording();
        }
        catch (System.Exception found)
        {
            Discard();
            throw new InvalidOperationException(
                found.HResult == unchecked((int)0x80070005)
                    ? "Windows blocked the microphone. Allow it under Settings › Privacy & security › Microphone › Let desktop apps access your microphone."
                    : "The microphone could not be started: " + found.Message,
                found);
        }
        stream.Initialized = true;
        _startedAt = DateTime.UtcNow;
        _capture = stream.Capture;
        var format = stream.Format;
        Log.File($"microphone: {stream.Name}, {format.SampleRate} Hz, {format.Channels} ch, {format.Encoding}, {(wasReady ? "was ready" : "set up")}, started in {watch.ElapsedMilliseconds} ms");
    }

    /// <summary>The stream for <paramref name="device"/>: the one kept, while it still fits,
    /// or a new one.</summary>
    private WarmStream Warm(MMDevice device)
    {
        var kept = _warm;
        // Stale or broken streams, or a different device, lead to a new stream being built and the
        // old one given back.
        if (kept is not null && !_warmStale && !kept.Broken && kept.DeviceId == device.ID)
            return kept;
        Discard();
        _warmStale = false;
        var context = SynchronizationContext.Current;
        // Without a synchronisation context NAudio raises its events on the capture thread rather
        // than posting them to whichever thread built the stream, which may not be free when a
        // later press is served.
        if (KeepWarm) SynchronizationContext.SetSynchronizationContext(null);
        WasapiCapture capture;
        try
        {
            // Shared mode with a 50 ms buffer.
            capture = new WasapiCapture(device, true, 50);
        }
        finally
        {
            if (KeepWarm) SynchronizationContext.SetSynchronizationContext(context);
        }
        var warm = new WarmStream(capture, device.ID, device.FriendlyName);
        // The handlers capture this stream's format, so a kept stream keeps resampling from the
        // format it was opened in.
        capture.DataAvailable += (_, e) => Deliver(e.Buffer, e.BytesRecorded, warm.Format);
        capture.RecordingStopped += (_, e) => OnStopped(warm, e.Exception);
        _warm = warm;
        return warm;
    }

    private void OnStopped(WarmStream warm, Exception? error)
    {
        warm.Stopped.Set();
        if (error is null) return;
        Log.File("microphone capture lost: " + error.Message);
        warm.Broken = true;
        // A stream kept from before that failed before anything arrived is set up again.
        if (warm.Reused && !_deliveredSinceStart && _capture == warm.Capture)
        {
            // Run on another thread because Reopen takes the device lock, and End may be holding
            // it while it waits on Stopped.
            Task.Run(() => Reopen(warm));
            return;
        }
        RecordingError = error;
        CaptureLost?.Invoke(error);
    }

    /// <summary>Opens the microphone again in place of a kept stream that was lost, if that
    /// stream is still the one in use. A failure is reported as a lost capture.</summary>
    private void Reopen(WarmStream lost)
    {
        lock (_deviceGate)
        {
            // Someone else has already ended or replaced the capture, so there is nothing to
            // reopen.
            if (_capture != lost.Capture) return;
            // Cleared first so that Open can build a new capture, because Warm drops the broken
            // stream.
            _capture = null;
            try
            {
                Log.File("microphone: the stream kept from before was gone; setting it up again");
                Open();
            }
            catch (Exception found)
            {
                RecordingError = found;
                CaptureLost?.Invoke(found);
            }
        }
    }

    /// <summary>Stops the capture; the kept stream is given back only if it cannot be kept.</summary>
    private void End()
    {
        lock (_deviceGate)
        {
            var feed = _feed;
            _feed = null;
            feed?.Dispose();
            var capture = _capture;
            _capture = null;
            if (capture is null) return;
            try { capture.StopRecording(); }
            catch (Exception) { }
            var warm = _warm;
            // A capture that is not the kept stream is disposed straight away and never reused.
            if (warm is null || warm.Capture != capture)
            {
                capture.Dispose();
                return;
            }
            // The stream is kept only if it stopped within two seconds and rewound cleanly;
            // otherwise it is thrown away so the next press opens afresh.
            if (!KeepWarm || warm.Broken || !warm.Stopped.Wait(TimeSpan.FromSeconds(2)) || !warm.Rewind())
                Discard();
        }
    }

    /// <summary>Gives back the kept stream, if there is one.</summary>
    private void Discard()
    {
        var lost = _warm;
        _warm = null;
        if (lost is null) return;
        try { lost.Capture.Dispose(); }
        catch (System.Exception) { }
    }

    /// <summary>Marks the kept stream stale when its device, or the default microphone, changes,
    /// and sets the microphone up again a second later.</summary>
    private void WatchEndpoints()
    {
        if (_watcher is not null) return;
        _watcher = new EndpointWatcher(id =>
        {
            // A change to a device other than the kept one is ignored; a null id, meaning the
            // default changed, always counts.
            if (id is not null && _warm?.DeviceId != id) return;
            _warmStale = true;
            // The delay lets the endpoint settle before it is opened again; Prepare does nothing
            // if a take is running.
            Task.Delay(1000).ContinueWith(_ => Prepare());
        });
        try { _watcher.Register(); }
        catch (Exception found) { Log.File("cannot watch microphones: " + found.Message); }
    }

    private void Deliver(byte[] buffer, int bytes, WaveFormat format)
    {
        if (bytes <= 0 || _resampler is null) return;
        _deliveredSinceStart = true;
        DeliverSamples(_resampler.Process(Pcm.ToFloat(buffer, bytes, format)));
    }

    private void DeliverSamples(float[] samples)
    {
        if (samples.Length == 0) return;
        // The first sample's time is taken back by the block's length, so a 1600-sample block
        // arriving at clock 10.3 gives 10.2.
        if (_firstSampleAt < 0) _firstSampleAt = Clock - samples.Length / SampleRate;
        _meter.Add(samples);
        lock (_gate)
        {
            if (_collect) _collected.AddRange(samples);
        }
        try { _writer?.Write(samples); }
        catch (Exception found) { RecordingError ??= found; }
        Ring?.Append(samples);
        OnSamples?.Invoke(samples);
    }

    /// <summary>Set when the device driving the capture stops of its own accord — unplugged, or
    /// taken over by the system.</summary>
    public event Action<System.Exception>? CaptureLost;

    public void Dispose()
    {
        End();
        // Last, and after End's own handing-back: the warm device is kept across the presses.
        _watcher?.Dispose();
        lock (_deviceGate) Discard();
        _writer?.Dispose();
    }
}
