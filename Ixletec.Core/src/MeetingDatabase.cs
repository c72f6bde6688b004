using System.Text;
using Microsoft.Data.Sqlite;

namespace Ixletec.Core;

/// <summary>
/// One database per meeting.
///
/// With a database per meeting, a crash costs us, at most, the segment being
/// written when it went down — everything already saved is still there the
/// next time the app starts.
///
/// This class connects through Microsoft.Data.Sqlite: a single package, with
/// the native SQLite compiled in. Everything is synchronous: the database
/// queries here are small and specific.
/// </summary>
public sealed class MeetingDatabase : IDisposable
{
    /// Schema version. Migrations are idempotent and run on open: no one
    /// guarantees the meeting file is fresh.
    public const int SchemaVersion = 2;

    /// <summary>
    /// Applied in one transaction when user_version is below 1. Each statement uses IF NOT EXISTS,
    /// so rerunning it over existing tables changes nothing. Every child table cascades on delete
    /// from meetings, which takes effect only because the constructor turns foreign_keys on.
    /// </summary>
    private static readonly string[] SchemaV1 =
    {
        """
        CREATE TABLE IF NOT EXISTS meetings (
            id              TEXT PRIMARY KEY,
            title           TEXT NOT NULL,
            started_at      REAL NOT NULL,
            ended_at        REAL,
            status          TEXT NOT NULL,
            local_user_name TEXT NOT NULL,
            summary         TEXT
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS audio_segments (
            id         TEXT PRIMARY KEY,
            meeting_id TEXT NOT NULL REFERENCES meetings(id) ON DELETE CASCADE,
            source     TEXT NOT NULL,
            start_ms   INTEGER NOT NULL,
            end_ms     INTEGER NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS stt_words (
            meeting_id TEXT NOT NULL REFERENCES meetings(id) ON DELETE CASCADE,
            segment_id TEXT NOT NULL REFERENCES audio_segments(id) ON DELETE CASCADE,
            position   INTEGER NOT NULL,
            text       TEXT NOT NULL,
            start_ms   INTEGER NOT NULL,
            end_ms     INTEGER NOT NULL,
            PRIMARY KEY (segment_id, position)
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS speaker_segments (
            meeting_id TEXT NOT NULL REFERENCES meetings(id) ON DELETE CASCADE,
            speaker_id TEXT NOT NULL,
            start_ms   INTEGER NOT NULL,
            end_ms     INTEGER NOT NULL,
            window_id  INTEGER NOT NULL,
            confidence REAL NOT NULL DEFAULT 1.0,
            PRIMARY KEY (window_id, speaker_id, start_ms)
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS transcript_turns (
            id          TEXT PRIMARY KEY,
            meeting_id  TEXT NOT NULL REFERENCES meetings(id) ON DELETE CASCADE,
            source      TEXT NOT NULL,
            speaker_id  TEXT NOT NULL,
            start_ms    INTEGER NOT NULL,
            end_ms      INTEGER NOT NULL,
            raw_text    TEXT NOT NULL,
            state       TEXT NOT NULL,
            attribution TEXT NOT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS speaker_labels (
            meeting_id TEXT NOT NULL REFERENCES meetings(id) ON DELETE CASCADE,
            speaker_id TEXT NOT NULL,
            label      TEXT NOT NULL,
            PRIMARY KEY (meeting_id, speaker_id)
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS processing_jobs (
            id         TEXT PRIMARY KEY,
            meeting_id TEXT NOT NULL REFERENCES meetings(id) ON DELETE CASCADE,
            kind       TEXT NOT NULL,
            status     TEXT NOT NULL,
            attempts   INTEGER NOT NULL DEFAULT 0,
            payload    TEXT,
            last_error TEXT,
            updated_at REAL NOT NULL
        )
        """,
        "CREATE INDEX IF NOT EXISTS turns_by_time ON transcript_turns(meeting_id, start_ms)",
        "CREATE INDEX IF NOT EXISTS words_by_time ON stt_words(meeting_id, start_ms)",
        "CREATE INDEX IF NOT EXISTS speakers_by_time ON speaker_segments(meeting_id, start_ms)",
        "CREATE INDEX IF NOT EXISTS jobs_by_status ON processing_jobs(meeting_id, status)",
    };

