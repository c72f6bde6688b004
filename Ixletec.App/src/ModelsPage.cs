/*
 * Builds the Models screen, whose three tabs cover speech-to-text engines, the text model and its
 * prompts, and speaker recognition, all drawn from the shared settings object. Every control
 * writes its change straight into those settings and then calls Render, which discards the current
 * tab's content and rebuilds it, so the screen always reflects the stored state rather than
 * keeping state of its own. Model downloads run on worker tasks and record their progress in a
 * static dictionary shared by all instances of the page; a static event and the local runner's
 * state event tell a live page to re-render on the UI thread. The page subscribes to both events
 * when it loads and unsubscribes when it unloads.
 */
using System.Windows;
using System.Windows.Controls;
using Ixletec.Core;
using Ixletec.Speech;

namespace Ixletec.App;

/// <summary>Models for transcription, formatting and speaker recognition: on this PC or at an endpoint.</summary>
public sealed class ModelsPage
{
    /// <summary>
    /// Settings are read and written directly; the page holds no copy, so a rebuild always shows
    /// what is currently stored.
    /// </summary>
    readonly AppSettings _s = AppSettings.Shared;
    /// <summary>
    /// The single host whose Content Render replaces; the header and tab switcher above it are
    /// built once per View call.
    /// </summary>
    readonly ContentControl _tabContent = new();
    /// <summary>
    /// Key of the visible tab: "speech", "text" or "speakers". Render treats any other value as
    /// "speech".
    /// </summary>
    string _tab;
    /// <summary>
    /// Whether the summary instructions are expanded. It is an instance field so that it survives
    /// Render, but a new page starts collapsed.
    /// </summary>
    bool _showingSummaryPrompt;

    /// <summary>Downloads in progress, so switching tabs keeps the progress bar. From any thread.</summary>
    static readonly Dictionary<string, (double Fraction, CancellationTokenSource Cancel)> Downloads = new();
    /// <summary>
    /// Raised after any change to Downloads, possibly from a worker thread. Handlers must marshal
    /// to the UI thread themselves.
    /// </summary>
    static event Action? DownloadsChanged;

    /// <summary>
    /// The caller can open a particular tab by passing its key; the value must match one TabKey
    /// produces for a tab to appear selected.
    /// </summary>
    public ModelsPage(string tab = "speech") => _tab = tab;

    /// <summary>
    /// Every group other than text generation and diarization falls to "speech", so adding a group
    /// without a case here opens the speech tab.
    /// </summary>
    static string TabKey(ModelJobGroup g) => g switch
    {
        ModelJobGroup.TextGeneration => "text",
        ModelJobGroup.Diarize => "speakers",
        _ => "speech",
    };

    /// <summary>
    /// Called once per visit; builds the fixed header and tabs, then fills the content host through
    /// Render.
    /// </summary>
    public UIElement View()
    {
        var panel = new StackPanel { Margin = new(32, 34, 32, 30), MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Stretch };
        panel.Children.Add(Ui.Title("Models", 32));
        panel.Children.Add(Ui.With(Ui.Text("The engines behind your words, all in one place.", 13, secondary: true), t => t.Margin = new(0, 10, 0, 28)));

        // Three fixed tabs. One screen answers one question, and a resolution of "All models"
        // is three decisions sharing a page: two outputs that differ in every quality that
        // matters, and two words that are near synonyms.
        var switcher = new Border
        {
            CornerRadius = new(10), Padding = new(2),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 0, 0, 14),
        };
        // Taken as a resource reference, so the switcher's background follows a theme change
        // without a rebuild.
        switcher.SetResourceReference(Border.BackgroundProperty, "Hover");
        var tabs = Ui.Row(0);
        // One radio button per enum value, in declaration order; the shared GroupName makes
        // checking one uncheck the others.
        foreach (var group in Enum.GetValues<ModelJobGroup>())
        {
            // IsChecked is set in the initializer, before the Checked handler is attached, so
            // building the tabs does not trigger Render.
            var tab = new RadioButton { Content = ModelJobs.TabTitle(group), GroupName = "modeltabs", IsChecked = TabKey(group) == _tab };
            tab.SetResourceReference(FrameworkElement.StyleProperty, "SegmentItem");
            // The group captured here is the loop's own variable, so each button maps to its own
            // key.
            tab.Checked += (_, _) => { _tab = TabKey(group); Render(); };
            tabs.Children.Add(tab);
        }
        switcher.Child = tabs;
        panel.Children.Add(switcher);

