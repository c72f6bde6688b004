using System.Text.Json;

namespace Ixletec.Core;

/// <summary>
/// What Ixletec heard from the microphone — kept so the user can re-read or copy it later.
/// </summary>
public sealed record DictationRecord
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTimeOffset Date { get; init; } = DateTimeOffset.Now;
    public string Text { get; init; } = "";

    /// <summary>
    /// Executable of the window the text was dictated into. <c>null</c> when unknown.
    /// </summary>
    public string? TargetApp { get; init; }

    /// <summary>Wall-clock time for the whole recording, stop to injected text.</summary>
    public double LatencyMs { get; init; }

    /// <summary>
    /// Where that time went, as the one-line summary of <c>DictationTimings</c>. Stored whole so the
    /// entry shows it and stats can add it up.
    /// </summary>
    public string Timings { get; init; } = "";

    /// <summary>
    /// Code of the language detected for the audio, e.g. "en".
    /// </summary>
    public string? Language { get; init; }

    /// <summary>Whitespace-separated words.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int WordCount => Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
    [System.Text.Json.Serialization.JsonIgnore]
    public int CharacterCount => Text.Length;
}



/// <summary>How much one app has been dictated into.</summary>
/// <param name="Dictations">Dictations counted.</param>
/// <param name="Words">Words of text produced.</param>
/// <param name="Characters">Characters of text produced.</param>
/// <param name="TotalSeconds">Wall-clock time those dictations took.</param>
public sealed record AppUsage(
    string App, int Dictations, int Words, int Characters, double TotalSeconds)
{
    /// <summary>
    /// How long the same text would have taken to type at 40 WPM, less the time dictation took.
    /// </summary>
    public double EstimatedTypingSecondsSaved => Math.Max(0, Words / 40.0 * 60 - TotalSeconds);
}

/// <summary>
/// Per-app usage bucketed by day, kept after history expires. Small — a day is one row per
/// application used.
/// </summary>
public sealed class DictationStats
{
    /// <summary>
    /// One day's usage of one application. <see cref="Day"/> is local midnight, carrying the offset
    /// the entry was made under; <see cref="App"/> is the executable name, or "Unknown".
    /// </summary>
    public sealed record Entry
    {
        public DateTimeOffset Day { get; set; }
        public string App { get; set; } = "";
        public int Dictations { get; set; }
        public int Words { get; set; }
        public int Characters { get; set; }
        public double Seconds { get; set; }
    }

    /// <summary>
    /// Local midnight carrying the current offset. Whole-day buckets are the right grain for a
    /// usage chart and keep the entry count bounded by days x apps.
    /// </summary>
    private static DateTimeOffset StartOfDay(DateTimeOffset d) =>
        new(d.LocalDateTime.Date, TimeZoneInfo.Local.GetUtcOffset(d.LocalDateTime.Date));

    public List<Entry> Entries { get; set; } = new();

    /// <summary>
    /// Ids already folded in. Records and stats are written separately, so Ixletec can die between
    /// the two; without this, picking the pending records up again would count them twice for the
    /// rest of that day's totals. Bounded — only recently added records can be re-offered — so it
    /// cannot grow with history.
    /// </summary>
    public List<string> CountedIds { get; set; } = new();
    private const int CountedIdLimit = 2000;

    /// <summary>Folds one record into its day's bucket; a record already counted is skipped.</summary>
    public void Add(DictationRecord record)
    {
        string id = record.Id.ToString();
        // Linear scan over at most CountedIdLimit strings per record added.
        if (CountedIds.Contains(id)) return;
        CountedIds.Add(id);
        // Oldest ids sit at the front, so trimming from index 0 keeps the 2000 most recent; at
        // 2001 ids the first one is dropped.
        if (CountedIds.Count > CountedIdLimit)
            CountedIds.RemoveRange(0, CountedIds.Count - CountedIdLimit);

        var day = StartOfDay(record.Date);
        string app = record.TargetApp ?? "Unknown";
        // A record is keyed by local day and app together, so the same app on two days, or two
        // apps on one day, get separate buckets; a null TargetApp shares the "Unknown" bucket.
        var entry = Entries.FirstOrDefault(e => e.Day == day && e.App == app);
        if (entry is null) Entries.Add(entry = new Entry { Day = day, App = app });
        entry.Dictations += 1;
        entry.Words += record.WordCount;
        entry.Characters += record.CharacterCount;
        entry.Seconds += record.LatencyMs / 1000.0;
    }

