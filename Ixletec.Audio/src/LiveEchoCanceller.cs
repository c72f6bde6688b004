using Ixletec.Core;

namespace Ixletec.Audio;

/// <summary>
/// Echo cancellation as a pipeline stage: it owns the far-end history, measures the delay between
/// the far end and the microphone, re-checks that alignment while speech is flowing, and cancels
/// and suppresses the echo once the delay is known.
/// </summary>
public sealed class LiveEchoCanceller
{
    /// <summary>How much audio to collect for a full measurement.</summary>
    public const double ProbeSeconds = 20d;

    /// <summary>How much audio the first, quick measurement uses.</summary>
    public const double QuickProbeSeconds = 8d;
    /// <summary>
    /// Compared against a squared sample, so any sample with magnitude above about 0.0032 counts as
    /// far-end signal.
    /// </summary>
    private const float SpeechFloor = 1e-5f;

    /// <summary>How many failed measurements after the quick one before giving up.</summary>
    private const int Attempts = 3;

    /// <summary>Stop accumulating probe audio beyond this length.</summary>
    private const double ProbeCapSeconds = 240d;

    /// <summary>The farthest back the correlation looks.</summary>
    public const double MaximumDelaySeconds = 1.5;

    /// <summary>The filter is fed the reference from a tap this many samples before the estimated
    /// delay, so that it can absorb an estimate that is slightly late.</summary>
    public const int MarginSamples = 256;

    /// <summary>How much audio a re-check of the alignment correlates over, and how often it runs
    /// while speech is flowing.</summary>
    private const double RecheckWindowSeconds = 12d;
    private const double RecheckIntervalSeconds = 10d;

    /// <summary>How much far-end speech must accompany that wait before a re-check is run.</summary>
    private const double RecheckSpeechSeconds = 3d;
    /// <summary>
    /// Re-check moves smaller than this many samples (3 ms at 16 kHz) are ignored.
    /// </summary>
    private const int RecheckMinimumMove = 48;

    private readonly object _gate = new();
    private readonly List<float> _outputQueue = new();    // cancelled audio awaiting suppression
    private readonly List<float> _probeReference = new(); // far end while the delay is unknown
    private readonly List<float> _probeMicrophone = new();
    private readonly List<float> _reference = new();  // far end; index = sample - _referenceBase
    private readonly List<float> _carry = new();      // cancelled audio held between calls
    private readonly List<float> _recentMicrophone = new();
    private EchoCanceller? _canceller;
    private ResidualEchoSuppressor? _suppressor;
    private bool _finished;
    private long _referenceBase;
    private long _microphoneSeen;
    private long? _delay;
    private bool _abandoned;
    private int _attemptsMade;
    private long _farEndSamples;
    private bool _aligning;
    private bool _quickTried;
    private long _probeMicrophoneStart;
    private long _probeReferenceStart;
    /// <summary>
    /// Background measurements capture the generation when they start and drop their result if it
    /// has changed.
    /// </summary>
    private int _generation;   // bumped by Restart so an old probe cannot install itself afterwards
    private long _sinceCheck;
    private long _farEndSinceCheck;
    private int _realignments;
    private double _measuredErle;

    /// <summary>True while a delay measurement is running.</summary>
    public bool Searching { get { lock (_gate) return _aligning; } }

    /// <summary>How many times the alignment moved after its first answer.</summary>
    public int Corrections { get { lock (_gate) return _realignments; } }

    /// <summary>The echo return loss enhancement last reported by the canceller, in dB.</summary>
    public double ErleDb { get { lock (_gate) return _measuredErle; } }

    /// <summary>True once <see cref="Attempts"/> measurements have produced no delay. The probe
    /// history is dropped then and microphone audio passes through unchanged.</summary>
    public bool GaveUp { get { lock (_gate) return _abandoned; } }

    /// <summary>Where the far end begins within the microphone stream, once measured: the internal
    /// delay plus <see cref="MarginSamples"/>. <see cref="Restart"/> clears it.</summary>
    public long? MeasuredDelaySamples
    {
        get
        {
            lock (_gate)
            {
                return _delay + MarginSamples;
            }
        }
    }

