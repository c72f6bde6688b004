using System.Globalization;
using System.Text.Json;

namespace Ixletec.Core;

/// <summary>A transcript as loaded from disk, with the derived values the UI needs.</summary>
public sealed class StoredTranscript
{
    public string Id { get; }
    public MeetingTranscript Transcript { get; }
    public string MarkdownPath { get; }
    public string JsonPath { get; }
    public string SearchIndex { get; }

    public string Title => Transcript.Title;
    public DateTimeOffset Date => Transcript.StartedAt;

    public StoredTranscript(MeetingTranscript transcript, string markdownPath, string jsonPath)
    {
        // Without an id, the start time serves as the key. Update matches meetings on this key.
        Id = transcript.Id ?? transcript.StartedAt.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        Transcript = transcript;
        MarkdownPath = markdownPath;
        JsonPath = jsonPath;
        // Lower-cased once here, so that Filtered only has to lower-case the query.
        SearchIndex = string.Join(" ",
                new[] { transcript.Title, transcript.Summary ?? "" }
                .Concat(transcript.Participants)
                .Concat(transcript.Segments.Select(s => s.Speaker + " " + s.Text)))
            .ToLowerInvariant();
    }

    /// <summary>A frozen copy of a transcript that is about to be shown again:
    /// heavy generation results have to apply to the meeting as it is then, not
    /// the copy the UI loaded before it finished.</summary>
    public static StoredTranscript Snapshot(MeetingTranscript transcript, string markdownPath) =>
        new(transcript.Clone(), markdownPath, Path.ChangeExtension(markdownPath, ".json"));

    public List<string> Speakers
    {
        get
        {
            var speakers = new List<string>();
            foreach (var segment in Transcript.Segments.OrderBy(s => s.Start))
                if (!speakers.Contains(segment.Speaker)) speakers.Add(segment.Speaker);
            return TranscriptLabels.People(speakers);
        }
    }
}

/// <summary>
/// Source of truth is each meeting's .json. The .md exported beside it is a
/// derived view and is rewritten from the .json whenever its content differs.
/// </summary>
public sealed class TranscriptStore
{
    private readonly string _directory;
    /// <summary>
    /// The cache is static, so it is shared by every store and guarded by ParsedGate. It is keyed
    /// by full path and ignores case.
    /// </summary>
    private static readonly Dictionary<string, (DateTime modified, long length, StoredTranscript stored)> Parsed =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly object ParsedGate = new();

    public List<StoredTranscript> Transcripts { get; private set; } = new();
    public string? LoadError { get; private set; }
    public event Action? Changed;

    public TranscriptStore(string? directory = null)
    {
        _directory = directory ?? Paths.Transcripts;
    }

    public void Reload()
    {
        var loaded = new List<StoredTranscript>();
        var failures = 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (Directory.Exists(_directory))
        {
            foreach (var file in Directory.GetFiles(_directory, "*.json"))
            {
                seen.Add(file);
                var info = new FileInfo(file);
                StoredTranscript? stored = null;
                lock (ParsedGate)
                {
                    // A cache hit needs the same write time and length, and the .md still present.
                    // Otherwise the file is parsed and exported again.
                    if (Parsed.TryGetValue(file, out var cached)
                        && cached.modified == info.LastWriteTimeUtc
                        && cached.length == info.Length
                        && File.Exists(cached.stored.MarkdownPath))
                    {
                        stored = cached.stored;
                    }
                }
                if (stored is not null) { loaded.Add(stored); continue; }
                MeetingTranscript? transcript;
                try { transcript = JsonSerializer.Deserialize<MeetingTranscript>(File.ReadAllText(file), IxletecJson.Options); }
                catch (Exception) { transcript = null; }
                // Unreadable or empty JSON is counted as a failure and left out of the list. It is
                // not deleted.
                if (transcript is null) { failures++; continue; }
                var md = Path.ChangeExtension(file, ".md");
                var content = TranscriptExporter.Markdown(transcript);
                var exported = true;
                // The .md is only rewritten when its content differs.
                try { if (!File.Exists(md) || File.ReadAllText(md) != content) File.WriteAllText(md, content); }
                catch (Exception) { failures++; exported = false; }
                var item = new StoredTranscript(transcript, md, file);
                // Never cache a .md we failed to write: if .json's timestamp
                // survives a rewind, the export would otherwise stay missing forever.
                if (exported)
                    lock (ParsedGate) Parsed[file] = (info.LastWriteTimeUtc, info.Length, item);
                loaded.Add(item);
            }
        }
        lock (ParsedGate) // forget meetings that were deleted since the last scan
        {
            // Only entries for this store's directory are removed; entries from other directories
            // are left alone.
            foreach (var key in Parsed.Keys.Where(k => string.Equals(Path.GetDirectoryName(k), _directory.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase) && !seen.Contains(k)).ToList())
                Parsed.Remove(key);
        }
        Transcripts = loaded.OrderByDescending(t => t.Date).ToList();
        LoadError = failures > 0 ? $"{failures} transcript(s) could not be read or exported." : null;
        Changed?.Invoke();
    }