    /// <summary>
    /// Usage grouped by application, busiest first. <paramref name="since"/> restricts to a date
    /// range; null is the whole recorded history.
    /// </summary>
    public List<AppUsage> UsageByApp(DateTimeOffset? since = null) =>
        Entries.Where(e => since is null || e.Day >= since)
            .GroupBy(e => e.App)
            .Select(g => new AppUsage(g.Key,
                g.Sum(e => e.Dictations), g.Sum(e => e.Words),
                g.Sum(e => e.Characters), g.Sum(e => e.Seconds)))
            .OrderByDescending(u => u.Words)
            .ToList();

    /// <summary>
    /// Words per day over the last <paramref name="days"/> days, oldest first, zero-filled so the
    /// chart has an honest gap on days with nothing rather than joining the points across them.
    /// </summary>
    public List<(DateTimeOffset Day, int Words)> WordsPerDay(int days = 14, DateTimeOffset? now = null)
    {
        var today = StartOfDay(now ?? DateTimeOffset.Now);
        // Range(0, 14) reversed gives offsets 13..0, so the list runs from 13 days ago to today; a
        // zero or negative days yields an empty list.
        return Enumerable.Range(0, days)
            .Reverse()
            .Select(offset =>
            {
                var day = today.AddDays(-offset);
                // Matched on the calendar date alone, ignoring offset, so a bucket written under a
                // different UTC offset still lands on its day.
                return (day, Entries.Where(e => e.Day.Date == day.Date).Sum(e => e.Words));
            })
            .ToList();
    }

    /// <summary>
    /// The earliest day with any recorded usage, or null when nothing has ever been counted — so the
    /// statistics tab can offer an "all time" range that actually covers dictations past the raw log.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTimeOffset? FirstDay => Entries.Count == 0 ? null : Entries.Min(e => e.Day);

    [System.Text.Json.Serialization.JsonIgnore]
    public int TotalWords => Entries.Sum(e => e.Words);
    [System.Text.Json.Serialization.JsonIgnore]
    public int TotalDictations => Entries.Sum(e => e.Dictations);

    /// <summary>
    /// Drops buckets older than the longest range anything reads. The count of days with any use is
    /// bounded by time, so app variety is the only other axis and it is small.
    /// </summary>
    public void Trim(int days = 400, DateTimeOffset? now = null)
    {
        // With the default 400 days, a bucket dated exactly 400 local days before today is kept
        // and anything earlier is removed.
        var cutoff = StartOfDay(now ?? DateTimeOffset.Now).AddDays(-days);
        Entries.RemoveAll(e => e.Day < cutoff);
    }
}

/// <summary>
/// Past dictations, persisted so nothing is lost when Ixletec restarts.
/// </summary>
public sealed class DictationStore
{
    private readonly string _file;
    private readonly string _statsFile;
    private readonly int _limit;
    public int RetentionHours { get; set; }
    public event Action? Changed;

    /// <summary>
    /// Writers to <see cref="Records"/> take this lock.
    /// </summary>
    private readonly object _gate = new();
    public List<DictationRecord> Records { get; private set; } = new();
    public DictationStats Stats { get; private set; } = new();

    public DictationStore(string? directory = null, int limit = 500, int retentionHours = 5)
    {
        _file = Path.Combine(directory ?? Paths.Root, "dictations.json");
        _statsFile = Path.Combine(directory ?? Paths.Root, "dictation-stats.json");
        _limit = limit;
        RetentionHours = retentionHours;
        Load();
        LoadStats();
        // Replay the raw log so history that was already on disk still counts. Counted-id tracking
        // makes this idempotent, so it costs nothing afterwards.
        // Compared by serialized value rather than counter so a stats file that was already up to
        // date is not rewritten on every start.
        var before = JsonSerializer.Serialize(Stats.Entries, IxletecJson.Options);
        // Oldest first, so the day buckets accumulate in order.
        foreach (var r in Records.AsEnumerable().Reverse()) Stats.Add(r);
        // Trimmed after the replay so buckets revived from the raw log are held to the same
        // 400-day window.
        Stats.Trim();
        if (JsonSerializer.Serialize(Stats.Entries, IxletecJson.Options) != before) SaveStats();
        // Runs after the replay, so records about to expire are still counted into Stats before
        // they leave the log.
        Expire(save: true);
    }