    /// <summary>Feed the far end. While the delay is unknown it is also collected into the bounded
    /// probe; the indexed history is trimmed once it can no longer be referenced.</summary>
    public void PushReference(float[] samples)
    {
        lock (_gate)
        {
            // Probe audio is collected only while a measurement can still run; the indexed history
            // is kept in every state.
            if (_delay is null && !_abandoned)
            {
                // Abandoned audio has no use for a measurement that will never run again.
                _probeReference.AddRange(samples);
                foreach (var s in samples) if (s * s > SpeechFloor) _farEndSamples++;
                CapProbe();
            }
            _reference.AddRange(samples); Trim();
        }
    }

    /// <summary>Cancel one block of microphone audio.</summary>
    public float[] Process(float[] microphone)
    {
        lock (_gate)
        {
            if (_finished) return [];
            // Until a delay is installed, microphone audio passes through unchanged and also feeds
            // the probe.
            if (_delay is not long delay)
            {
                var held = TakeCarry(microphone);  // never lose audio, even before the delay is known
                _microphoneSeen += microphone.Length;
                if (_abandoned) { Trim(); return held; }  // filter is off, but buffers still drain
                _probeMicrophone.AddRange(microphone);
                Align();
                return held;
            }

            // The far end this block is meant to accompany; zero where that history has been
            // trimmed away.
            var reference = new float[microphone.Length];
            // Position of this block's far end in the trimmed history: for example 48000 samples
            // seen, delay 8000 and base 10000 give index 30000.
            var start = _microphoneSeen - delay - _referenceBase;
            for (var i = 0; i < microphone.Length; i++)
            {
                long k = start + i;
                if (k >= 0 && k < _reference.Count) reference[i] = _reference[(int)k];
            }
            _microphoneSeen += microphone.Length;
            // The delay and the filter are installed together under the lock, so this guard only
            // covers an inconsistent state.
            if (_suppressor is null || _canceller is null) return microphone;
            Remember(microphone, reference);
            var result = _canceller.Process(microphone, reference);
            _measuredErle = _canceller.ErleDb;
            if (!EchoCanceller.SuppressResidual) { Trim(); return TakeCarry(result); }

            // The suppressor output can lag its input, so output is queued and released
            // block-sized to keep one sample out per sample in.
            _outputQueue.AddRange(_suppressor.Process(result, _canceller.LastEstimate));
            var output = _outputQueue.Take(microphone.Length).ToArray();
            _outputQueue.RemoveRange(0, output.Length);
            Trim();
            return TakeCarry(output);
        }
    }

    /// <summary>
    /// Audio held over from a Restart is emitted ahead of the next block so the stream keeps its
    /// order.
    /// </summary>
    private float[] TakeCarry(float[] block)
    {
        if (_carry.Count == 0) return block;
        var output = _carry.Concat(block).ToArray();
        _carry.Clear();
        return output;
    }

    /// <summary>Flush what suppression still holds, at end of session.</summary>
    public float[] Finish()
    {
        lock (_gate)
        {
            // Finish is one-shot; later calls and Process both return empty.
            if (_finished) return [];
            _finished = true;
            var carried = _carry.ToArray();
            _carry.Clear();
            if (_suppressor is null || !EchoCanceller.SuppressResidual) return carried;
            // One silent block drains what the suppressor still holds; only the first 512 queued
            // samples are returned.
            var silence = new float[ResidualEchoSuppressor.Frame];
            _outputQueue.AddRange(_suppressor.Process(silence, silence));
            var tail = _outputQueue.Take(ResidualEchoSuppressor.Frame).ToArray();
            _outputQueue.Clear();
            return carried.Concat(tail).ToArray();
        }
    }