    // ─── V2 ─────────────────────────────────────────────────────────────
    // Clean text per turn and a state table for decisions and action items.
    private static readonly string[] SchemaV2 =
    {
        "ALTER TABLE transcript_turns ADD COLUMN clean_text TEXT",
        """
        CREATE TABLE IF NOT EXISTS meeting_state (
            id          TEXT PRIMARY KEY,
            meeting_id  TEXT NOT NULL REFERENCES meetings(id) ON DELETE CASCADE,
            kind        TEXT NOT NULL,
            text        TEXT NOT NULL,
            assignee    TEXT,
            source_ids  TEXT NOT NULL,
            updated_at  REAL NOT NULL
        )
        """,
        "CREATE INDEX IF NOT EXISTS state_by_kind ON meeting_state(meeting_id, kind)",
    };

    /// <summary>
    /// The single connection, owned for the object's lifetime and closed by Dispose.
    /// </summary>
    private readonly SqliteConnection _db;
    /// <summary>
    /// Serialises every command, transaction and Dispose. Monitor locks are re-entrant, so a
    /// Transaction body can call Execute and Query on the same thread while the lock is held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The transaction that Transaction has open, or null. Command attaches it to each new command
    /// because Microsoft.Data.Sqlite rejects a command without it while a transaction is pending on
    /// the connection.
    /// </summary>
    private SqliteTransaction? _tx;

    /// <summary>
    /// Written into the meeting_id column of every insert and used as the filter of most queries
    /// and updates.
    /// </summary>
    public string MeetingId { get; }

    /// The meeting's file: <directory>/meeting.db.
    public string FilePath { get; }

    /// <summary>
    /// Creates the directory if needed and the file if absent, so the same call starts a new
    /// meeting and reopens one after a restart. Any schema upgrade is finished before the
    /// constructor returns.
    /// </summary>
    public MeetingDatabase(string directory, string meetingId)
    {
        MeetingId = meetingId;

        Directory.CreateDirectory(directory);
        FilePath = Path.Combine(directory, "meeting.db");

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = FilePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            // Pooling would hand back connections (and their pragmas); a
            // single owner with a lock is all this needs.
            Pooling = false,
        };
        _db = new SqliteConnection(builder.ToString());
        _db.Open();

        // WAL: the app can die mid-write without corrupting the file, and
        // saves go to a log file instead of rewriting the whole meeting.
        Execute("PRAGMA journal_mode = WAL");
        // Durability enough for a local app; a crash costs, at worst, the
        // last few writes already acknowledged.
        Execute("PRAGMA synchronous = NORMAL");
        // SQLite leaves foreign keys off on each new connection, so this line is what enforces the
        // meeting_id references and their ON DELETE CASCADE clauses.
        Execute("PRAGMA foreign_keys = ON");
        // Waits up to 5000 ms for a lock held by another connection to the same file before a
        // statement fails as busy.
        Execute("PRAGMA busy_timeout = 5000");

