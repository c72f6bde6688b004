namespace Ixletec.Core;

/// <summary>
/// A meeting is consumed from two sources.
///
/// The personal track is one human talking into one microphone. The remote
/// track is a mixture of everyone who is not the user and names nobody.
/// </summary>
public static class MeetingModes
{
    /// Where remote voices go. In-person puts everyone on the microphone,
    /// because a second source beside it would only ever have the speakers in it.
    public static AudioTrack DiarizedTrack(this MeetingMode m) =>
        m == MeetingMode.Online ? AudioTrack.SystemAudio : AudioTrack.Microphone;

    /// Whether the microphone voice is the local user and is identified
    /// directly. Online that is what the track is FOR — going through
    /// diarization would only risk overwriting "SPEAKER_00" over the user's own
    /// name. In person it is undecidable, so diarization names the microphone's
    /// voices like any other.
    public static bool MicrophoneIsLocalUser(this MeetingMode m) => m == MeetingMode.Online;
    /// <summary>
    /// Only online meetings record loopback; in person the microphone is the single source.
    /// </summary>
    public static bool CapturesSystemAudio(this MeetingMode m) => m == MeetingMode.Online;
}
