/*
 * SQL text for the SQLite meeting store. It holds the table definitions for meetings and for every
 * table keyed to a meeting, plus the positional-parameter statements that write and read those
 * rows. Each child table carries meeting_id with ON DELETE CASCADE. The CREATE statements use IF
 * NOT EXISTS, so they can be rerun on an existing database without error. Each ? is bound by
 * position, so values must be passed in the column order each statement lists.
 */
namespace Ixletec.Core
{
    internal static class MeetingDatabaseSql
    {
        /// <summary>
        /// InsertMeeting leaves ended_at and summary unset, so both stay NULL until some other
        /// statement fills them.
        /// </summary>
        public const string CreateMeetings =
            "CREATE TABLE IF NOT EXISTS meetings (\n" +
            "    id              TEXT PRIMARY KEY,\n" +
            "    title           TEXT NOT NULL,\n" +
            "    started_at      REAL NOT NULL,\n" +
            "    ended_at        REAL,\n" +
            "    status          TEXT NOT NULL,\n" +
            "    local_user_name TEXT NOT NULL,\n" +
            "    summary         TEXT\n" +
            ")";

        public const string CreateAudioSegments =
            "CREATE TABLE IF NOT EXISTS audio_segments (\n" +
            "    id         TEXT PRIMARY KEY,\n" +
            "    meeting_id TEXT NOT NULL REFERENCES meetings(id) ON DELETE CASCADE,\n" +
            "    source     TEXT NOT NULL,\n" +
            "    start_ms   INTEGER NOT NULL,\n" +
            "    end_ms     INTEGER NOT NULL\n" +
            ")";

        /// <summary>
        /// Words are keyed by (segment_id, position), so position orders words within one segment
        /// and a second insert at the same position fails. meeting_id is stored here too, so
        /// WordsInRange can filter by meeting without joining audio_segments.
        /// </summary>
        public const string CreateSttWords =
            "CREATE TABLE IF NOT EXISTS stt_words (\n" +
            "    meeting_id TEXT NOT NULL REFERENCES meetings(id) ON DELETE CASCADE,\n" +
            "    segment_id TEXT NOT NULL REFERENCES audio_segments(id) ON DELETE CASCADE,\n" +
            "    position   INTEGER NOT NULL,\n" +
            "    text       TEXT NOT NULL,\n" +
            "    start_ms   INTEGER NOT NULL,\n" +
            "    end_ms     INTEGER NOT NULL,\n" +
            "    PRIMARY KEY (segment_id, position)\n" +
            ")";

        /// <summary>
        /// The key lets one speaker appear several times in a window at different starts.
        /// confidence falls back to 1.0 only when an insert omits it, and InsertSpeakerSegment
        /// always supplies it.
        /// </summary>
        public const string CreateSpeakerSegments =
            "CREATE TABLE IF NOT EXISTS speaker_segments (\n" +
            "    meeting_id TEXT NOT NULL REFERENCES meetings(id) ON DELETE CASCADE,\n" +
            "    speaker_id TEXT NOT NULL,\n" +
            "    start_ms   INTEGER NOT NULL,\n" +
            "    end_ms     INTEGER NOT NULL,\n" +
            "    window_id  INTEGER NOT NULL,\n" +
            "    confidence REAL NOT NULL DEFAULT 1.0,\n" +
            "    PRIMARY KEY (window_id, speaker_id, start_ms)\n" +
            ")";

        public const string CreateTranscriptTurns =
            "CREATE TABLE IF NOT EXISTS transcript_turns (\n" +
            "    id          TEXT PRIMARY KEY,\n" +
            "    meeting_id  TEXT NOT NULL REFERENCES meetings(id) ON DELETE CASCADE,\n" +
            "    source      TEXT NOT NULL,\n" +
            "    speaker_id  TEXT NOT NULL,\n" +
            "    start_ms    INTEGER NOT NULL,\n" +
            "    end_ms      INTEGER NOT NULL,\n" +
            "    raw_text    TEXT NOT NULL,\n" +
            "    state       TEXT NOT NULL,\n" +
            "    attribution TEXT NOT NULL\n" +
            ")";

        public const string CreateSpeakerLabels =
            "CREATE TABLE IF NOT EXISTS speaker_labels (\n" +
            "    meeting_id TEXT NOT NULL REFERENCES meetings(id) ON DELETE CASCADE,\n" +
            "    speaker_id TEXT NOT NULL,\n" +
            "    label      TEXT NOT NULL,\n" +
            "    PRIMARY KEY (meeting_id, speaker_id)\n" +
            ")";

        public const string CreateProcessingJobs =
            "CREATE TABLE IF NOT EXISTS processing_jobs (\n" +
            "    id         TEXT PRIMARY KEY,\n" +
            "    meeting_id TEXT NOT NULL REFERENCES meetings(id) ON DELETE CASCADE,\n" +
            "    kind       TEXT NOT NULL,\n" +
            "    status     TEXT NOT NULL,\n" +
            "    attempts   INTEGER NOT NULL DEFAULT 0,\n" +
            "    payload    TEXT,\n" +
            "    last_error TEXT,\n" +
            "    updated_at REAL NOT NULL\n" +
            ")";

        public const string CreateMeetingState =
            "CREATE TABLE IF NOT EXISTS meeting_state (\n" +
            "    id          TEXT PRIMARY KEY,\n" +
            "    meeting_id  TEXT NOT NULL REFERENCES meetings(id) ON DELETE CASCADE,\n" +
            "    kind        TEXT NOT NULL,\n" +
            "    text        TEXT NOT NULL,\n" +
            "    assignee    TEXT,\n" +
            "    source_ids  TEXT NOT NULL,\n" +
            "    updated_at  REAL NOT NULL\n" +
            ")";

