using System.ComponentModel;

namespace Ixletec.Core;

/// <summary>The openai-compatible cloud format and endpoint, AppSettings.swift.</summary>
public sealed partial class AppSettings : INotifyPropertyChanged
{
    // MARK: Cloud endpoint

    /// <summary>"accepted, unknown" reads as the default.</summary>
    public CloudApiFormat CloudFormat { get => CloudApiFormats.FromRaw(GetOr(Keys.CloudFormat, "openAICompatible")); set { SetRaw(Keys.CloudFormat, CloudApiFormats.Raw(value)); SyncActiveEndpoint(); } }

    /// <summary>Stored, never read to decide behaviour — cloudEndpoint and
    /// cloudModel are what matter, so a value that names no preset still works.</summary>
    public string CloudPresetId { get => GetOr(Keys.CloudPreset, "custom"); set { SetRaw(Keys.CloudPreset, value); SyncActiveEndpoint(); } }

    /// <summary>The URL the next LLM call goes to. Not validated — TextEndpoint
    /// does that at the point of use. AppSettings.swift cloudEndpointRaw.</summary>
    public string CloudEndpointUrl { get => GetOr(Keys.CloudEndpoint, ""); set { SetRaw(Keys.CloudEndpoint, value); SyncActiveEndpoint(); } }

    /// <summary>
    /// Each flat endpoint setter copies itself into the selected card unless SelectEndpoint is
    /// loading one.
    /// </summary>
    public string CloudModel { get => GetOr(Keys.CloudModel, ""); set { SetRaw(Keys.CloudModel, value); SyncActiveEndpoint(); } }

    /// <summary>The human-readable label of the card in use; blank means an unnamed legacy record.</summary>
    public string EndpointName { get => GetOr(Keys.EndpointName, ""); set { SetRaw(Keys.EndpointName, value); SyncActiveEndpoint(); } }

    /// <summary>The cheaper sibling for bulk note-writing; blank means the
    /// server's per-host default, or the dictation model as the final fallback.</summary>
    public string NotesModel { get => GetOr(Keys.NotesModel, ""); set => SetRaw(Keys.NotesModel, value); }
    /// <summary>
    /// Keyed by host, not full URL, so every endpoint on one host shares one fetched list.
    /// </summary>
    public Dictionary<string, List<string>> EndpointModels
    {
        get => Get<Dictionary<string, List<string>>>(Keys.EndpointModels) ?? new();
        // Private set: only AdoptModels replaces a host's list.
        private set => SetRaw(Keys.EndpointModels, value);
    }
    public List<SavedEndpoint> SavedEndpoints
    {
        get => Get<List<SavedEndpoint>>(Keys.SavedEndpoints) ?? new();
        set => SetRaw(Keys.SavedEndpoints, value);
    }
    /// <summary>
    /// Held as a string; anything that doesn't parse as a GUID counts as no selection in
    /// SyncActiveEndpoint.
    /// </summary>
    public string ActiveEndpointId { get => GetOr(Keys.ActiveEndpoint, ""); set => SetRaw(Keys.ActiveEndpoint, value); }

    /// <summary>Speech endpoints — the transcription sibling of <see cref="SavedEndpoints"/>.
    /// Same card shape, but its own list and its own selection, so a chat server left pointed
    /// at speech traffic earns a "wrong kind" line rather than a silent failure.</summary>
    public List<SavedEndpoint> SavedSpeechEndpoints
    {
        get => Get<List<SavedEndpoint>>(Keys.SavedSpeechEndpoints) ?? new();
        set => SetRaw(Keys.SavedSpeechEndpoints, value);
    }

    /// <summary>Empty means in-app Parakeet/Whisper.</summary>
    public string ActiveSpeechEndpointId { get => GetOr(Keys.ActiveSpeechEndpoint, ""); set => SetRaw(Keys.ActiveSpeechEndpoint, value); }

    /// <summary>The flat CloudEndpointUrl/Model/Format trio is still what dictate and speak
    /// READ. Making that trio a projection of the selected card, rather than a second
    /// store, is what SyncActiveEndpoint does: an edit to the flat values is copied into
    /// the selected card. SettingsModels.swift syncActiveEndpoint.</summary>
    bool _syncing;

    void SyncActiveEndpoint()
    {
        // Returns early while a card is being loaded, so the half-copied flat values are never
        // written back into it.
        if (_syncing || !Guid.TryParse(ActiveEndpointId, out var id))
        {
            return;
        }

        var list = SavedEndpoints;
        var i = list.FindIndex(e => e.Id == id);
        if (i < 0)
        {
            return;
        }

        // Every flat field is copied on each call, whichever setter triggered it.
        var updated = list[i] with
        {
            Name = EndpointName,
            Url = CloudEndpointUrl,
            Model = CloudModel,
            FormatRaw = CloudApiFormats.Raw(CloudFormat),
            PresetId = CloudPresetId,
        };
        // Record equality skips the write and its change event when nothing differs.
        if (updated == list[i])
        {
            return;
        }

        list[i] = updated;
        SavedEndpoints = list;
    }

