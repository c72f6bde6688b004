/*
 * Turns a stream of PCM into utterance boundaries, given in milliseconds from the start of the
 * stream. Append cuts the audio into 320-sample frames and keeps any remainder for the next call.
 * It measures each frame's RMS against an adaptive noise floor and opens an utterance on the first
 * frame above the threshold. It closes the utterance after the hangover, or cuts it when it grows
 * long. Flush closes whatever is still open at end of stream. All the state lives in the fields
 * and carries across calls, so audio must arrive in order and from one stream.
 */
using Ixletec.Core;

namespace Ixletec.Audio;

/// <summary>Accumulates 16 kHz PCM, measures it in 20 ms frames and turns it into completed
/// utterances once the pause that follows them is heard. <see cref="MeetingConfiguration.MaxSegmentSeconds"/>
/// remains the upper bound; long speech is cut earlier at a short gap between words.</summary>
public sealed class VoiceActivityDetector : Ixletec.Core.IVoiceActivityDetector
{
    public const int FrameSamples = 320;
    private const double EarlyCutFraction = 0.6;
    private const int WordGapMs = 80;

    private readonly double _sampleRate;
    private readonly MeetingConfiguration _config;
    private readonly List<float> _pending = new();
    private float _noiseFloor;
    private bool _inSpeech;
    private int _speechStartMs;
    private int _voiceStartMs;
    private int _lastVoiceMs;
    private int _positionMs;

    public float ActivationRatio { get; set; }
    public float AbsoluteFloor { get; set; }
    public int HangoverMs { get; set; }

    public VoiceActivityDetector(MeetingConfiguration? config = null, double sampleRate = 16_000d,
        float activationRatio = 3f, float absoluteFloor = 0.0008f, int hangoverMs = 600)
    {
        _config = config ?? MeetingConfiguration.Default;
        _sampleRate = sampleRate;
        ActivationRatio = activationRatio;
        AbsoluteFloor = absoluteFloor;
        HangoverMs = hangoverMs;
        _noiseFloor = absoluteFloor;
    }

    /// <summary>Milliseconds of audio seen since the stream started.</summary>
    public int PositionMilliseconds => _positionMs;

    /// <summary>Where the utterance now being accumulated began, if one is open: the pre-roll
    /// already included.</summary>
    public int? OpenSegmentStartMs => _inSpeech ? _speechStartMs : null;

    public float Threshold => Math.Max(AbsoluteFloor, _noiseFloor * ActivationRatio);

    /// <summary>Append audio that is already 16 kHz mono and return any completed segments.</summary>
    public List<AudioSegmentRecord> Append(float[] samples, AudioTrack source)
    {
        _pending.AddRange(samples);
        var segments = new List<AudioSegmentRecord>();
        // At 16 kHz this gives 320 / 16000 × 1000 = 20 ms; the integer cast truncates at other
        // rates.
        var frameMs = (int)(FrameSamples / _sampleRate * 1000d);
        var consumed = 0;
        while (_pending.Count - consumed >= FrameSamples)
        {
            var rms = Rms(_pending, consumed, FrameSamples);
            consumed += FrameSamples;
            // Quiet frames pull the floor down quickly, by a 10% step toward the frame's RMS.
            if (rms < _noiseFloor) _noiseFloor = _noiseFloor * 0.9f + rms * 0.1f;
            else if (!_inSpeech)
                // Let the floor rise only while no utterance is open, so speech itself is not
                // taken for noise.
                _noiseFloor = _noiseFloor * 0.995f + rms * 0.005f;
            // The floor never drops below a quarter of AbsoluteFloor. Threshold is the larger of
            // AbsoluteFloor and floor × ratio, so a floor of 0.001 with ratio 3 gives 0.003.
            _noiseFloor = Math.Max(_noiseFloor, AbsoluteFloor * 0.25f);
            var frameIsSpeech = rms > Threshold;
            if (frameIsSpeech)
            {
                if (!_inSpeech)
                {
                    _inSpeech = true;
                    _voiceStartMs = _positionMs;
                    // The segment start reaches PreRollMs back before the first loud frame,
                    // clamped at zero. _voiceStartMs keeps the real onset for the minimum-length
                    // test.
                    _speechStartMs = Math.Max(0, _positionMs - _config.PreRollMs);
                }
                // This marks the end of the loud frame. After k quiet frames, _positionMs -
                // _lastVoiceMs is k × 20 ms.
                _lastVoiceMs = _positionMs + frameMs;
            }
            else if (_inSpeech && _positionMs - _lastVoiceMs >= HangoverMs)
            {
                // The hangover test uses the position before this frame is counted. With a 600 ms
                // hangover, the close comes on the first quiet frame that starts 600 ms after the
                // last voice ended.
                var completed = Close(source);
                if (completed is not null) segments.Add(completed);
            }
            _positionMs += frameMs;
            // An early cut needs three things: the segment is at least 60% of MaxSegmentSeconds,
            // this frame is quiet, and at least 80 ms (four quiet frames) have passed since voice.
            // With a 30 s maximum, a cut may come from 18 s at such a gap, otherwise at 30 s.
            if (_inSpeech && !frameIsSpeech && _positionMs - _speechStartMs >= (int)(_config.MaxSegmentSeconds * 1000 * EarlyCutFraction) &&
                _positionMs - _lastVoiceMs >= WordGapMs)
            {
                var completed = CloseAtMaximum(source);
                if (completed is not null) segments.Add(completed);
            }
            else if (_inSpeech && _positionMs - _speechStartMs >= (int)(_config.MaxSegmentSeconds * 1000))
            {
                var completed = CloseAtMaximum(source);
                if (completed is not null) segments.Add(completed);
            }
        }
        // Fewer than FrameSamples samples remain here, and they wait for the next call.
        _pending.RemoveRange(0, consumed);
        return segments;
    }

    public AudioSegmentRecord? Flush(AudioTrack source)
    {
        if (!_inSpeech) return null;
        return Close(source);
    }

    private AudioSegmentRecord? Close(AudioTrack source)
    {
        _inSpeech = false;
        // PostRollMs is added after the last voice but never past the audio already seen.
        var end = Math.Min(_lastVoiceMs + _config.PostRollMs, _positionMs);
        // The minimum length counts real voice only, not the pre-roll or post-roll. Shorter bursts
        // are dropped, though the utterance is still closed.
        if (_lastVoiceMs - _voiceStartMs < (int)(_config.MinSegmentSeconds * 1000)) return null;
        return new AudioSegmentRecord { Source = source, StartMs = _speechStartMs, EndMs = end };
    }

    private AudioSegmentRecord? CloseAtMaximum(AudioTrack source)
    {
        var start = _speechStartMs;
        var end = _positionMs;
        // The utterance stays open. The next piece starts exactly at the cut, with no pre-roll, so
        // consecutive pieces meet without overlap.
        _speechStartMs = _voiceStartMs = _lastVoiceMs = _positionMs;
        if (end - start < (int)(_config.MinSegmentSeconds * 1000)) return null;
        return new AudioSegmentRecord { Source = source, StartMs = start, EndMs = end };
    }

    private static float Rms(List<float> data, int offset, int count)
    {
        double ss = 0;
        for (var index = offset; index < offset + count; index++) ss += (double)data[index] * data[index];
        return (float)Math.Sqrt(ss / count);
    }
}