    /// <summary>For device changes: the delay is measured afresh and the cancellation and
    /// suppression state restart, with a fresh budget of <see cref="Attempts"/>. Already cancelled
    /// audio remains queued in order; it is not reprocessed.</summary>
    public void Restart()
    {
        lock (_gate)
        {
            if (_finished) return;
            // Invalidates any measurement already running before the state it would write is
            // reset.
            _generation++;
            if (_suppressor is not null && EchoCanceller.SuppressResidual)
            {
                var silence = new float[ResidualEchoSuppressor.Frame];
                _outputQueue.AddRange(_suppressor.Process(silence, silence));
                _carry.AddRange(_outputQueue.Take(ResidualEchoSuppressor.Frame));
            }
            else { _carry.AddRange(_outputQueue); }
            _outputQueue.Clear();
            _canceller = null; _suppressor = null;
            _delay = null; _abandoned = false; _attemptsMade = 0;
            _farEndSamples = 0L; _aligning = false; _quickTried = false;
            _probeReference.Clear(); _probeMicrophone.Clear();
            // Both probe starts are absolute positions, so the offset between the two streams
            // survives the restart.
            _probeMicrophoneStart = _microphoneSeen;
            _probeReferenceStart = _referenceBase + _reference.Count;
            _recentMicrophone.Clear(); _sinceCheck = _farEndSinceCheck = 0L;
            _measuredErle = 0;
        }
    }

    // ----- the measurement --------------------------------------------------------------

    private void Align()
    {
        // The first measurement uses the short quick window; later ones use the re-check window.
        int window = (int)((_quickTried ? RecheckWindowSeconds : QuickProbeSeconds) * EchoCanceller.SampleRate);
        bool quick = !_quickTried;
        // Runs only when both probes and the far-end speech count each reach the window: 128000
        // samples for the quick probe, 192000 for later ones.
        if (_aligning || _farEndSamples < window || _probeMicrophone.Count < window || _probeReference.Count < window) return;
        _aligning = true;
        _quickTried = true;
        _farEndSamples = 0;
        var generation = _generation;
        // Added to the lag found within the probes to turn it into a delay between the two whole
        // streams.
        var offset = _probeMicrophoneStart - _probeReferenceStart;

        // Start the measurement one second before the first far-end signal rather than at the
        // start of the probe.
        var far = _probeReference.FindIndex(s => s * s > SpeechFloor);
        if (far < 0) far = 0;
        var margin = 16000;
        // Clamped so at least a window of microphone audio remains after the skip, and never
        // negative.
        var offsetInProbe = Math.Max(0, Math.Min(far - margin, _probeMicrophone.Count - window));
        var near = _probeMicrophone.Skip(offsetInProbe).ToArray();
        var estimationFar = _probeReference.Skip(offsetInProbe).Take(near.Length).ToArray();
        _ = Task.Run(() =>
        {
            var lag = EchoCanceller.EstimateDelay(near, estimationFar, MaximumDelaySeconds);
            if (lag is null)
            {
                // A failed quick probe does not count against the attempts.
                lock (_gate)
                {
                    if (generation != _generation) return;
                    _aligning = false;
                    // Only measurements after the quick one count toward the Attempts limit.
                    if (quick) return;
                    if (++_attemptsMade >= Attempts) { _abandoned = true; _probeReference.Clear(); _probeMicrophone.Clear(); }
                }
                return;
            }

            // Warm the new filter on the probe itself, with the reference shifted by the delay
            // less the margin.
            var shift = Math.Max(0, lag.Value - MarginSamples);
            var canceller = new EchoCanceller();
            var shifted = new float[near.Length];
            for (var i = 0; i < near.Length; i++)
            {
                var k = i - shift;
                shifted[i] = k >= 0 && k < estimationFar.Length ? estimationFar[k] : 0f;
            }
            // Warms up on the probe, then clears the statistics so ErleDb reflects only live
            // audio.
            canceller.Process(near, shifted); canceller.ResetMeasurement();
            lock (_gate)
            {
                if (generation != _generation) return;
                _canceller = canceller;
                // After Finish the canceller is stored but no suppressor is made, so Process stays
                // off.
                if (_finished) return;
                _suppressor = new ResidualEchoSuppressor();
                // The 512 samples of leading silence offset the suppressor's output lag.
                _outputQueue.Clear(); _outputQueue.AddRange(new float[ResidualEchoSuppressor.Frame]);
                _delay = shift + offset; _aligning = false;
                _probeReference.Clear(); _probeMicrophone.Clear();
            }
        });
    }