    /// <summary>Loading a card copies it into the settings it stands for; <see cref="_syncing"/>
    /// keeps that copy from reading back as an edit.</summary>
    public void SelectEndpoint(Guid id)
    {
        var entry = SavedEndpoints.FirstOrDefault(e => e.Id == id);
        if (entry == null)
        {
            return;
        }

        // Between these lines the flat values are partly old and partly new, so syncing must stay
        // off until all five are set.
        _syncing = true;
        try
        {
            ActiveEndpointId = entry.Id.ToString();
            EndpointName = entry.Name;
            CloudEndpointUrl = entry.Url;
            CloudModel = entry.Model;
            CloudFormat = entry.Format;
            CloudPresetId = entry.PresetId;
        }
        finally
        {
            // Reset in finally so a setter that throws doesn't leave syncing switched off for
            // good.
            _syncing = false;
        }

        // The endpoint every request follows changes with the selection.
        Notify(nameof(TextEndpoint));
    }

    /// <summary>Adds a card from a preset — a custom one by default — and selects it.</summary>
    public SavedEndpoint AddEndpoint(EndpointPreset? preset = null)
    {
        // The card is saved before it is selected, because SelectEndpoint only looks the ID up in
        // the saved list.
        var entry = SavedEndpoint.FromPreset(preset ?? EndpointPreset.Custom);
        var list = SavedEndpoints;
        list.Add(entry);
        SavedEndpoints = list;
        SelectEndpoint(entry.Id);
        return entry;
    }

