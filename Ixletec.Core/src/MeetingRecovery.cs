namespace Ixletec.Core;

/// <summary>
/// Finds meetings that were never closed properly.
///
/// A recording stops on the happy path, where every segment has been transcribed
/// and the row is marked Done. Anything else leaves it in Recording or Processing,
/// and those are the ones a crash, a power cut or a force‑quit produces. The sound
/// is still on disk, so the meeting can be rebuilt rather than lost.
/// </summary>
public static class MeetingRecovery
{
    /// <summary>What is known about an interrupted meeting, taken once and then held still.</summary>
    ///
    /// <param name="PendingSegments">
    /// Segments not yet transcribed when the meeting was interrupted.
    /// </param>
    public sealed record Interrupted(string Directory, string Title, DateTimeOffset StartedAt, int AvailableMs,
        int PendingSegments, MeetingMode Mode)
    {
        /// <summary>
        /// The folder name doubles as the meeting id and is also the second argument when the
        /// database is opened.
        /// </summary>
        public string Id => Path.GetFileName(Directory);
    }

    /// <param name="audioLength">Length of a WAV in seconds, or null when it can't be read.</param>
    public static List<Interrupted> Scan(string recordingsDirectory, Func<string, double?> audioLength)
    {
        var results = new List<Interrupted>();
        if (!Directory.Exists(recordingsDirectory)) return results;

        foreach (var directory in Directory.GetDirectories(recordingsDirectory))
        {
            if (!File.Exists(Path.Combine(directory, "meeting.db"))) continue;
            try
            {
                using var store = new MeetingDatabase(directory, Path.GetFileName(directory));
                if (store.Status() is not (MeetingStatus.Recording or MeetingStatus.Processing)) continue;

                // Marked before the rest is read, so the next scan no longer finds this meeting
                // even if reading the session or audio below fails.
                store.SetStatus(MeetingStatus.Interrupted);

                RecordingSession? session = null;
                // Missing or unreadable session metadata still lets the meeting be listed, with
                // defaults for mode, title and start time.
                try { session = RecordingSession.Load(directory); } catch (Exception) { /* optional legacy/corrupt metadata */ }

                var mode = session?.ResolvedMode ?? MeetingMode.Online;
                // Meetings that capture system audio are measured by the remote track, the others
                // by the local one.
                var file = MeetingModes.CapturesSystemAudio(mode) ? "remote.wav" : "local.wav";

                // An unreadable length counts as zero, so the meeting is still listed.
                var seconds = audioLength(Path.Combine(directory, file)) ?? 0;
                results.Add(new(directory,
                    session?.Title ?? "Recovered meeting",
                    session?.StartedAt ?? DateTimeOffset.MinValue,
                    (int)(seconds * 1000),
                    store.UnfinishedJobs().Count,
                    mode));
            }
            catch (Exception ex)
            {
                // A folder that can't be opened is skipped rather than emptying the whole list.
                Log.File($"could not inspect {directory}: {ex.Message}");
            }
        }

        // Newest first. Meetings without a start time carry DateTimeOffset.MinValue and sort to
        // the end.
        return results.OrderByDescending(r => r.StartedAt).ToList();
    }
}