    public List<StoredTranscript> Filtered(string query)
    {
        var q = query.Trim().ToLowerInvariant();
        if (q.Length == 0) return Transcripts;
        var terms = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Every term must appear as a substring somewhere in the index; the order of terms doesn't
        // matter.
        return Transcripts.Where(t => terms.All(t.SearchIndex.Contains)).ToList();
    }

    /// <summary>Null when the edit asked for the current name.</summary>
    public StoredTranscript? Rename(StoredTranscript stored, string newTitle)
    {
        var cleaned = newTitle.Trim();
        return cleaned.Length == 0 || cleaned == stored.Transcript.Title
            ? null : Update(stored, t => t.Title = cleaned);
    }

    /// <summary>Applies a change to a meeting by loading its CURRENT file and
    /// re-saving, not the copy the UI holds, so the change lands on the
    /// meeting as it is on disk now.</summary>
    public StoredTranscript Update(StoredTranscript stored, Action<MeetingTranscript> change)
    {
        // Reloading first ensures the change applies to what is on disk now.
        Reload();
        var current = Transcripts.FirstOrDefault(t => t.Id == stored.Id)
            ?? throw new FileNotFoundException("The meeting is no longer on disk.");
        var updated = current.Transcript.Clone();
        change(updated);
        var saved = TranscriptExporter.Write(updated, _directory, current.MarkdownPath);
        // Reloading afterwards brings Transcripts and the cache up to date with the file just
        // written.
        Reload();
        return new StoredTranscript(updated, saved, Path.ChangeExtension(saved, ".json"));
    }

    /// <summary>Applies a finished heavy generation without erasing a refine that landed meanwhile.</summary>
    public StoredTranscript ApplyGenerated(MeetingTranscript generated, StoredTranscript snapshot) =>
        Update(snapshot, latest =>
        {
            // Keep the user's meeting name unless it is still the one the snapshot had;
            // segments and summary are only replaced if the segments still
            // belong to that exact snapshot.
            if (latest.Title == snapshot.Transcript.Title) latest.Title = generated.Title;
            // If the segments changed since the snapshot, only the title rule above applies.
            if (!latest.Segments.SequenceEqual(snapshot.Transcript.Segments)) return;
            // Generated segments replace the current ones only when the counts match; the summary
            // is still checked on its own.
            if (generated.Segments.Count == latest.Segments.Count)
            {
                latest.Segments = generated.Segments;
                latest.Participants = generated.Participants;
            }
            if (latest.Summary == snapshot.Transcript.Summary)
                latest.Summary = generated.Summary;
        });

    public void Delete(StoredTranscript stored)
    {
        // Each delete is attempted on its own, so a failure on the .json still lets the .md be
        // removed.
        try { RecycleBin.Sender(stored.JsonPath); }
        catch (IOException) { }
        try { RecycleBin.Sender(stored.MarkdownPath); }
        catch (IOException) { }
        Reload();
    }
}
