using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Ixletec.Core;

/// <summary>Every setting Ixletec has, in one place.
///
/// Settings.swift — the whole file, regardless of OS, in one JSON file.
/// Keys match Ixletec's own so an install can be carried across. It's a keyed
/// store rather than a typed record so a key this build doesn't know still
/// round-trips: an older Ixletec writing over a newer one's settings, now that
/// they share a data folder, must not destroy settings it doesn't understand.
/// Notifies rather than invalidating — a change must reach the hotkey watcher
/// and its settings window both, and they cannot see each other.</summary>
public sealed partial class AppSettings : INotifyPropertyChanged
{
    /// <summary>The Windows build's one copy. Most of what sets these values
    /// lives in a settings window, so handing a fresh instance to each of them
    /// works exactly until the pane applying a change and the pane rendering it
    /// are two different instances. The file is the source of truth, so this
    /// reads the same data while meetings, dictations and the indexer work from
    /// StartupController's parameter.</summary>
    static AppSettings? _shared;
    /// <summary>
    /// Built lazily on first use with no lock, so two threads reaching it at once could each build
    /// an instance; every instance reads the same file, and the last one to save wins.
    /// </summary>
    public static AppSettings Shared => _shared ?? (_shared = new AppSettings(Paths.SettingsFile));

    /// <summary>
    /// Shared by every read and every write, so stored values stay indented and each value goes
    /// through the same serializer settings in both directions.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The model the "Parakeet" pick resolves to — Settings.swift
    /// clampsIfParakeet(). Parakeet's whole appeal is latency, so when the
    /// shipped Whisper model is in play it gets reached for: the accurate
    /// large-v3-turbo when it's downloaded, else the shipped small. This is
    /// resolution, not preference — the pick itself stays Parakeet so putting
    /// the Whisper model back recovers the accurate one.</summary>
    public const string ParakeetModelId = "parakeet-ultra";

    /// <summary>
    /// Null means memory only: Save returns at once, so values live and change but never reach
    /// disk.
    /// </summary>
    readonly string? _file;
    readonly JsonObject _store;
    /// <summary>
    /// One lock covers every read and write of the store and the save that follows, so a value
    /// can't be half-written while another thread serializes the object.
    /// </summary>
    readonly object _gate = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <param name="file">Desktop: the settings file. The voice command passes
    /// null and is served only by the hotkey pipe — it owns no prompt or
    /// grammar path, and a null file means every set is a memory-only no-op
    /// rather than a clobbered app settings file.</param>
    public AppSettings(string? file)
    {
        _file = file;
        _store = new JsonObject();

        if (file != null && File.Exists(file))
        {
            try
            {
                // A file whose top level is valid JSON but not an object, such as an array, also
                // starts from an empty store instead of throwing.
                _store = JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? new JsonObject();
            }
            catch (Exception e)
            {
                // A hand-edited file mustn't be silently wiped. Starting fresh in memory only
                // leaves it on disk untouched.
                Log.File($"settings unreadable, starting fresh: {e.Message}");
                _file = null;
            }
        }

        // "endpoint" is the one accepted polish backend. A store that holds
        // neither of the two values is unset, identical to the file not
        // existing: write the default so a later
        // setting the key to what it already is remains a change.
        if (!Has("polishBackend") || this.Get<string>("polishBackend") is not ("endpoint" or "rules"))
        {
            // notify is false because nothing can be subscribed yet inside the constructor. This
            // write is saved at once, so simply opening a file that lacks the key rewrites it.
            SetRaw("polishBackend", "endpoint", notify: false);
        }

        // Runs after the backend default so the migration sees a store that already holds it; it
        // only converts a legacy flat endpoint.
        MigrateEndpointsIfNeeded();
    }

    bool Has(string key)
    {
        lock (_gate)
        {
            return _store.ContainsKey(key);
        }
    }

    T? Get<T>(string key)
    {
        lock (_gate)
        {
            // A key present with a JSON null reads the same as a missing key, so a value set to
            // null falls back to the default.
            if (!_store.TryGetPropertyValue(key, out var node) || node == null)
            {
                return default;
            }

            try
            {
                return node.Deserialize<T>(Json);
            }
            catch (Exception)
            {
                // A hand-edited value that doesn't fit its type falls to the
                // caller's default rather than throwing out of a settings read.
                return default;
            }
        }
    }

    /// <summary>
    /// The fallback covers a missing key, an explicit null, and a value that fails to deserialize.
    /// In each case it is returned as given.
    /// </summary>
    T GetOr<T>(string key, T fallback) => Has(key) ? (Get<T>(key) ?? fallback) : fallback;

    void SetRaw<T>(string key, T value, bool notify = true, [System.Runtime.CompilerServices.CallerMemberName] string? property = null)
    {
        lock (_gate)
        {
            // A null value is kept as a JSON null rather than removing the key, so Has still
            // reports the key afterwards.
            _store[key] = value == null ? null : JsonSerializer.SerializeToNode(value, Json);
            // Every single set rewrites the whole file while the lock is held, so a batch of sets
            // costs one full write each.
            Save();
        }

        // Listeners are called outside the lock, so a handler that reads settings back can't
        // deadlock against this writer.
        if (notify && property != null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }

    /// <summary>Written to a sibling and moved over, so a crash mid-write can't
    /// leave a half file that the reader then discards wholesale.</summary>
    void Save()
    {
        if (_file == null)
        {
            return;
        }

        try
        {
            // Writing to a sibling in the same folder keeps the final move a rename on one volume.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, _store.ToJsonString(Json));
            // overwrite: true replaces the previous file in one step, so a reader sees either the
            // old file or the new one, never a mix.
            File.Move(tmp, _file, overwrite: true);
        }
        catch (Exception e)
        {
            // A failed save is logged and then swallowed. The in-memory value stays changed, so
            // memory and disk can differ until the next save succeeds.
            Log.File($"could not save settings: {e.Message}");
        }
    }

    void Notify(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
