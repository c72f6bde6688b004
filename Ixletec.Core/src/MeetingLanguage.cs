namespace Ixletec.Core;

/// <summary>
/// The language one meeting is transcribed in.
///
/// A configured language is used as it is. With automatic detection, each detection
/// made after enough audio that is at least <see cref="MinimumConfidence"/> certain is
/// considered. The first one settles the language. A different language replaces it only
/// after <see cref="AgreementsToSwitch"/> detections in a row name that language.
/// </summary>
public sealed class MeetingLanguage
{
    /// <summary>
    /// Detections on shorter audio are ignored, since a few seconds are too little to judge a
    /// language.
    /// </summary>
    public const double SecondsToDecide = 4;
    public const float MinimumConfidence = 0.7f;

    /// <summary>How many detections in a row must name another language before the
    /// settled language is replaced.</summary>
    public const int AgreementsToSwitch = 2;

    private readonly TranscriptionLanguage _configured;
    private (TranscriptionLanguage Language, int Seen)? _challenger;

    public TranscriptionLanguage? Settled { get; private set; }

    public MeetingLanguage(TranscriptionLanguage configured)
    {
        _configured = configured;
        // A configured language is settled from the start and never probed, so it never changes.
        Settled = configured is TranscriptionLanguage.Auto ? null : configured;
    }

    public bool ShouldProbe(double seconds) =>
        _configured is TranscriptionLanguage.Auto && seconds >= SecondsToDecide;

    /// <returns>The language to switch to, or null when nothing changes.</returns>
    public TranscriptionLanguage? Probe(TranscriptionLanguage? detected, float confidence, double seconds)
    {
        // Low-confidence or empty detections change nothing and leave a pending challenger as it
        // was.
        if (!ShouldProbe(seconds) || detected is not { } heard || confidence < MinimumConfidence) return null;
        if (Settled is not { } settled)
        {
            Settled = heard;
            return heard;
        }
        if (heard == settled)
        {
            // Hearing the settled language again breaks the run, so agreements must be
            // consecutive.
            _challenger = null;
            return null;
        }
        // A different challenger restarts the count at one; with AgreementsToSwitch at 2, English,
        // German, English keeps the settled language, while German, German switches on the second.
        var seen = _challenger?.Language == heard ? _challenger.Value.Seen + 1 : 1;
        if (seen < AgreementsToSwitch)
        {
            _challenger = (heard, seen);
            return null;
        }
        _challenger = null;
        Settled = heard;
        return heard;
    }

    /// <summary>What the meeting settled on, or automatic detection while nothing is settled.</summary>
    public TranscriptionLanguage Requested => Settled ?? TranscriptionLanguage.Auto;
}
