namespace Ixletec.Core;

/// <summary>
/// Only two inputs.
///
/// The remote track travels over the SPEAKERS, which loopback captures. The
/// local voice travels over the MICROPHONE. Each keeps its own offset.
/// </summary>
public sealed class RecordingSession
{
    /// The user's words, kept for notes. Moving the files cannot change it.
    public string Title { get; set; } = "";
    /// <summary>
    /// The offsets say where each track sits relative to the meeting; the two differ, so each track
    /// is kept apart.
    /// </summary>
    public DateTimeOffset StartedAt { get; set; }
    public double RemoteOffset { get; set; }
    public double LocalOffset { get; set; }

    /// Null until the mode is known.
    public MeetingMode? Mode { get; set; }

    /// The mode for presentation and export; the default mode while Mode is
    /// still unknown.
    public MeetingMode ResolvedMode => Mode.GetValueOrDefault();

    /// <summary>
    /// Always writes session.json in the given directory, replacing any earlier file there.
    /// </summary>
    public void Save(string directory) =>
        File.WriteAllText(Path.Combine(directory, "session.json"),
            System.Text.Json.JsonSerializer.Serialize(this, IxletecJson.Options));

    /// <summary>
    /// A file holding JSON null deserializes to null and is reported as empty rather than returned.
    /// </summary>
    public static RecordingSession Load(string directory) =>
        System.Text.Json.JsonSerializer.Deserialize<RecordingSession>(
                File.ReadAllText(Path.Combine(directory, "session.json")), IxletecJson.Options)
            ?? throw new InvalidDataException("session.json is empty");
}
