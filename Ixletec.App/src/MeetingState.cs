namespace Ixletec.App;

/// <summary>What the status menu reports when the meeting-aware mode is on.</summary>
public abstract record MeetingState
{
    /// <summary>The meeting-aware mode is off.</summary>
    public sealed record Idle : MeetingState;

    /// <summary>The mode is on and nothing recognisable is in front.</summary>
    public sealed record Searching : MeetingState;

    /// <summary>A meeting is in front — <see cref="Window"/> is the window's title, for the menu's line.</summary>
    public sealed record Recording(string Window) : MeetingState;

    /// <summary>The recording has stopped and is being processed; <see cref="Text"/> describes the step.</summary>
    public sealed record Processing(string Text) : MeetingState;

    /// <summary>The meeting is written up; <see cref="Path"/> is where the result was saved.</summary>
    public sealed record Finished(string Path) : MeetingState;

    /// <summary>Something failed. <see cref="Message"/> is for the log.</summary>
    public sealed record Error(string Message) : MeetingState;
}