    /// <summary>Keep the recent microphone audio and, at each re-check interval with enough far-end
    /// speech behind it, re-measure the delay over the last window.</summary>
    private void Remember(float[] microphone, float[] aligned)
    {
        // The buffer may grow one extra second before it is cut back to the window.
        var window = (int)(RecheckWindowSeconds * EchoCanceller.SampleRate);
        _recentMicrophone.AddRange(microphone);
        if (_recentMicrophone.Count > window + 16_000)
            _recentMicrophone.RemoveRange(0, _recentMicrophone.Count - window);
        _sinceCheck += microphone.Length;
        foreach (var s in aligned) if (s * s > SpeechFloor) _farEndSinceCheck++;

        if (_aligning || _delay is null || _sinceCheck < (long)(RecheckIntervalSeconds * EchoCanceller.SampleRate) || _recentMicrophone.Count < window) return;
        if (_farEndSinceCheck < RecheckSpeechSeconds * EchoCanceller.SampleRate)
        {
            // Too little far-end speech in this window to measure anything.
            _sinceCheck = _farEndSinceCheck = 0L;
            return;
        }
        _sinceCheck = _farEndSinceCheck = 0L;
        var recent = _recentMicrophone.Skip(_recentMicrophone.Count - window).ToArray();
        var recentFarStart = _microphoneSeen - window - _referenceBase;
        // If the far-end history for the window has been trimmed or is not there yet, the re-check
        // is skipped.
        if (recentFarStart < 0 || recentFarStart + window > _reference.Count) return;
        var recentFar = _reference.GetRange((int)recentFarStart, window).ToArray();
        _aligning = true;
        var generation = _generation;
        _ = Task.Run(() =>
        {
            var lag = EchoCanceller.EstimateDelay(recent, recentFar, MaximumDelaySeconds);
            lock (_gate)
            {
                if (generation != _generation) return;
                _aligning = false;
                if (lag is not int recentLag || _finished || _delay is not long current) return;
                var desired = Math.Max(0, recentLag - MarginSamples);
                // Small moves are ignored; larger ones shift the filter's response along with
                // the delay.
                if (Math.Abs(desired - current) < RecheckMinimumMove) return;
                // The response shifts by the change in delay so the taps already learned stay
                // aligned with the echo.
                _canceller?.ShiftResponse((int)(current - desired));
                _delay = desired;
                _realignments++;
            }
        });
    }

    /// <summary>Bound the probe while no delay has been measured.</summary>
    private void CapProbe()
    {
        var cap = (int)(ProbeCapSeconds * EchoCanceller.SampleRate);
        var overflow = Math.Min(_probeReference.Count, _probeMicrophone.Count) - cap;
        // The probes are trimmed only after they exceed the cap by more than a second, so trimming
        // happens in batches.
        if (overflow <= 16_000) return;
        _probeReference.RemoveRange(0, overflow);
        _probeMicrophone.RemoveRange(0, overflow);
    }

    /// <summary>Drop far-end audio nothing can reference any more.</summary>
    private void Trim()
    {
        const int ProbeReserve = 16000;

        // Keep the history behind the current position that the filter tap and a re-check
        // window can still reach.
        var drop = _microphoneSeen - (_delay ?? 24000) - 1792 - (int)(RecheckWindowSeconds * EchoCanceller.SampleRate) - ProbeReserve - _referenceBase;
        // Drops of one second or less are deferred to avoid frequent RemoveRange calls.
        if (drop <= ProbeReserve || drop >= _reference.Count) return;
        _reference.RemoveRange(0, (int)drop);
        _referenceBase += drop;
    }
}