    public void Add(DictationRecord record)
    {
        lock (_gate)
        {
            Records.Insert(0, record);
            // Newest records are at index 0, so cutting from _limit onward drops the oldest; with
            // the default 500, a 501st record removes the last one.
            if (Records.Count > _limit) Records.RemoveRange(_limit, Records.Count - _limit);
            // Stats are updated and saved before the records file, so a crash in between leaves
            // the record counted but not yet in the log rather than the reverse; its id in
            // CountedIds stops a recount if it is re-offered.
            Stats.Add(record);
            SaveStats();
            // Runs before every write, so a retention sweep that found something to drop has its
            // result picked up here rather than needing a second save of its own.
            Expire(save: false);
            Save();
        }
        // Raised outside the lock so handlers that read or change the store do not run while the
        // lock is held.
        Changed?.Invoke();
    }

    /// <summary>
    /// Keeps the most recent <see cref="RetentionHours"/> hours of history and drops
    /// everything older. A zero or negative window keeps everything.
    /// Returns how many entries were dropped.
    /// </summary>
    public int Expire(DateTimeOffset? now = null, bool save = true)
    {
        if (RetentionHours <= 0) return 0;
        // With the default 5 hours, at 12:00 anything dated before 07:00 is dropped.
        var cutoff = (now ?? DateTimeOffset.Now).AddHours(-RetentionHours);
        int removed;
        // Only the removal is locked; Save and Changed run after the lock is released.
        lock (_gate) removed = Records.RemoveAll(r => r.Date < cutoff);
        if (removed > 0 && save)
        {
            Save();
            Changed?.Invoke();
        }
        return removed;
    }

    public void Update(DictationRecord record)
    {
        lock (_gate)
        {
            int i = Records.FindIndex(r => r.Id == record.Id);
            // An id no longer present, for example one already expired or deleted, is ignored
            // without raising Changed.
            if (i < 0) return;
            Records[i] = record;
            Save();
        }
        Changed?.Invoke();
    }

    public void Delete(DictationRecord record)
    {
        lock (_gate)
        {
            // Records is filtered by id, so a record whose id is absent leaves the list unchanged
            // but still saves and raises Changed.
            Records.RemoveAll(r => r.Id == record.Id);
            // Deliberately not subtracted from Stats: stats outlive records, which is the point.
            Save();
        }
        Changed?.Invoke();
    }

    public void Clear()
    {
        lock (_gate)
        {
            // A fresh list replaces the old one instead of clearing it in place, so Stats keeps
            // every count already folded in.
            Records = new();
            Save();
        }
        Changed?.Invoke();
    }

    private void Load()
    {
        try
        {
            if (File.Exists(_file))
                Records = JsonSerializer.Deserialize<List<DictationRecord>>(File.ReadAllText(_file), IxletecJson.Options) ?? new();
        }
        catch (Exception) { Records = new(); }
    }

    private void Save()
    {
        try { AtomicWrite(_file, JsonSerializer.Serialize(Records, IxletecJson.Pretty)); }
        catch (Exception ex) { Log.File("could not save history: " + ex.Message); }
    }

    private void LoadStats()
    {
        try
        {
            // A corrupt stats file falls back to empty stats, and the constructor's replay then
            // rebuilds what the raw log still holds.
            if (File.Exists(_statsFile))
                Stats = JsonSerializer.Deserialize<DictationStats>(File.ReadAllText(_statsFile), IxletecJson.Options) ?? new();
        }
        catch (Exception) { Stats = new(); }
    }

    private void SaveStats()
    {
        // Derived from the log — regenerable by design — so a failed write only costs a recount at
        // next start rather than being surfaced.
        try { AtomicWrite(_statsFile, JsonSerializer.Serialize(Stats, IxletecJson.Pretty)); }
        catch (Exception) { }
    }

    private static void AtomicWrite(string path, string content)
    {
        // Content is written to a sibling temporary file and moved over the target, so a crash
        // during the write leaves the previous file whole.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, content);
        File.Move(tmp, path, overwrite: true);
    }
}