    public void RemoveEndpoint(Guid id)
    {
        var list = SavedEndpoints;
        list.RemoveAll(e => e.Id == id);
        SavedEndpoints = list;
        // Removing a card that isn't selected leaves the flat values alone.
        if (ActiveEndpointId != id.ToString())
        {
            return;
        }

        // The first card left takes over the selection, so the flat values always describe a card
        // that exists.
        var next = list.FirstOrDefault();
        if (next != null)
        {
            SelectEndpoint(next.Id);
            return;
        }

        // CloudFormat isn't reset, so the last format stays in place with no card selected.
        _syncing = true;
        try
        {
            ActiveEndpointId = "";
            EndpointName = "";
            CloudEndpointUrl = "";
            CloudModel = "";
            CloudPresetId = "custom";
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>Turns a settings file from before saved endpoints — a flat endpoint and
    /// no cards — into a single card, selected.</summary>
    void MigrateEndpointsIfNeeded()
    {
        // Runs only once: when a card already exists, or when there is no flat URL to carry over.
        if (SavedEndpoints.Count > 0 || CloudEndpointUrl.Trim().Length == 0)
        {
            return;
        }

        var preset = EndpointPreset.Preset(CloudPresetId);
        var entry = new SavedEndpoint
        {
            // A custom endpoint has no name to carry; a preset keeps its own.
            Name = preset.Id == "custom" ? "" : preset.Name,
            Url = CloudEndpointUrl,
            Model = CloudModel,
            FormatRaw = CloudApiFormats.Raw(CloudFormat),
            PresetId = CloudPresetId,
        };
        // The flat values are left as they are and only the card list and selection are written,
        // so the new card matches them field for field.
        SetRaw(Keys.SavedEndpoints, new List<SavedEndpoint> { entry }, notify: false);
        SetRaw(Keys.ActiveEndpoint, entry.Id.ToString(), notify: false);
        SetRaw(Keys.EndpointName, entry.Name, notify: false);

        // NOT _syncing — this card and the flat trio already agree, so the active-card
        // projection is a provable no-op here.
    }

    // MARK: Speech endpoint (own list + own selection, mirrored from the chat card set)

    /// <summary>The speech endpoint dictate and meeting transcription follow right now, or
    /// null while they use the in-app engine.</summary>
    public SavedEndpoint? SpeechEndpoint => ActiveSpeechEndpointId.Length != 0
        ? SavedSpeechEndpoints.FirstOrDefault(e => e.Id.ToString() == ActiveSpeechEndpointId)
        : null;

    /// <summary>Routing follows from the selection alone, so a stale key cannot reroute
    /// a chosen local model back through a remote store.</summary>
    public bool TranscribesRemotely => SpeechEndpoint?.Endpoint.Problem == null && SpeechEndpoint != null;

    /// <summary>
    /// A new speech card is selected right away. This touches only the speech list, never the chat
    /// selection.
    /// </summary>
    public SavedEndpoint AddSpeechEndpoint(EndpointPreset preset)
    {
        var entry = SavedEndpoint.FromPreset(preset);
        var list = SavedSpeechEndpoints;
        list.Add(entry);
        SavedSpeechEndpoints = list;
        ActiveSpeechEndpointId = entry.Id.ToString();
        return entry;
    }

    public void UpdateSpeechEndpoint(SavedEndpoint entry)
    {
        var list = SavedSpeechEndpoints;
        var i = list.FindIndex(e => e.Id == entry.Id);
        // An unknown ID is ignored, and so is an unchanged card, so no write and no event happen
        // for either.
        if (i < 0 || list[i] == entry)
        {
            return;
        }

        list[i] = entry;
        SavedSpeechEndpoints = list;
    }

    public void RemoveSpeechEndpoint(Guid id)
    {
        var list = SavedSpeechEndpoints;
        list.RemoveAll(e => e.Id == id);
        SavedSpeechEndpoints = list;
        if (ActiveSpeechEndpointId == id.ToString())
        {
            ActiveSpeechEndpointId = "";
        }
    }

    /// <summary>Sets the preset, URL, model and format a preset stands for. AppSettings.swift.</summary>
    public void ApplyPreset(EndpointPreset preset)
    {
        // Each of these setters syncs into the selected card, so applying a preset edits the
        // current card as well.
        CloudPresetId = preset.Id;
        CloudEndpointUrl = preset.Url;
        CloudModel = preset.Model;
        CloudFormat = preset.Format;
    }

    /// <summary>The dictation cloud endpoint, built from the flat format, URL and model.</summary>
    public CloudEndpoint Cloud => new(CloudFormat, CloudEndpointUrl, CloudModel);

    /// <summary>The endpoint the long-form writers use: the local model when one is chosen,
    /// else the cloud endpoint with the notes model — the pinned one while the server still
    /// offers it, otherwise <see cref="AutomaticNotesModel"/>.</summary>
    public CloudEndpoint NotesEndpoint
    {
        // Resolved fresh on every read from current settings; nothing here is cached.
        get
        {
            var main = TextEndpoint;
            if (LocalModelId.Length > 0)
            {
                // A local model serves notes too, so the notes model pin is ignored while one is
                // chosen.
                return main;
            }

            // A pin the server was never asked about, or that it still offers, wins.
            var chosen = NotesModel.Trim();
            var remote = ModelsFor(main.Url);
            // A null list means the server was never asked, so the pin is kept. An empty pin
            // always falls to automatic.
            var model = chosen.Length > 0 && (remote?.Contains(chosen) ?? true) ? chosen : AutomaticNotesModel;
            return new CloudEndpoint(main.Format, main.Url, model);
        }
    }

    /// <summary>The host's learned built-in choice, falling back to advertisement order —
    /// the same rule the per-request fallback applies. Settings.swift, instance form.</summary>
    public string AutomaticNotesModel
    {
        get
        {
            var url = CloudEndpointUrl;
            var builtIn = EndpointPreset.NotesModelForUrl(url);
            var fetched = ModelsFor(url);
            // With no fetched list, the preset's choice wins; with none of those either, the
            // dictation model is used.
            return fetched == null ? builtIn ?? CloudModel : ModelDirectory.NotesModel(fetched, builtIn, CloudModel);
        }
    }

    /// <summary>The list the server last offered for a URL, or null while
    /// we haven't asked. A file the user never fetched must show the dropdown
    /// rather than "(3 fetched)" — the latter is a promise the truth then breaks.</summary>
    public List<string>? ModelsFor(string url)
    {
        var host = CloudEndpoint.HostOf(url);
        // An empty list counts as unfetched, the same as no entry, so it can never offer zero
        // choices.
        return host != null && EndpointModels.TryGetValue(host, out var models) && models.Count > 0 ? models : null;
    }

    /// <summary>Replaces what the host's lists said, for the hosts the user fetched.</summary>
    public void AdoptModels(List<string> models, string url)
    {
        var host = CloudEndpoint.HostOf(url);
        // A URL with no host, or an empty reply, keeps the old list, so one failed fetch can't
        // erase what was learned.
        if (host == null || models.Count == 0)
        {
            return;
        }

        var all = EndpointModels;
        all[host] = models;
        EndpointModels = all;

        // Settings.swift adoptModels: only the current endpoint's model is reconsidered. An
        // empty pick, or the preset's built-in one the server does not offer, takes the
        // server's best match.
        if (url != CloudEndpointUrl)
        {
            // Compared to the flat URL character for character; any other URL only updates the
            // stored list.
            return;
        }

        var built = EndpointPreset.All.FirstOrDefault(p => CloudEndpoint.HostOf(p.Url) == host)?.Model;
        var chosen = CloudModel.Trim();
        // A pick the user typed themselves is never replaced, even when the server doesn't list
        // it.
        if (chosen.Length == 0 || (!models.Contains(chosen) && chosen == built))
        {
            var fetched = ModelDirectory.DictationModel(models, built);
            if (fetched != null)
            {
                CloudModel = fetched;
            }
        }
    }

    /// <summary>When a local model is chosen, every LLM use (cleanup, notes) rides it.
    /// Otherwise the cloud endpoint — which is the old behaviour. The cloud endpoint and
    /// model remain saved for the off switch. AppSettings.swift llmEndpoint.</summary>
    public CloudEndpoint TextEndpoint => LocalModelId.Length != 0
        ? new CloudEndpoint(CloudApiFormat.OpenAICompatible, LocalLLMRunner.EndpointUrl, "local")
        : Cloud;
}
