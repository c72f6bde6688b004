/*
 * Describes a detected meeting window and maps meeting platforms to display names.
 */
namespace Ixletec.Core;

public sealed record MeetingWindow(
    string Title,
    string AppName,
    MeetingPlatform Platform,
    int Pid,
    string ExecutablePath,
    bool IsPlayingAudio = false);

public static class MeetingPlatforms
{
    /// <summary>
    /// Values without a listed name display as the generic "Meeting".
    /// </summary>
    public static string DisplayName(this MeetingPlatform p) => p switch
    {
        MeetingPlatform.GoogleMeet => "Google Meet",
        MeetingPlatform.Zoom => "Zoom",
        MeetingPlatform.Teams => "Microsoft Teams",
        MeetingPlatform.Webex => "Webex",
        MeetingPlatform.Slack => "Slack",
        MeetingPlatform.Discord => "Discord",
        _ => "Meeting",
    };
}