        /// <summary>
        /// On a repeated id only the title changes. started_at, status and local_user_name keep
        /// their first values, so this statement cannot change a meeting's status.
        /// </summary>
        public const string InsertMeeting =
            "INSERT INTO meetings (id, title, started_at, status, local_user_name)\n" +
            "VALUES (?, ?, ?, ?, ?)\n" +
            "ON CONFLICT(id) DO UPDATE SET title = excluded.title";

        /// <summary>
        /// Upserting the same segment id again only moves end_ms. For example, a row inserted as
        /// 0–5000 and re-sent as 0–9000 ends at 9000, while its meeting, source and start stay as
        /// first written.
        /// </summary>
        public const string InsertAudioSegment =
            "INSERT INTO audio_segments (id, meeting_id, source, start_ms, end_ms)\n" +
            "VALUES (?, ?, ?, ?, ?)\n" +
            "ON CONFLICT(id) DO UPDATE SET end_ms = excluded.end_ms";

        public const string InsertSttWord =
            "INSERT INTO stt_words (meeting_id, segment_id, position, text, start_ms, end_ms)\n" +
            "VALUES (?, ?, ?, ?, ?, ?)";

        /// <summary>
        /// Parameters are meeting id, range start and range end. The range is half-open on
        /// start_ms: with 0 and 5000, a word starting at 4999 is returned and one starting at 5000
        /// is not, whatever its end. Words sharing a start_ms come out in position order.
        /// </summary>
        public const string WordsInRange =
            "SELECT segment_id, position, text, start_ms, end_ms FROM stt_words\n" +
            "WHERE meeting_id = ? AND start_ms >= ? AND start_ms < ?\n" +
            "ORDER BY start_ms, position";

        /// <summary>
        /// There is no conflict clause, so a row repeating an existing window_id, speaker_id and
        /// start_ms fails instead of replacing it.
        /// </summary>
        public const string InsertSpeakerSegment =
            "INSERT INTO speaker_segments\n" +
            "    (meeting_id, speaker_id, start_ms, end_ms, window_id, confidence)\n" +
            "VALUES (?, ?, ?, ?, ?, ?)";

        public const string SpeakerSegments =
            "SELECT speaker_id, start_ms, end_ms, window_id, confidence FROM speaker_segments\n" +
            "WHERE meeting_id = ? ORDER BY start_ms";

        /// <summary>
        /// On conflict, meeting_id and source keep their first values and every other column is
        /// overwritten.
        /// </summary>
        public const string UpsertTranscriptTurn =
            "INSERT INTO transcript_turns\n" +
            "    (id, meeting_id, source, speaker_id, start_ms, end_ms, raw_text, state, attribution)\n" +
            "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)\n" +
            "ON CONFLICT(id) DO UPDATE SET\n" +
            "    speaker_id = excluded.speaker_id,\n" +
            "    start_ms = excluded.start_ms,\n" +
            "    end_ms = excluded.end_ms,\n" +
            "    raw_text = excluded.raw_text,\n" +
            "    state = excluded.state,\n" +
            "    attribution = excluded.attribution";

        public const string TranscriptTurns =
            "SELECT id, source, speaker_id, start_ms, end_ms, raw_text, state, attribution,\n" +
            "       clean_text\n" +
            "FROM transcript_turns WHERE meeting_id = ? ORDER BY start_ms";

        public const string InsertStateItem =
            "INSERT INTO meeting_state (id, meeting_id, kind, text, assignee, source_ids, updated_at)\n" +
            "VALUES (?, ?, ?, ?, ?, ?, ?)";

        /// <summary>
        /// kind is text, so items come grouped in alphabetical kind order, oldest update first
        /// within each kind.
        /// </summary>
        public const string StateItems =
            "SELECT id, kind, text, assignee, source_ids FROM meeting_state\n" +
            "WHERE meeting_id = ? ORDER BY kind, updated_at";

        public const string UpsertSpeakerLabel =
            "INSERT INTO speaker_labels (meeting_id, speaker_id, label) VALUES (?, ?, ?)\n" +
            "ON CONFLICT(meeting_id, speaker_id) DO UPDATE SET label = excluded.label";

        /// <summary>
        /// DO NOTHING leaves an existing job untouched: re-enqueuing an id keeps its status,
        /// attempts and payload instead of resetting them.
        /// </summary>
        public const string EnqueueJob =
            "INSERT INTO processing_jobs (id, meeting_id, kind, status, payload, updated_at)\n" +
            "VALUES (?, ?, ?, ?, ?, ?)\n" +
            "ON CONFLICT(id) DO NOTHING";

        /// <summary>
        /// Parameters are status, last_error, attempts increment, updated_at and id. An increment
        /// of 1 counts an attempt (2 becomes 3), and 0 changes status without counting one.
        /// </summary>
        public const string UpdateJob =
            "UPDATE processing_jobs\n" +
            "SET status = ?, last_error = ?, attempts = attempts + ?, updated_at = ?\n" +
            "WHERE id = ?";

        /// <summary>
        /// Only rows whose status is exactly pending, running or retry are returned, oldest
        /// updated_at first. Any other status text is skipped.
        /// </summary>
        public const string JobsToResume =
            "SELECT id, kind, payload, attempts FROM processing_jobs\n" +
            "WHERE meeting_id = ? AND status IN ('pending', 'running', 'retry')\n" +
            "ORDER BY updated_at";
    }
}