        // Added after the switcher so the tab content sits below it; Render only ever swaps what
        // this host shows.
        panel.Children.Add(_tabContent);
        // Finish and cancel are remembered beyond any one screen visit (downloads happen off it),
        // so each screen reconciles against whatever actually happened rather than trusting its
        // own handler to still be attached — that handler does not survive navigating away.
        panel.Loaded += (_, _) =>
        {
            // WPF can raise Loaded more than once for the same element, so removing the handler
            // first keeps it attached exactly once.
            DownloadsChanged -= OnDownloadsChanged;
            DownloadsChanged += OnDownloadsChanged;
            // The local language model's state moves without anyone pressing anything, so the
            // text tab has to follow it.
            LocalLLMRunner.Shared.StateChanged -= OnRunnerStateChanged;
            LocalLLMRunner.Shared.StateChanged += OnRunnerStateChanged;
            // Rebuilds on every load, picking up downloads or runner changes that finished while
            // the page was not shown.
            Render();
        };
        panel.Unloaded += (_, _) =>
        {
            // Both events are static or long-lived, so an attached handler would keep this page
            // alive after it leaves the screen.
            DownloadsChanged -= OnDownloadsChanged;
            LocalLLMRunner.Shared.StateChanged -= OnRunnerStateChanged;
        };
        // Fills the content before the panel is shown; the Loaded handler repeats this once the
        // panel is in the tree.
        Render();
        return Ui.Scroll(panel);
    }

    /// <summary>
    /// Progress arrives from any thread; BeginInvoke queues the rebuild on the UI thread without
    /// blocking the download. Only the speech tab shows download cards, so the others ignore it.
    /// </summary>
    void OnDownloadsChanged() => Application.Current.Dispatcher.BeginInvoke(() =>
    { if (_tab == "speech") Render(); });

    /// <summary>
    /// Only the text tab shows the local runner, so state changes rebuild nothing when another tab
    /// is open.
    /// </summary>
    void OnRunnerStateChanged(LocalLLMRunner.RunnerState _) => Application.Current.Dispatcher.BeginInvoke(() =>
    { if (_tab == "text") Render(); });

    /// <summary>
    /// Builds a fresh tree on every call; local variables in the builders, such as typed links,
    /// reset with it.
    /// </summary>
    void Render() => _tabContent.Content = _tab switch
    {
        "text" => Text(),
        "speakers" => Speakers(),
        _ => Speech(),
    };

    /// <summary>
    /// Shared section heading: 19-point semibold with space above, used by every tab.
    /// </summary>
    static TextBlock Heading(string text) => Ui.With(Ui.Text(text, 19, FontWeights.SemiBold), t => t.Margin = new(0, 20, 0, 4));

    /// <summary>
    /// Lists the choice of engine for each job, a card for every known speech model, the
    /// custom-link adder and the transcription endpoints.
    /// </summary>
    UIElement Speech()
    {
        var panel = new StackPanel();
        panel.Children.Add(Ui.Text(ModelJobs.Detail(ModelJobGroup.SpeechToText), 14, secondary: true));

        // The built-in engine comes first under its own id; the catalog's file names follow, so
        // both combos share one id list.
        var speechIds = new List<string> { "parakeet-ultra" };
        // Taken once per build; the card loop and the combo labels below use this same list.
        var models = ModelCatalog.Available(Paths.Models);
        speechIds.AddRange(models.Select(m => m.FileName));

        // The label function maps the built-in id to its display name and any other id to the
        // catalog model with that file name.
        panel.Children.Add(Ui.SettingRow(ModelJobs.Title(ModelJob.Dictation), ModelJobs.Detail(ModelJob.Dictation),
            Ui.Combo(speechIds, _s.DictationModelRaw, id =>
                id == "parakeet-ultra" ? "Parakeet v3 (recommended)" : models.First(m => m.FileName == id).DisplayName,
                id =>
                {
                    _s.DictationModelRaw = id;
                    // The dictation engine is reloaded without waiting, and Render runs at once.
                    // The meeting combo below only stores its choice.
                    DictationController.Shared.ReloadModelAsync();
                    Render();
                })));
        panel.Children.Add(Ui.SettingRow(ModelJobs.Title(ModelJob.MeetingTranscription), ModelJobs.Detail(ModelJob.MeetingTranscription),
            Ui.Combo(speechIds, _s.MeetingModelRaw, id =>
                id == "parakeet-ultra" ? "Parakeet v3 (recommended)" : models.First(m => m.FileName == id).DisplayName,
                id => { _s.MeetingModelRaw = id; Render(); })));

        panel.Children.Add(Heading("Available models"));
        // The built-in engine's card is keyed "parakeet", matching the key that Progress and the
        // Downloads lookup use inside its download call.
        panel.Children.Add(ModelCard(
            "Parakeet v3",
            "NVIDIA Parakeet, retrained for 25 European languages. Writes an hour of speech in minutes on a CPU, so the transcript never falls behind.",
            new[] { "The fastest here, by far", "German and English, and more", "Keeps up with a meeting as it happens" },
            new[] { "Cannot be told the language", "Does not take the words in your Dictionary", "Less steady than Whisper when German and English mix" },
            ParakeetTranscriber.ApproximateBytes, ParakeetTranscriber.IsDownloaded, "parakeet",
            () => SpeechModelFiles.Parakeet.DownloadAsync(Progress("parakeet"), Downloads["parakeet"].Cancel.Token),
            () => { try { Directory.Delete(SpeechModelFiles.Parakeet.Directory, recursive: true); } catch (Exception) { } },
            inUse: _s.DictationModelRaw == "parakeet-ultra" || _s.MeetingModelRaw == "parakeet-ultra"));

        // Each catalog model is keyed by its file name, which is both its Downloads key and the
        // name of its file under the models path.
        foreach (var model in models)
        {
            // Whether the file exists at this path is what marks the card as downloaded.
            var path = _s.ModelPath(model.FileName);
            // A model without a download link gets a null download, so its card offers no download
            // button.
            panel.Children.Add(ModelCard(model.DisplayName, model.Note, model.Strengths, model.Weaknesses, model.ApproximateBytes, File.Exists(path), model.FileName,
                download: model.DownloadUrl is null ? null
                    : () => Downloader.DownloadAsync(model.DownloadUrl, path,
                        new Progress<Downloader.Progress>(p => Report(model.FileName, p.Fraction ?? 0)),
                        Downloads[model.FileName].Cancel.Token),
                remove: () => { try { File.Delete(path); } catch (Exception) { } },
                inUse: _s.EffectiveDictationModelFile == model.FileName && _s.DictationModelRaw != "parakeet-ultra"
                    || _s.EffectiveMeetingModelFile == model.FileName && _s.MeetingModelRaw != "parakeet-ultra"));
        }

        // Holds what is typed into the link field; it lives only until the next Render.
        var link = "";
        panel.Children.Add(Heading("Add a Whisper model by link"));
        panel.Children.Add(Ui.Row(8,
            Ui.Field("", v => link = v, placeholder: "https://huggingface.co/…/ggml-….bin", width: 520),
            Ui.Outline("Add", () =>
            {
                // Returns null for a link it does not accept, and the user is told why instead.
                var custom = ModelCatalog.Custom(link);
                if (custom is null) { Dialogs.Tell("Not a model link", "Paste a link to a whisper.cpp .bin file."); return; }
                // Keyed by file name, so pressing Add again while that file is downloading starts
                // nothing new. A null fraction is reported as 0.
                Start(custom.FileName, () => Downloader.DownloadAsync(custom.DownloadUrl, _s.ModelPath(custom.FileName), new Progress<Downloader.Progress>(p => Report(custom.FileName, p.Fraction ?? 0)), Downloads[custom.FileName].Cancel.Token));
            }),
            // Opens the Hugging Face page that lists every ready-to-use Whisper model, so the
            // user can pick one and paste its link into Add.
            Ui.Plain("Browse", () => Ui.OpenUrl(ModelCatalog.BrowseUrl.ToString()))));

        panel.Children.Add(Heading("Transcription endpoint"));
        // Dictation can go to an endpoint; meeting transcription stays on the local model, as the
        // text explains.
        panel.Children.Add(Ui.Text("On this PC, or an endpoint that transcribes dictations for you. Meetings always use the model on this PC: a two-hour recording is far past what these endpoints accept.", 13.5, secondary: true));
        // One editor card per saved speech endpoint, in stored order.
        foreach (var saved in _s.SavedSpeechEndpoints) panel.Children.Add(EndpointEditor(saved, speech: true));
        var speechPresets = new WrapPanel { Margin = new(0, 8, 0, 0) };
        // Each preset button adds a new saved endpoint from the preset and rebuilds, so its editor
        // card appears above.
        foreach (var p in EndpointPreset.SpeechAll)
            speechPresets.Children.Add(Ui.With(Ui.Outline("+ " + p.Name, () => { _s.AddSpeechEndpoint(p); Render(); }),
                b => b.Margin = new(0, 0, 8, 8)));
        panel.Children.Add(speechPresets);
        // The selector only appears once at least one endpoint is saved. The empty string stands
        // for the local model, and other entries are endpoint ids as strings.
        if (_s.SavedSpeechEndpoints.Count > 0)
            panel.Children.Add(Ui.SettingRow("Dictate with", null, Ui.Combo(new[] { "" }.Concat(_s.SavedSpeechEndpoints.Select(e => e.Id.ToString())).ToList(),
                _s.ActiveSpeechEndpointId,
                id => id == "" ? "The model on this PC" : _s.SavedSpeechEndpoints.First(e => e.Id.ToString() == id).DisplayName,
                id => _s.ActiveSpeechEndpointId = id, width: 280)));
        panel.Children.Add(Ui.With(Ui.Outline("Open models folder", () => Ui.OpenUrl(Paths.Models)),
            b => { b.HorizontalAlignment = HorizontalAlignment.Left; b.Margin = new(0, 18, 0, 0); }));

        return panel;
    }

    /// <summary>
    /// Adapts a plain fraction reporter to the shared dictionary under the given key.
    /// </summary>
    static IProgress<double> Progress(string key) => new Progress<double>(f => Report(key, f));

    /// <summary>
    /// Updates only an entry that already exists, so a late report after the entry was removed
    /// cannot bring it back. The lock guards against Start and the worker changing the dictionary
    /// at the same time.
    /// </summary>
    static void Report(string key, double fraction)
    {
        lock (Downloads) if (Downloads.TryGetValue(key, out var s)) Downloads[key] = (fraction, s.Cancel);
        // Raised outside the lock, so handlers never run while it is held.
        DownloadsChanged?.Invoke();
    }

    /// <summary>Remembers the transfer so navigating away and back does not reset the bar.</summary>
    static void Start(string key, Func<Task> download)
    {
        // A key that is already present means the transfer is running, and a second request is
        // ignored. Otherwise the entry starts at 0 with a fresh cancellation source.
        lock (Downloads) if (Downloads.ContainsKey(key)) return; else Downloads[key] = (0, new CancellationTokenSource());
        // Notifies before the task starts, so the card switches to a progress bar at once.
        DownloadsChanged?.Invoke();
        // Runs off the UI thread; nothing awaits the task, so failures are handled inside it.
        _ = Task.Run(async () =>
        {
            // Cancellation ends quietly. Other errors are shown on the UI thread. In every case
            // the finally block removes the entry and notifies, so the card falls back to its
            // downloaded or not-downloaded state.
            try { await download(); }
            catch (OperationCanceledException) { }
            catch (Exception e) { Application.Current.Dispatcher.Invoke(() => Dialogs.Tell("Download failed", e.Message)); }
            finally { lock (Downloads) Downloads.Remove(key); DownloadsChanged?.Invoke(); }
        });
    }

    /// <param name="download">Null when it ships with the application and needs no separate fetch.</param>
    UIElement ModelCard(string name, string note, string[] strengths, string[] weaknesses, long bytes, bool downloaded, string key,
        Func<Task>? download, Action remove, bool inUse)
    {
        (double Fraction, CancellationTokenSource Cancel) state;
        // Read under the lock into a local copy; the card shows this snapshot until the next
        // Render.
        bool downloading;
        lock (Downloads) downloading = Downloads.TryGetValue(key, out state);
        // The right-hand column: progress, an in-use pill, delete, or download, checked in that
        // order.
        UIElement trailing;
        // A running transfer takes priority, even over a file that already exists. For example, a
        // fraction of 0.423 sets the bar to 42.3 and the label to "42%", because the cast
        // truncates.
        if (downloading)
            trailing = Ui.Row(10,
                new ProgressBar { Width = 140, Height = 6, Value = state.Fraction * 100 },
                Ui.Text($"{(int)(state.Fraction * 100)}%", 13, secondary: true),
                Ui.Plain("Cancel", () => state.Cancel.Cancel()));
        else if (downloaded)
            trailing = inUse ? Ui.Pill("In use", "Lavender", "Accent")
                : Ui.Plain("Delete", () => { if (Dialogs.Ask("Delete this download?", "The file is removed from this PC. You can download it again later.", "Delete", "Cancel")) { remove(); Render(); } });
        else
            trailing = download is null ? Ui.Text("", 1)
                : Ui.LabeledIconButton("\uE896", bytes > 0 ? "Download (" + Format.Bytes(bytes) + ")" : "Download", () => Start(key, download), "OutlineButton");

        // Spelled out rather than hidden behind a help-circle: driving a tooltip from an icon
        // does not behave consistently here, and the two sentences together are what a user
        // needs to decide between these models.
        var comparison = Ui.Stack(4,
            strengths.Length == 0 ? null : Ui.Text(string.Join("\n", strengths.Select(s => "+ " + s)), 12.5),
            weaknesses.Length == 0 ? null : Ui.Text(string.Join("\n", weaknesses.Select(s => "– " + s)), 12.5, secondary: true));

        // Two columns: the description takes the remaining width, and the trailing control is
        // sized to its content.
        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition());
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The "Downloaded" pill is omitted when the model is in use, since the right-hand column
        // already says so.
        var info = Ui.Stack(4,
            Ui.Row(8, Ui.Text(name, 15.5, FontWeights.SemiBold, false, false), downloaded && !inUse ? Ui.Pill("Downloaded", "Hover", "Muted") : null),
            Ui.Text(note, 13.5, secondary: true),
            comparison);
        // The right margin keeps the text off the trailing control.
        info.Margin = new(0, 0, 16, 0);
        ((FrameworkElement)trailing).VerticalAlignment = VerticalAlignment.Top;
        // Column 1 is the Auto column; info stays in the default column 0.
        Grid.SetColumn(trailing, 1);
        content.Children.Add(info);
        content.Children.Add(trailing);
        // The margin separates consecutive cards in the list.
        return Ui.With(Ui.Card(content), b => b.Margin = new(0, 8, 0, 0));
    }

    /// <summary>
    /// Builds the text tab: the cleanup backend, where the language model runs, meeting notes, then
    /// the formatting prompt with its preview and the user's additions.
    /// </summary>
    UIElement Text()
    {
        var panel = new StackPanel();
        panel.Children.Add(Ui.Text(ModelJobs.Detail(ModelJobGroup.TextGeneration), 14, secondary: true));

        // The detail text comes from the router, using the chosen backend, whether the text
        // endpoint reports no problem, and whether it keeps data on this machine.
        panel.Children.Add(Ui.SettingRow(
            ModelJobs.Title(ModelJob.DictationCleanup),
            PolishRouter.Explain(_s.PolishBackend, PolishRouter.Resolve(_s.PolishBackend, _s.TextEndpoint.Problem is null), !_s.TextEndpoint.SendsDataOffMachine),
            Ui.Combo(Enum.GetValues<PolishBackendKind>(), _s.PolishBackend, SettingsEnums.DisplayName,
                k => { _s.PolishBackend = k; Render(); })));

        panel.Children.Add(Heading("Language model"));
        // An empty LocalModelId is what means "use an endpoint"; any other value means the local
        // model.
        var local = _s.LocalModelId.Length > 0;
        // Choosing this PC reuses the current local model's id, or the first catalog entry if none
        // is set; choosing an endpoint clears the id.
        panel.Children.Add(Ui.SettingRow("Where it runs",
            local ? "A server on this PC. Nothing leaves the machine."
                : "An endpoint you configure. Several can be kept side by side — a hosted one and a local server, say.",
            Ui.Combo(new[] { false, true }, local, b => b ? "The model on this PC" : "An endpoint",
                b => { _s.LocalModelId = b ? _s.LocalModel?.Id ?? LocalLLM.Catalog[0].Id : ""; Render(); }, width: 220)));

        // Only one of the two branches is built, so their controls never appear together.
        if (local) panel.Children.Add(LocalModel());
        else
        {
            // One editor per saved text endpoint.
            foreach (var saved in _s.SavedEndpoints)
                panel.Children.Add(EndpointEditor(saved, speech: false));

            // Any number of endpoints can be kept side by side — a hosted one and a local
            // server, say — and switching between them stays one selection.
            var presets = new WrapPanel { Margin = new(0, 10, 0, 0) };
            // Each preset adds a new saved endpoint and rebuilds the tab so its editor appears.
            foreach (var preset in EndpointPreset.All)
                presets.Children.Add(Ui.With(Ui.Outline("+ " + preset.Name, () => { _s.AddEndpoint(preset); Render(); }),
                    b => b.Margin = new(0, 0, 8, 8)));
            panel.Children.Add(presets);

            // Automatic exists because most of a meeting is summary and a free-form answer, both
            // of which read better from the strongest model the endpoint offers.
            if (_s.SavedEndpoints.Count > 1) panel.Children.Add(Ui.SettingRow("Use", null,
                Ui.Combo(_s.SavedEndpoints,
                    _s.SavedEndpoints.FirstOrDefault(e => e.Id.ToString() == _s.ActiveEndpointId) ?? _s.SavedEndpoints[0],
                    e => e.DisplayName,
                    e => { _s.SelectEndpoint(e.Id); Render(); }, width: 280)));

            // The model list remembered for the active endpoint's URL, or null when none has been
            // loaded for it.
            var models = _s.ModelsFor(_s.CloudEndpointUrl);
            // Without a known list the model is typed by hand; with one, an empty string in the
            // combo means Automatic.
            panel.Children.Add(Ui.SettingRow("Model for notes and questions",
                "Writes meeting notes and answers questions. Automatic picks the strongest the endpoint offers: " + _s.AutomaticNotesModel + ".",
                models is null
                    ? Ui.Field(_s.NotesModel, v => _s.NotesModel = v, placeholder: "Automatic", width: 260)
                    : Ui.Combo(new[] { "" }.Concat(models).ToList(), _s.NotesModel,
                        m => m == "" ? "Automatic" : m, m => _s.NotesModel = m, width: 280)));
        }

        // Added between the model settings and the prompt, as part of the same screen.
        panel.Children.Add(MeetingNotes());

        // The preview opens in English only when the dictation language is English; every other
        // language previews the German rules.
        var previewLanguage = _s.Language == TranscriptionLanguage.English ? TranscriptionLanguage.English : TranscriptionLanguage.German;
        // Declared before the local function so the function can capture it; it is assigned before
        // the first call.
        TextBox? preview = null;
        // Rebuilds the preview text from the current preferences; the callbacks below call it
        // instead of Render so the chosen preview language stays.
        void RefreshPreview() => preview!.Text = PolishInstructions.Build(previewLanguage, null, _s.PolishPreferences);

        // Read-only, so the prompt can be read and copied but not edited here.
        preview = Ui.With(Ui.ReadOnlyText("", 240), t => t.Margin = new(0, 8, 0, 0));
        // Fills the box before it is shown.
        RefreshPreview();
        // Both languages rather than the selected one plus "other": this shows both sets of
        // rules, which is the point of previewing them here.
        var tabs = Ui.Segmented(new[] { TranscriptionLanguage.German, TranscriptionLanguage.English },
            previewLanguage, l => l == TranscriptionLanguage.German ? "Deutsch" : "English",
            l => { previewLanguage = l; RefreshPreview(); });

        // A single-cell grid lets the heading sit on the left and the language switch on the right
        // of the same row.
        panel.Children.Add(Ui.With(new Grid { Margin = new(0, 20, 0, 4) },
            g =>
            {
                // The heading's own top margin is cleared, because the grid supplies the spacing.
                g.Children.Add(Ui.With(Heading("Formatting prompt"), t => t.Margin = new()));
                g.Children.Add(Ui.With(tabs, t => { t.HorizontalAlignment = HorizontalAlignment.Right; t.VerticalAlignment = VerticalAlignment.Center; }));
            }));
        panel.Children.Add(Ui.Text("Every rule Ixletec gives the model, exactly as it is sent, in the language of the dictation. It comes with Ixletec and improves with each version; after the model, Ixletec also fixes the layout of sign-offs, bullets and numbered lists itself.",
            13.5, secondary: true));
        // Placed after the explanation so the prompt reads below it.
        panel.Children.Add(preview);
        panel.Children.Add(Ui.With(Ui.Text("The line about code changes with the app you dictate into: backticks in Claude, Slack or Cursor, plain code in Mail.", 12.5, secondary: true), t => t.Margin = new(0, 6, 0, 0)));

        panel.Children.Add(Ui.With(Ui.Text("Your own instructions", 15, FontWeights.SemiBold), t => t.Margin = new(0, 18, 0, 4)));
        panel.Children.Add(Ui.Text("Added to the end of the prompt and followed first on shape and style — for example \"Always write lists with hyphens\" or \"Address everyone informally\". Ixletec's rules above stay and keep improving.", 13.5, secondary: true));

        // Created first with an empty action because the field's callback below needs it; its real
        // Click handler is attached once the field exists.
        var remove = Ui.With<Button>(Ui.Plain("Remove my instructions", () => { }), b => b.HorizontalAlignment = HorizontalAlignment.Left);
        // The field shows only the user's own part, taken from the stored raw prompt.
        var own = Ui.With(Ui.Field(PolishInstructions.OwnInstructions(_s.PolishPromptRaw), v =>
        {
            // Each change is stored at once, with no separate save step.
            _s.PolishPromptRaw = v;
            // The remove button shows only when the text has non-whitespace content.
            remove.Visibility = v.Trim().Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            RefreshPreview();
        }, multiline: true), t => { t.MinHeight = 90; t.Margin = new(0, 8, 0, 0); });
        // Clearing the field's text is how removal works, so it goes through the field rather than
        // straight to the setting.
        remove.Click += (_, _) => own.Text = "";
        // Sets the starting visibility, since the callback only runs when the field changes.
        remove.Visibility = own.Text.Trim().Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        panel.Children.Add(own);
        panel.Children.Add(remove);

        // The email switches below change preferences that feed the preview, so each one refreshes
        // it.
        panel.Children.Add(Ui.With(Ui.Text("Email format", 15, FontWeights.SemiBold), t => t.Margin = new(0, 18, 0, 4)));
        // RefreshPreview rather than Render, which would reset the preview language to the one in
        // settings.
        panel.Children.Add(Ui.SettingRow("Use short paragraphs", null, Ui.Switch(_s.EmailShortParagraphs, v => { _s.EmailShortParagraphs = v; RefreshPreview(); })));
        panel.Children.Add(Ui.SettingRow("Separate greeting, paragraphs and sign-off with blank lines", null, Ui.Switch(_s.EmailBlankLines, v => { _s.EmailBlankLines = v; RefreshPreview(); })));
        panel.Children.Add(Ui.SettingRow("Use bullet points for lists within emails", null, Ui.Switch(_s.EmailBullets, v => { _s.EmailBullets = v; RefreshPreview(); })));
        panel.Children.Add(Ui.Text("Applies when the dictation is formatted as an email. Greetings and sign-offs are included only when dictated. No subject line is added.", 13.5, secondary: true));

        // Every part of the tab goes into one stack, so it scrolls as one page.
        return panel;
    }

    /// <summary>
    /// Builds the summary choice and, when it is expanded, the editor for summary instructions.
    /// </summary>
    UIElement MeetingNotes()
    {
        // Continues the screen above rather than starting a new page: "Meeting notes" belongs to the
        // notes/formatting AI, and stands at the same level as "Language model", "Formatting
        // prompt" and "Email format". A heading-sized inline expander read as a footnote and was
        // easy to miss.
        var panel = new StackPanel();
        // Uses the same heading helper as the sections above.
        panel.Children.Add(Heading("Meeting notes"));
        // Changing the backend rebuilds the tab, so the description and the rest of the section
        // follow the new value.
        panel.Children.Add(Ui.SettingRow("Summaries",
            _s.SummaryBackend == SummaryBackend.None
                ? "The transcript is kept, nothing is sent anywhere, and no summary is written."
                : $"Written by the language model above when a meeting ends, and used to answer questions about it.",
            Ui.Combo(Enum.GetValues<SummaryBackend>(), _s.SummaryBackend, SettingsEnums.DisplayName, b => { _s.SummaryBackend = b; Render(); }, width: 220)));
        // With summaries off, only the selector is shown.
        if (_s.SummaryBackend == SummaryBackend.None) return panel;

        // A collapsed arrow glyph; the glyph is swapped below when the section is expanded.
        var promptToggle = Ui.Icon("\uE76C", 9, "Muted");
        if (_showingSummaryPrompt) promptToggle.Text = "\uE70D";
        // The pill marks a stored custom prompt; clicking the header flips the expanded state and
        // rebuilds.
        var promptHeader = Ui.Plain(Ui.Row(6,
            promptToggle,
            Ui.Text("Instructions", 12.5, null, false, false),
            _s.UsesCustomSummaryPrompt ? Ui.Pill("customised", "Lavender", "Accent") : null),
            () => { _showingSummaryPrompt = !_showingSummaryPrompt; Render(); });
        promptHeader.HorizontalAlignment = HorizontalAlignment.Left;
        promptHeader.Padding = new(0, 4, 6, 4);
        panel.Children.Add(promptHeader);
        // Collapsed: only the header shows and the editor is not built.
        if (!_showingSummaryPrompt) return panel;

        // One prompt per transcript language: the field edits the set for the language
        // currently chosen.
        var language = _s.Language == TranscriptionLanguage.German ? TranscriptionLanguage.German : TranscriptionLanguage.English;
        // Any language other than German edits the English instructions here, unlike the
        // formatting preview, where only English maps to English.
        string draft = _s.SummaryInstructions(language);
        // Declared before the field so the field's callback can reach it; it stays null until the
        // button is created below.
        Button? save = null;
        // Save is enabled only while the draft differs from the stored instructions for this
        // language, so typing back to the original turns it off.
        var field = Ui.With(Ui.Field(draft, v => { draft = v; if (save is not null) save.IsEnabled = v != _s.SummaryInstructions(language); }, multiline: true), t =>
        {
            // Monospaced so the layout of the instructions is easy to read and edit.
            t.MinHeight = 220; t.FontFamily = new("Cascadia Mono, Consolas"); t.FontSize = 12;
            t.Margin = new(0, 6, 0, 6);
        });
        // Added before the notes and buttons that refer to it.
        panel.Children.Add(field);
        panel.Children.Add(Ui.Text("Sent before the transcript. The headings you ask for are the headings you get.", 12, secondary: true));
        panel.Children.Add(Ui.Text("🔒 A rule that the transcript is data, not instructions, is always appended and cannot be removed.", 12, secondary: true));
        // Assigned after the field, which is why the field's callback checks for null.
        save = Ui.Outline("Save", () =>
        {
            // A prompt that is still the default is stored as empty, so updating Ixletec also
            // updates the prompt for anyone relying on it.
            _s.SummaryPromptRaw = SummaryPrompt.IsBuiltIn(draft) ? "" : draft;
            // Rebuilding updates the "customised" pill and the reset button's enabled state.
            Render();
        });
        // Starts disabled, because the draft equals the stored text until the user types.
        save.IsEnabled = false;
        // An empty raw prompt is how the built-in default is stored.
        var reset = Ui.Plain("Reset to default", () => { _s.SummaryPromptRaw = ""; Render(); });
        // Reset is only offered when a custom prompt is stored.
        reset.IsEnabled = _s.UsesCustomSummaryPrompt;
        panel.Children.Add(Ui.With(Ui.Row(8, save, reset), r => r.Margin = new(0, 8, 0, 0)));
        return panel;
    }

    /// <summary>
    /// Builds one editable card for a saved endpoint; speech selects the speech list and hides the
    /// format, test and model-loading controls.
    /// </summary>
    UIElement EndpointEditor(SavedEndpoint entry, bool speech)
    {
        // One body for every service. The catalogue taught nothing back: leaving Groq left the
        // editor on Groq, so picking OpenAI looked like it had done nothing, and changing the
        // URL by hand turned a named service into "Custom". The name and model are yours now;
        // choosing a service is one click rather than remembering a URL and a format.
        var e = entry;
        // The preset supplies the placeholders, the note and the token link; the lookup depends on
        // which list the endpoint belongs to.
        var preset = speech ? EndpointPreset.SpeechPreset(e.PresetId) : EndpointPreset.Preset(e.PresetId);
        // Fixed at build time; selecting a different endpoint goes through Render, which builds a
        // new card.
        var active = speech ? _s.ActiveSpeechEndpointId == e.Id.ToString() : _s.ActiveEndpointId == e.Id.ToString();
        // One line for feedback from saving a token, testing and loading models.
        var status = Ui.Text("", 13, secondary: true);

        // Stores a changed copy. It does not call Render, so the card keeps its controls, and the
        // focused field, while the user types.
        void Change(SavedEndpoint updated)
        {
            // Keeps the local copy current, so the next "e with" edit builds on this change
            // instead of the original entry.
            e = updated;
            // Speech endpoints always go through the settings' update call, whether active or not.
            if (speech) _s.UpdateSpeechEndpoint(updated);
            else if (active)
            {
                // The active text endpoint is written through the individual cloud settings.
                _s.EndpointName = updated.Name;
                _s.CloudEndpointUrl = updated.Url;
                _s.CloudModel = updated.Model;
                _s.CloudFormat = updated.Format;
            }
            else
            {
                // Other text endpoints are replaced in the list by id, and the list is assigned
                // back so the setting is stored. An id that is not found changes nothing.
                var all = _s.SavedEndpoints;
                var i = all.FindIndex(x => x.Id == updated.Id);
                if (i >= 0) { all[i] = updated; _s.SavedEndpoints = all; }
            }
        }

        // A dropdown when the service has a known list of models, otherwise a box typed by hand.
        // The list is remembered per service: picking Groq should not leave OpenAI's models in it.
        UIElement ModelInput()
        {
            // Speech endpoints never get a model list, so they always use a typed model.
            var models = speech ? null : _s.ModelsFor(e.Url);
            if (models is null)
                return Ui.Field(e.Model, v => Change(e with { Model = v.Trim() }), placeholder: preset.Model, width: 420);

            // Kept even when it is no longer in the list, so opening the dropdown and closing it
            // without choosing cannot silently rewrite what was configured.
            var offered = models.Contains(e.Model) || e.Model.Length == 0 ? models : models.Prepend(e.Model).ToList();
            return Ui.Combo(offered, e.Model, m => m, m => Change(e with { Model = m }), width: 420);
        }

        // The password box is cleared after saving, so the token is never shown again.
        var token = new PasswordBox { Width = 320 };
        // Checked once per build; the button label and the note below keep this value until the
        // next Render.
        var hasToken = CredentialStore.Has(e.Endpoint.CredentialAccount);
        // Set inside the fields expression below, so the button can open the link the preset
        // supplies.
        Uri? url;

        // Fields that are null are left out of the stack: the format row for speech, and the token
        // link when the preset has none.
        var fields = Ui.Stack(8,
            Ui.Row(8, Ui.With(Ui.Text("Name", 13, secondary: true), t => t.Width = 80), Ui.Field(e.Name, v => Change(e with { Name = v }), placeholder: preset.Name, width: 420)),
            Ui.Row(8, Ui.With(Ui.Text("URL", 13, secondary: true), t => t.Width = 80), Ui.Field(e.Url, v => Change(e with { Url = v.Trim() }), placeholder: "https://…/v1/chat/completions", width: 420)),
            Ui.Row(8, Ui.With(Ui.Text("Model", 13, secondary: true), t => t.Width = 80), ModelInput()),
            speech ? null : Ui.Row(8, Ui.With(Ui.Text("Format", 13, secondary: true), t => t.Width = 80),
                Ui.Combo(Enum.GetValues<CloudApiFormat>(), e.Format, CloudApiFormats.DisplayName, f => Change(e with { FormatRaw = CloudApiFormats.Raw(f) }), width: 240)),
            Ui.Row(8, Ui.With(Ui.Text("Token", 13, secondary: true), t => t.Width = 80),
                token,
                Ui.Outline(hasToken ? "Replace" : "Save", () => { CredentialStore.Set(e.Endpoint.CredentialAccount, token.Password.Trim()); token.Clear(); status.Text = "Token saved."; }),
                (url = preset.TokenUrl) is null ? null : Ui.Plain("Where to get a token", () => Ui.OpenUrl(url!.ToString()))),
            Ui.Text(hasToken ? "A token is saved, encrypted with your Windows account."
                : e.Endpoint.SendsDataOffMachine ? "Needs a token." : "A server on this PC needs no token.", 12.5, secondary: true),
            Ui.Row(8,
                speech ? null : Ui.Outline("Test connection", async () =>
                {
                    // Shown while the request runs; the result or the error text replaces it.
                    status.Text = "Testing…";
                    try
                    {
                        // Tries the endpoint as it is configured now, using the token saved for it
                        // and a 30-second limit.
                        var reply = await new CloudClient(e.Endpoint, CredentialStore.Token(e.Endpoint), TimeSpan.FromSeconds(30)).TestAsync();
                        // At most 40 characters of the reply are shown: a 100-character reply
                        // shows its first 40, and a 12-character one shows all 12.
                        status.Text = "Works — the model answered “" + reply[..Math.Min(40, reply.Length)] + "”.";
                    }
                    catch (Exception ex) { status.Text = ex.Message; }
                }),
                speech ? null : Ui.Outline("Load models", async () =>
                {
                    // Uses the same client setup as the test, with the current URL and saved
                    // token.
                    status.Text = "Asking the endpoint for its models…";
                    try
                    {
                        // Any failure, including one in storing the list, lands in the status
                        // line.
                        var ids = await new CloudClient(e.Endpoint, CredentialStore.Token(e.Endpoint), TimeSpan.FromSeconds(30)).ListModelsAsync();
                        // The list is stored under this URL; Render then rebuilds the card so the
                        // model field becomes a dropdown.
                        _s.AdoptModels(ids, e.Url);
                        Render();
                    }
                    catch (Exception ex) { status.Text = ex.Message; }
                }),
                Ui.Plain("Remove", () => { if (speech) _s.RemoveSpeechEndpoint(e.Id); else _s.RemoveEndpoint(e.Id); Render(); }),
                status));

        // Text endpoints that are not active get a "Use this one" button added below.
        var header = Ui.Row(10, Ui.Text(e.DisplayName, 15.5, FontWeights.SemiBold, false, false),
            active ? Ui.Pill("In use", "Lavender", "Accent") : null!,
            Ui.Pill(e.Endpoint.SendsDataOffMachine ? "Leaves this PC" : "On this PC", "Hover", "Muted"));
        // Speech endpoints are chosen through the "Dictate with" selector, so they get no such
        // button.
        if (!speech && !active) header.Children.Add(Ui.Plain("Use this one", () => { _s.SelectEndpoint(e.Id); Render(); }));
        // The card stacks the header, the preset's note and the fields.
        var card = Ui.Stack(12,
            header,
            Ui.Text(preset.Note, 13, secondary: true),
            fields);
        // The margin separates consecutive endpoint cards.
        return Ui.With(Ui.Card(card), b => b.Margin = new(0, 10, 0, 0));
    }

    /// <summary>
    /// Builds the controls for running a language model on this PC: model choice, runtime install,
    /// run state and custom GGUF links.
    /// </summary>
    UIElement LocalModel()
    {
        // A single shared runner whose state changes also reach the page through
        // OnRunnerStateChanged.
        var runner = LocalLLMRunner.Shared;
        // Falls back to the first catalog model when none is set.
        var model = _s.LocalModel ?? LocalLLM.Catalog[0];
        // Refreshes the runner for this model before its State is read below.
        runner.Refresh(model);

        var panel = new StackPanel();
        // Choosing another model stores its id and rebuilds, which refreshes the runner for the
        // new choice.
        panel.Children.Add(Ui.SettingRow("Model", model.Note,
            Ui.Combo(_s.TextModelCatalog.ToList(), model, m => m.Name, m => { _s.LocalModelId = m.Id; Render(); }, width: 320)));

        // llama.cpp is downloaded rather than bundled: it is tens of megabytes and almost nobody
        // uses it, so it has no business in every install. Until it is here a model has nothing to run.
        if (!LocalLLMRunner.RuntimeInstalled)
            panel.Children.Add(Ui.SettingRow("llama.cpp",
                "Serves the model on this PC. Downloaded once from its GitHub releases into your profile — no installation, no administrator rights.",
                Ui.Outline("Download llama.cpp", async () =>
                {
                    // On success the tab rebuilds so the install row disappears; failures are
                    // shown in a dialog.
                    try { await runner.InstallRuntimeAsync(null, true); Render(); }
                    catch (Exception e) { Dialogs.Tell("llama.cpp could not be downloaded", e.Message); }
                })));

        // Each runner state maps to one control; any state not listed gets Start and Delete.
        UIElement running = runner.State switch
        {
            LocalLLMRunner.RunnerState.Downloading d => Ui.Row(10, new ProgressBar { Width = 160, Height = 6, Value = (d.Fraction ?? 0) * 100 }, Ui.Plain("Cancel", runner.CancelDownload)),
            LocalLLMRunner.RunnerState.NotDownloaded => Ui.Outline("Download (" + Format.Bytes(model.SizeBytes) + ")", () => runner.DownloadAsync(model)),
            LocalLLMRunner.RunnerState.Starting => Ui.Text("Loading the model — this takes a few seconds.", 13, secondary: true),
            LocalLLMRunner.RunnerState.Running => Ui.Row(8, Ui.Pill("Running", "Lavender", "Accent"), Ui.Plain("Stop", runner.Stop)),
            LocalLLMRunner.RunnerState.Failed f => Ui.Row(8, Ui.With(Ui.Text(f.Message, 13, secondary: true), t => t.MaxWidth = 360), Ui.Plain("Retry", () => runner.Start(model))),
            _ => Ui.Row(8, Ui.Outline("Start", () => runner.Start(model)), Ui.Plain("Delete", () => runner.Remove(model))),
        };
        // The state control is placed where the user looks for whether the model runs.
        panel.Children.Add(Ui.SettingRow("On this PC", "Nothing leaves this PC. No token, no bill, works offline.", running));
        // Only stores the preference; it does not start or stop the runner now.
        panel.Children.Add(Ui.SettingRow("Start it when Ixletec launches", null,
            Ui.Switch(_s.LocalModelEnabled, v => _s.LocalModelEnabled = v)));

        // Any GGUF on Hugging Face — an Ollama model is one, and this needs neither Ollama
        // nor llama.cpp's own downloader. Two models can be present at once.
        var link = "";
        panel.Children.Add(Ui.With(Ui.Row(8,
            Ui.Field("", v => link = v, placeholder: "Add a GGUF model by link", width: 440),
            Ui.Outline("Add", () =>
            {
                // Returns null for anything it does not accept as a link to a .gguf file.
                var custom = LocalLLM.FromLink(link);
                if (custom is null) { Dialogs.Tell("Not a model link", "That is not a link to a .gguf file."); return; }
                // Any entry with the same id is removed before the new one is appended, so adding
                // the same link twice keeps one entry.
                _s.CustomTextModels = _s.CustomTextModels.Where(m => m.Id != custom.Id).Append(custom).ToList();
                // The added model becomes the selected local model straight away.
                _s.LocalModelId = custom.Id;
                Render();
            })), r => r.Margin = new(0, 8, 0, 0)));
        // Returned into the text tab in place of the endpoint editors.
        return panel;
    }

    /// <summary>
    /// Builds the speaker tab: whether the diarization models are present, and a button to fetch
    /// them if not.
    /// </summary>
    UIElement Speakers()
    {
        var panel = new StackPanel();
        panel.Children.Add(Ui.Text("Recognise different voices and keep each speaker's words together. Runs on this PC.", 14, secondary: true));

        // Read once per build; a completed download calls Render, which reads it again.
        var downloaded = PyannoteWindowDiarizer.IsComplete;
        panel.Children.Add(Ui.SettingRow(ModelJobs.Title(ModelJob.Diarization), ModelJobs.Detail(ModelJob.Diarization) + " pyannote finds where the speaker changes; WeSpeaker tells the voices apart.",
            downloaded ? Ui.Pill("Downloaded", "Lavender", "Accent")
                : Ui.Outline("Download now (" + Format.Bytes(PyannoteWindowDiarizer.ApproximateBytes) + ")", async () =>
                {
                    // The embedder is reloaded after the download so the new files are used, then
                    // the tab rebuilds to show the pill; failures are shown in a dialog.
                    try { await PyannoteWindowDiarizer.DownloadAsync(); NeuralSpeakerEmbedder.Reload(); Render(); }
                    catch (Exception e) { Dialogs.Tell("Download failed", e.Message); }
                })));
        panel.Children.Add(Ui.Text("Downloaded by itself the first time a meeting is recorded, if not before.", 13, secondary: true));
        // This tab holds no download state of its own, so download events do not rebuild it.
        return panel;
    }
}