        // Runs before the constructor returns, so every public method sees the current schema.
        Migrate();
    }

    public void Dispose()
    {
        // Taking the lock makes Dispose wait for any running command or transaction to finish
        // before the connection closes.
        lock (_gate)
        {
            _db.Dispose();
        }
    }

    // ─── Schema / migration ────────────────────────────────────────────

    private void Migrate()
    {
        // user_version is 0 on a freshly created file, and FirstOrDefault also gives 0 if no row
        // comes back. A file at version 2 or above returns at once.
        int version = Query("PRAGMA user_version", r => r.GetInt32(0)).FirstOrDefault();
        if (version >= SchemaVersion) return;

        if (version < 1)
        {
            // The V1 step stores no version itself. A file whose V1 commit succeeded but whose V2
            // step failed reads 0 on the next open, and the IF NOT EXISTS statements rerun without
            // effect.
            Transaction(() =>
            {
                foreach (var sql in SchemaV1) Execute(sql);
            });
        }

        // The ALTER TABLE has no IF NOT EXISTS; it only runs once because version 2 is stored in
        // the same transaction and checked above.
        if (version < 2)
        {
            // Example: a file at version 1 skips the V1 block and runs only this one. A new file
            // at 0 runs both blocks in two separate commits.
            Transaction(() =>
            {
                foreach (var sql in SchemaV2) Execute(sql);
                Execute("PRAGMA user_version = 2");
            });
        }

        // Written outside the transactions, once both steps have committed; the V2 step has
        // already stored its version with its own commit.
        Execute($"PRAGMA user_version = {SchemaVersion}");
    }

    // ─── SQL helpers ───────────────────────────────────────────────────

    /// Builds a command with '?' positional parameters, bound in the order
    /// given.
    private SqliteCommand Command(string sql, object?[] bindings)
    {
        // Created while the caller holds the lock. Execute and Query dispose it after use.
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        // Null outside Transaction, so the command runs in autocommit.
        cmd.Transaction = _tx;
        for (int i = 0; i < bindings.Length; i++)
        {
            // DBNull.Value for "missing": Microsoft.Data.Sqlite does not
            // accept a .NET null as a parameter value.
            cmd.Parameters.AddWithValue($"@p{i + 1}", bindings[i] ?? DBNull.Value);
        }
        // Rebind '?' to @pN; the set order is the one the caller used.
        if (bindings.Length > 0)
        {
            int seq = 0;
            cmd.CommandText = System.Text.RegularExpressions.Regex.Replace(
                sql, @"\?", _ => $"@p{++seq}");
        }
        return cmd;
    }

    /// Runs an inserting/modifying statement. Returns the number of affected rows.
    public int Execute(string sql, params object?[] bindings)
    {
        lock (_gate)
        {
            using var cmd = Command(sql, bindings);
            return cmd.ExecuteNonQuery();
        }
    }

    /// Runs a query and maps each row.
    public List<T> Query<T>(string sql, Func<SqliteDataReader, T> row, params object?[] bindings)
    {
        lock (_gate)
        {
            // All rows are read into the list before the lock is released, so the reader never
            // outlives the lock and the row mapper runs while it is held.
            using var cmd = Command(sql, bindings);
            using var reader = cmd.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read()) rows.Add(row(reader));
            return rows;
        }
    }

    /// Opens an explicit transaction; body's nested writes run inside it.
    public void Transaction(Action body)
    {
        lock (_gate)
        {
            // Calls while a transaction is already underway just run the body
            // inside the outer one.
            if (_tx is not null)
            {
                // No savepoint is taken. An exception from this body propagates to the outer
                // Transaction, which rolls back everything, including the outer body's earlier
                // writes.
                body();
                return;
            }

            // Stored in _tx before the body runs so that every command the body builds through
            // Command joins it.
            _tx = _db.BeginTransaction();
            try
            {
                body();
                _tx.Commit();
            }
            catch
            {
                // On any exception, every write from the body is undone, nested calls included,
                // and the exception is rethrown to the caller.
                _tx.Rollback();
                throw;
            }
            finally
            {
                _tx.Dispose();
                // Reset in finally so later commands run in autocommit and the next Transaction
                // call opens a fresh transaction.
                _tx = null;
            }
        }
    }

    // ─── Types and serialization ────────────────────────────────────────

    private static double Unix(DateTimeOffset date) => date.ToUnixTimeMilliseconds() / 1000.0;

    /// The enum member's name in lowerCamel: its first character lowercased.
    private static string Raw<TEnum>(TEnum value) where TEnum : struct, Enum
    {
        // Example: AudioTrack.SystemAudio becomes "systemAudio". This lowerCamel text is what the
        // SQL literals in UnfinishedJobs compare against.
        string raw = value.ToString();
        return char.ToLowerInvariant(raw[0]) + raw[1..];
    }

    /// <summary>
    /// Case is ignored, so the lowerCamel text written by Raw reads back as the same member. Text
    /// that names no member gives the fallback instead of throwing.
    /// </summary>
    private static TEnum Parse<TEnum>(string raw, TEnum fallback) where TEnum : struct, Enum =>
        Enum.TryParse<TEnum>(raw, ignoreCase: true, out var value) ? value : fallback;

    /// <summary>
    /// Maps SQL NULL to null for the nullable columns clean_text, assignee and payload.
    /// </summary>
    private static string? OptionalText(SqliteDataReader r, int i) =>
        r.IsDBNull(i) ? null : r.GetString(i);

    // ─── Meetings ──────────────────────────────────────────────────────

    public void CreateMeeting(string title, DateTimeOffset startedAt, string localUserName)
    {
        // The upsert keeps a repeated call from failing on the primary key. Only the title
        // changes, while started_at, status and local_user_name keep their first values. New rows
        // start with the Recording status.
        Execute(
            """
            INSERT INTO meetings (id, title, started_at, status, local_user_name)
            VALUES (?, ?, ?, ?, ?)
            ON CONFLICT(id) DO UPDATE SET title = excluded.title
            """,
            MeetingId, title, Unix(startedAt),
            Raw(MeetingStatus.Recording), localUserName);
    }

    public void SetStatus(MeetingStatus status, DateTimeOffset? endedAt = null)
    {
        // COALESCE keeps the stored ended_at when endedAt is null, so a status change without an
        // end time does not erase one already recorded. Example: an end time 1500 ms after the
        // epoch is stored as 1.5.
        Execute(
            "UPDATE meetings SET status = ?, ended_at = COALESCE(?, ended_at) WHERE id = ?",
            Raw(status), endedAt is { } d ? Unix(d) : null, MeetingId);
    }

    /// <summary>
    /// Null when the meeting row does not exist yet, since FirstOrDefault runs over an empty list.
    /// An unrecognised status string reads as Recording.
    /// </summary>
    public MeetingStatus? Status() =>
        Query(
            "SELECT status FROM meetings WHERE id = ?",
            r => (MeetingStatus?)Parse(r.GetString(0), MeetingStatus.Recording),
            MeetingId).FirstOrDefault();

    /// <summary>
    /// Changes no row if CreateMeeting has not run yet.
    /// </summary>
    public void SetSummary(string summary) =>
        Execute("UPDATE meetings SET summary = ? WHERE id = ?", summary, MeetingId);

    // ─── Audio ─────────────────────────────────────────────────────────

    public void Insert(AudioSegmentRecord segment)
    {
        // Inserting a segment again with the same id only updates its end_ms. Source and start_ms
        // stay as first written.
        Execute(
            """
            INSERT INTO audio_segments (id, meeting_id, source, start_ms, end_ms)
            VALUES (?, ?, ?, ?, ?)
            ON CONFLICT(id) DO UPDATE SET end_ms = excluded.end_ms
            """,
            segment.Id, MeetingId, Raw(segment.Source), segment.StartMs, segment.EndMs);
    }

    public List<AudioSegmentRecord> Segments(AudioTrack? source = null)
    {
        // The source filter compares against the lowerCamel text from Raw. Results are ordered by
        // start time in both cases.
        string sql = source is null
            ? "SELECT id, source, start_ms, end_ms FROM audio_segments WHERE meeting_id = ? ORDER BY start_ms"
            : "SELECT id, source, start_ms, end_ms FROM audio_segments WHERE meeting_id = ? AND source = ? ORDER BY start_ms";

        object?[] bindings = source is null
            ? new object?[] { MeetingId }
            : new object?[] { MeetingId, Raw(source.Value) };

        // Source text that names no member reads as SystemAudio.
        return Query(sql, r => new AudioSegmentRecord
        {
            Id = r.GetString(0),
            Source = Parse(r.GetString(1), AudioTrack.SystemAudio),
            StartMs = r.GetInt32(2),
            EndMs = r.GetInt32(3),
        }, bindings);
    }

    // ─── Transcription ─────────────────────────────────────────────────

    /// Replaces the segment's words (re-transcription is idempotent).
    public void ReplaceWords(string segmentId, IEnumerable<WordRecord> words)
    {
        // The delete and the inserts share one transaction, so a failure midway keeps the previous
        // words. An empty sequence just removes them.
        Transaction(() =>
        {
            Execute("DELETE FROM stt_words WHERE segment_id = ?", segmentId);
            foreach (var w in words)
            {
                Execute(
                    """
                    INSERT INTO stt_words (meeting_id, segment_id, position, text, start_ms, end_ms)
                    VALUES (?, ?, ?, ?, ?, ?)
                    """,
                    MeetingId, w.SegmentId, w.Position, w.Text, w.StartMs, w.EndMs);
            }
        });
    }

    /// <summary>
    /// Only start_ms is tested, as a half-open range. A word that starts before endMs and ends
    /// after it is included. Example: Words(1000, 2000) returns words starting from 1000 to 1999
    /// ms. The defaults cover every word.
    /// </summary>
    public List<WordRecord> Words(int startMs = 0, int endMs = int.MaxValue) =>
        Query(
            """
            SELECT segment_id, position, text, start_ms, end_ms FROM stt_words
            WHERE meeting_id = ? AND start_ms >= ? AND start_ms < ?
            ORDER BY start_ms, position
            """,
            r => new WordRecord(r.GetString(0), r.GetInt32(1), r.GetString(2), r.GetInt32(3), r.GetInt32(4)),
            MeetingId, startMs, (long)endMs);

    // ─── Speakers ──────────────────────────────────────────────────────

    public void ReplaceSpeakerSegments(int windowId, IEnumerable<SpeakerSegmentRecord> records)
    {
        // Replaces the rows of one window_id atomically. A duplicate (window_id, speaker_id,
        // start_ms) among the records breaks the primary key and rolls back the delete as well.
        Transaction(() =>
        {
            Execute("DELETE FROM speaker_segments WHERE meeting_id = ? AND window_id = ?", MeetingId, windowId);
            foreach (var s in records)
            {
                Execute(
                    """
                    INSERT INTO speaker_segments
                        (meeting_id, speaker_id, start_ms, end_ms, window_id, confidence)
                    VALUES (?, ?, ?, ?, ?, ?)
                    """,
                    MeetingId, s.SpeakerId, s.StartMs, s.EndMs, s.WindowId, s.Confidence);
            }
        });
    }

    /// <summary>
    /// Returns rows from all windows ordered only by start, so segments from different windows can
    /// interleave or overlap.
    /// </summary>
    public List<SpeakerSegmentRecord> SpeakerSegments() =>
        Query(
            """
            SELECT speaker_id, start_ms, end_ms, window_id, confidence FROM speaker_segments
            WHERE meeting_id = ? ORDER BY start_ms
            """,
            r => new SpeakerSegmentRecord(r.GetString(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3), r.GetDouble(4)),
            MeetingId);

    // ─── Turns ─────────────────────────────────────────────────────────

    public void Upsert(IEnumerable<TurnRecord> turns)
    {
        // The whole batch is one transaction, so either every turn is written or none is. On
        // conflict, source, meeting_id and clean_text are left as they are, so a turn whose raw
        // text changes keeps its old cleaned text until SetCleanText or ClearCleanText changes it.
        Transaction(() =>
        {
            foreach (var t in turns)
            {
                Execute(
                    """
                    INSERT INTO transcript_turns
                        (id, meeting_id, source, speaker_id, start_ms, end_ms, raw_text, state, attribution)
                    VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)
                    ON CONFLICT(id) DO UPDATE SET
                        speaker_id = excluded.speaker_id,
                        start_ms = excluded.start_ms,
                        end_ms = excluded.end_ms,
                        raw_text = excluded.raw_text,
                        state = excluded.state,
                        attribution = excluded.attribution
                    """,
                    t.Id, MeetingId, Raw(t.Source), t.SpeakerId, t.StartMs, t.EndMs,
                    t.RawText, Raw(t.State), Raw(t.Attribution));
            }
        });
    }

    /// <summary>
    /// Unrecognised enum text falls back to SystemAudio, Provisional and Unknown. clean_text was
    /// added in V2 and stays null until SetCleanText sets it.
    /// </summary>
    public List<TurnRecord> Turns() =>
        Query(
            """
            SELECT id, source, speaker_id, start_ms, end_ms, raw_text, state, attribution,
                   clean_text
            FROM transcript_turns WHERE meeting_id = ? ORDER BY start_ms
            """,
            r => new TurnRecord
            {
                Id = r.GetString(0),
                Source = Parse(r.GetString(1), AudioTrack.SystemAudio),
                SpeakerId = r.GetString(2),
                StartMs = r.GetInt32(3),
                EndMs = r.GetInt32(4),
                RawText = r.GetString(5),
                State = Parse(r.GetString(6), TurnState.Provisional),
                Attribution = Parse(r.GetString(7), AttributionSource.Unknown),
                CleanText = OptionalText(r, 8),
            },
            MeetingId);

    // ─── Digestion + state ─────────────────────────────────────────────

    /// Stores the cleaned text of a turn.
    ///
    /// The optional [rawText] guard avoids overwriting a result when the
    /// turn's raw text changed while the cleanup was being worked on.
    public void SetCleanText(string text, string turnId, string? rawText = null)
    {
        // When rawText is given, the update matches no row if the stored raw_text differs, so
        // cleaned text built from outdated raw text is dropped without an error.
        if (rawText is null)
            Execute("UPDATE transcript_turns SET clean_text = ? WHERE id = ? AND meeting_id = ?",
                text, turnId, MeetingId);
        else
            Execute(
                "UPDATE transcript_turns SET clean_text = ? WHERE id = ? AND meeting_id = ? AND raw_text = ?",
                text, turnId, MeetingId, rawText);
    }

    /// Clears the digestion so the next pass re-reviews the turn.
    public void ClearCleanText(string turnId) =>
        Execute("UPDATE transcript_turns SET clean_text = NULL WHERE id = ? AND meeting_id = ?",
            turnId, MeetingId);

    /// <summary>
    /// Loads every turn and filters in memory, keeping start-time order. Turns with empty raw text
    /// are never returned.
    /// </summary>
    public List<TurnRecord> TurnsNeedingCleanup() =>
        Turns().Where(t => t.CleanText is null && t.RawText.Length > 0).ToList();

    public void ReplaceState(IEnumerable<MeetingStateItem> items)
    {
        // The whole state set is swapped in one transaction, so a failure midway keeps the old
        // set. An empty sequence clears it.
        Transaction(() =>
        {
            Execute("DELETE FROM meeting_state WHERE meeting_id = ?", MeetingId);
            foreach (var item in items)
            {
                // Source turn ids are stored comma-joined, e.g. ["t1", "t2"] as "t1,t2".
                // updated_at is read separately for each item at insert time, in Unix seconds.
                Execute(
                    """
                    INSERT INTO meeting_state (id, meeting_id, kind, text, assignee, source_ids, updated_at)
                    VALUES (?, ?, ?, ?, ?, ?, ?)
                    """,
                    item.Id, MeetingId, Raw(item.Kind), item.Text, item.Assignee,
                    string.Join(",", item.SourceTurnIds), Unix(DateTimeOffset.Now));
            }
        });
    }

    /// <summary>
    /// Ordered by kind text, then by insertion time. The split drops empty entries, so an empty id
    /// list stored as "" reads back empty. Unknown kinds read as Summary.
    /// </summary>
    public List<MeetingStateItem> State() =>
        Query(
            """
            SELECT id, kind, text, assignee, source_ids FROM meeting_state
            WHERE meeting_id = ? ORDER BY kind, updated_at
            """,
            r => new MeetingStateItem
            {
                Id = r.GetString(0),
                Kind = Parse(r.GetString(1), MeetingStateItem.ItemKind.Summary),
                Text = r.GetString(2),
                Assignee = OptionalText(r, 3),
                SourceTurnIds = r.GetString(4).Split(',', StringSplitOptions.RemoveEmptyEntries).ToList(),
            },
            MeetingId);

    // ─── Labels ────────────────────────────────────────────────────────

    public void SetLabel(string label, string speakerId)
    {
        // Upserts on the (meeting_id, speaker_id) key, so setting a label again replaces the old
        // one.
        Execute(
            """
            INSERT INTO speaker_labels (meeting_id, speaker_id, label) VALUES (?, ?, ?)
            ON CONFLICT(meeting_id, speaker_id) DO UPDATE SET label = excluded.label
            """,
            MeetingId, speakerId, label);
    }

    /// <summary>
    /// The primary key allows one label per speaker in this meeting, so ToDictionary meets no
    /// duplicate keys.
    /// </summary>
    public Dictionary<string, string> Labels() =>
        Query("SELECT speaker_id, label FROM speaker_labels WHERE meeting_id = ?",
            r => (r.GetString(0), r.GetString(1)), MeetingId)
            .ToDictionary(x => x.Item1, x => x.Item2);

    // ─── Jobs ──────────────────────────────────────────────────────────

    public void Enqueue(JobKind kind, string? payload = null, string? id = null)
    {
        // With an id supplied, enqueueing it again does nothing and leaves the existing job's
        // status and attempts unchanged. Without one, a new uppercase GUID makes each call a
        // separate job. Jobs start as pending with attempts at 0.
        Execute(
            """
            INSERT INTO processing_jobs (id, meeting_id, kind, status, payload, updated_at)
            VALUES (?, ?, ?, ?, ?, ?)
            ON CONFLICT(id) DO NOTHING
            """,
            id ?? Guid.NewGuid().ToString().ToUpperInvariant(), MeetingId, Raw(kind),
            Raw(JobStatus.Pending), payload, Unix(DateTimeOffset.Now));
    }

    public void Update(string jobId, JobStatus status, string? error = null)
    {
        // attempts grows by one only on a move to Running. last_error is overwritten on every
        // call, so a null error clears it. Example: Running gives 1, another status keeps 1, and
        // Running again gives 2.
        Execute(
            """
            UPDATE processing_jobs
            SET status = ?, last_error = ?, attempts = attempts + ?, updated_at = ?
            WHERE id = ?
            """,
            Raw(status), error, status == JobStatus.Running ? 1 : 0,
            Unix(DateTimeOffset.Now), jobId);
    }

    /// <summary>
    /// The status literals must equal the lowerCamel text that Raw writes for JobStatus members.
    /// The job untouched longest comes first. Unknown kinds read as Transcription.
    /// </summary>
    public List<(string Id, JobKind Kind, string? Payload, int Attempts)> UnfinishedJobs() =>
        Query(
            """
            SELECT id, kind, payload, attempts FROM processing_jobs
            WHERE meeting_id = ? AND status IN ('pending', 'running', 'retry')
            ORDER BY updated_at
            """,
            r => (r.GetString(0), Parse(r.GetString(1), JobKind.Transcription),
                  OptionalText(r, 2), r.GetInt32(3)),
            MeetingId);
}
