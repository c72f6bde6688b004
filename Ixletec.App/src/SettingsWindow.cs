/*
 * Builds a settings window with a sidebar of page entries on the left and the selected page on the
 * right. The static Groups table drives three things: the sidebar entries, the search filter, and
 * the keys that Show maps to page builders. Choosing a sidebar entry, or calling Navigate, ends in
 * Show. Show records the key in _current and rebuilds that page from scratch, so every page reads
 * the shared settings object again each time it appears. Callbacks that change a setting shown
 * elsewhere on the same page call Refresh to rebuild the current page.
 */
using System.Windows;
using System.Windows.Controls;
using Ixletec.Audio;
using Ixletec.Core;
using Ixletec.Speech;
using Ixletec.Windows;

namespace Ixletec.App;

/// The settings window: a grouped sidebar, one page per entry, and a search
/// over the entries.
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Each entry's Key is the value used by _nav and by Show's switch, Label is the sidebar text
    /// and the first thing search matches, and Terms are extra lowercase search words. Because
    /// Filter lowercases only the query and the label, Terms must stay lowercase to be found.
    /// </summary>
    private static readonly (string Group, (string Key, string Icon, string Label, string[] Terms)[] Items)[] Groups =
    {
        ("Settings", new[]
        {
            ("general",     "\uE9E9", "General",        new[] { "language", "appearance", "startup", "sprache", "update" }),
            ("dictation",   "\uE720", "Dictation",      new[] { "hotkey", "shortcut", "key", "microphone", "mic", "history", "mikrofon" }),
            ("meetings",    "\uE716", "Meetings",       new[] { "recording", "call", "room", "speaker", "summary", "notes", "obsidian", "name", "aufnahme", "besprechung" })
        }),
        ("Engine", new[]
        {
            ("models",      "\uE950", "Models",         new[] { "whisper", "endpoint", "token", "api", "local", "llm", "download", "modell" }),
            ("permissions", "\uEA18", "Permissions",    new[] { "microphone", "administrator", "privacy", "paste", "berechtigung", "zugriff" }),
            ("storage",     "\uEDA2", "Storage",        new[] { "transcripts", "recordings", "disk", "delete", "speicher" })
        }),
        ("Ixletec", new[]
        {
            ("help",        "\uE897", "Help",           new[] { "faq", "support", "contact", "problem", "bug", "version", "update", "log", "privacy", "hilfe", "kontakt" })
        })
    };

    /// <summary>
    /// Host for the current page in the right-hand grid column; Show replaces its Content on every
    /// navigation.
    /// </summary>
    private readonly ContentControl _content = new();
    /// <summary>
    /// Sidebar radio buttons by entry key, filled in the constructor; Filter and Navigate look up
    /// keys here, so every key in Groups must be unique.
    /// </summary>
    private readonly Dictionary<string, RadioButton> _nav = new();
    /// <summary>
    /// Group headings by group name, so Filter can hide a heading whose entries all fail the
    /// search.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _groupLabels = new();
    /// <summary>
    /// Settings are read and written directly on the shared instance, so a change made on a page
    /// takes effect there at once.
    /// </summary>
    private readonly AppSettings _s = AppSettings.Shared;
    /// <summary>
    /// Key of the page on display, kept so Refresh can rebuild the same page.
    /// </summary>
    private string _current = "general";
    /// <summary>
    /// Tab handed to the models page; only Navigate changes it. Choosing Models in the sidebar
    /// therefore reopens the tab that Navigate set most recently, and that is "speech" when none
    /// was given.
    /// </summary>
    private string _modelsTab = "speech";

    public SettingsWindow()
    {
        Title = "Ixletec Settings";
        Width = 1040; Height = 760; MinWidth = 820; MinHeight = 520;
        // Fitting to the screen comes after the preferred size is set, so it has a size to work
        // from.
        WindowsHost.FitToScreen(this);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = AppIcons.Window;
        SetResourceReference(BackgroundProperty, "Canvas");

        var root = new Grid();
        // The sidebar column is fixed at 220; the second column takes the remaining width.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(220) });
        root.ColumnDefinitions.Add(new ColumnDefinition());

        // Sidebar
        var side = new DockPanel { Margin = new Thickness(12, 36, 12, 0) };
        // The brand line is docked to the bottom before the column is added. The column, added
        // last, then fills the rest of the DockPanel.
        var brand = Ui.Row(6, Motion.Waveform(10, "Muted"), Ui.Text("Made to work your way.", 11, null, true, false));
        brand.Margin = new Thickness(10, 0, 0, 22);
        DockPanel.SetDock(brand, Dock.Bottom);
        side.Children.Add(brand);

        var column = new StackPanel();
        column.Children.Add(Ui.Title("Settings", 26).With(t => t.Margin = new Thickness(10, 0, 0, 22)));

        // Search
        var search = Ui.Field("", query => Filter(query), "Search", false, null);
        search.Margin = new Thickness(0, 0, 0, 18);
        column.Children.Add(search);

        foreach (var (group, items) in Groups)
        {
            // Each heading is stored by group name before its entries are added, so Filter can
            // hide it later.
            var label = Ui.SectionLabel(group).With(t => t.Margin = new Thickness(10, 10, 0, 4));
            _groupLabels[group] = label;
            column.Children.Add(label);
            // The search terms are ignored here; only Filter uses them.
            foreach (var (key, glyph, title, _) in items)
            {
                var icon = Ui.Icon(glyph, 13, "Muted").With(t => { t.Width = 17; t.TextAlignment = TextAlignment.Center; });
                var text = Ui.Text(title, 13, FontWeights.Medium, false, false);
                text.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                var item = new RadioButton
                {
                    Content = Ui.Row(10, icon, text),
                    GroupName = "settings",
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
                };
                // A shared GroupName makes the buttons exclusive, so checking one unchecks the
                // previous one. The Unchecked handler below then greys out the old entry's icon
                // and label.
                item.SetResourceReference(StyleProperty, "SidebarItem");
                item.Padding = new Thickness(3, 4, 3, 4);
                // Checking an entry highlights it and builds its page. A click and Navigate both
                // go through this handler.
                item.Checked += (_, _) =>
                {
                    icon.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
                    text.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
                    Show(key);
                };
                item.Unchecked += (_, _) =>
                {
                    icon.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                    text.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                };
                // The last entry registered under a key wins, so duplicate keys would leave an
                // earlier button that Filter and Navigate cannot reach.
                _nav[key] = item;
                column.Children.Add(item);
            }
        }

        side.Children.Add(column);
        root.Children.Add(side);

        // The divider sits in the default column 0, aligned right, so it draws a one-pixel line
        // along the sidebar's edge.
        var divider = new Border { Width = 1, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        divider.SetResourceReference(Border.BackgroundProperty, "Stroke");
        root.Children.Add(divider);

        Grid.SetColumn(_content, 1);
        root.Children.Add(_content);
        Content = root;
        // Checks the General entry and shows its page, so the window never opens empty.
        Navigate("general");
    }

    /// <summary>
    /// Shows an entry when the trimmed, lowercased query is empty, appears in its lowercased label,
    /// or appears in any of its terms; a group heading stays visible only if at least one of its
    /// entries matches. For example, "mic" matches Dictation through "microphone" and "mic", and it
    /// matches Permissions through "microphone". Meetings is hidden, and so is the whole Ixletec
    /// group.
    /// </summary>
    private void Filter(string query)
    {
        var needle = query.Trim().ToLowerInvariant();
        foreach (var (group, items) in Groups)
        {
            var any = false;
            foreach (var (key, _, title, terms) in items)
            {
                // An empty query matches every entry, which restores the full sidebar when the
                // search box is cleared.
                var match = needle.Length == 0
                    || title.ToLowerInvariant().Contains(needle)
                    || terms.Any(t => t.Contains(needle));
                _nav[key].Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                any |= match;
            }
            _groupLabels[group].Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Accepts a page key with an optional tab after a colon. "models:text" opens Models on the
    /// "text" tab, and a bare key resets the tab to "speech". "privacy" is accepted as another name
    /// for Permissions. An unknown key changes only _modelsTab.
    /// </summary>
    public void Navigate(string key)
    {
        if (key == "privacy") key = "permissions";
        // The limit of 2 keeps everything after the first colon together, so "models:a:b" gives
        // the tab "a:b".
        var parts = key.Split(':', 2);
        _modelsTab = parts.Length > 1 ? parts[1] : "speech";
        // Show is also called directly because setting IsChecked on an entry that is already
        // checked raises no Checked event. Without this call, a navigation that only changes the
        // models tab would not rebuild the page.
        if (_nav.TryGetValue(parts[0], out var nav)) { nav.IsChecked = true; Show(parts[0]); }
    }

    private void Show(string key)
    {
        _current = key;
        // Any key without its own case, including "general", falls through to the General page.
        _content.Content = key switch
        {
            "dictation" => Dictation(),
            "meetings" => Meetings(),
            "models" => Models(),
            "permissions" => Permissions(),
            "storage" => Storage(),
            "help" => Help(),
            _ => General()
        };
    }

    /// <summary>
    /// Rebuilds the current page from the settings, so captions, warnings and conditional rows that
    /// depend on a value just changed are shown again in their new state.
    /// </summary>
    private void Refresh()
    {
        Show(_current);
    }

    // ----- page building blocks -----

    private static StackPanel Page(string title, string subtitle)
    {
        // MaxWidth limits line length on wide windows, while Stretch still lets the page narrow
        // with the window.
        var host = new StackPanel { Margin = new Thickness(32, 34, 32, 30), MaxWidth = 760, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
        host.Children.Add(Ui.Title(title, 32));
        host.Children.Add(Ui.Text(subtitle, 13, muted: true).With(t => t.Margin = new Thickness(0, 10, 0, 28)));
        return host;
    }

    /// A grouped block of settings rows under an optional title.
    private static StackPanel Card(string? title, params UIElement?[] rows)
    {
        // Rows passed as null are skipped. This lets pages pass "condition ? row : null" to show
        // optional captions and warnings in place.
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
        if (title != null)
            stack.Children.Add(Ui.Text(title, 15, FontWeights.SemiBold).With(t =>
                t.Margin = new Thickness(0, 0, 0, 8)));
        foreach (var row in rows)
            if (row != null)
                stack.Children.Add(row);
        return stack;
    }

    private static Border Rule() => new Border
    {
        Height = 1,
        Margin = new Thickness(0, 8, 0, 8)
    }.With(b => b.SetResourceReference(Border.BackgroundProperty, "Stroke"));

    private static TextBlock Caption(string text) =>
        Ui.Text(text, 12, muted: true).With(t => t.Margin = new Thickness(0, 0, 0, 6));

    /// <summary>
    /// The colour is a fixed brush rather than a resource reference, so it stays the same in every
    /// theme.
    /// </summary>
    private static TextBlock Warning(string text) =>
        Ui.Text("⚠ " + text, 12).With(t =>
        {
            t.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(224, 122, 16));
            t.Margin = new Thickness(0, 0, 0, 6);
        });

    // ----- General -----

    private UIElement General()
    {
        // The General page holds startup, theme, spoken language, updates, the usage count and the
        // setup assistant.
        var page = Page("General", "Make Ixletec feel natural, in every language you speak.");

        // Turning the switch both stores the choice and applies it to sign-in startup right away.
        page.Children.Add(Card(null,
            Ui.SettingRow("Start Ixletec when you sign in",
                "It waits in the notification area, ready for the key.",
                Ui.Switch(_s.LaunchAtLogin, v => { _s.LaunchAtLogin = v; Autostart.Apply(v); })),
            Rule(),
            Ui.SettingRow("Appearance", null,
                Ui.Combo(new[] { "system", "light", "dark" }, _s.AppTheme,
                    v => v switch { "light" => "Light", "dark" => "Dark", _ => "Follow Windows" },
                    v => { _s.AppTheme = v; Theme.Apply(); }, 200))));

        // Changing the language stores it, has the dictation controller reload its model, and
        // rebuilds the page so the description below matches the new choice.
        page.Children.Add(Card("Language",
            Ui.SettingRow("Spoken language",
                null,
                Ui.Combo(Enum.GetValues<TranscriptionLanguage>(), _s.Language,
                    TranscriptionLanguages.DisplayName,
                    l => { _s.Language = l; DictationController.Shared.ReloadModelAsync(); Refresh(); }, 260)),
            Caption(LanguageDetail(_s.Language)),
            DictationController.Shared.LastDetectedLanguage is { } detected
                ? Caption("Last dictation detected as: " + TranscriptionLanguages.DisplayName(detected))
                : null));

        page.Children.Add(Card(null, UpdatesRow(
            "Ixletec " + Updates.CurrentVersion + ". Updates are verified before they are installed.",
            "Check now")));

        page.Children.Add(Card(null,
            Ui.SettingRow("Count this PC as one in use",
                "Once a day Ixletec sends a random number, its version and " +
                "“Windows”, so we know how many people use it. Nothing you dictate or record, " +
                "no name, no IP address.",
                Ui.Switch(_s.CountsAsActiveUser, v => _s.CountsAsActiveUser = v))));

        var setup = Ui.Outline("Open setup", WindowsHost.ShowOnboarding);
        page.Children.Add(Card(null,
            Ui.SettingRow("Setup assistant", "Microphone, speech model and optional meeting summaries.", setup)));

        return Ui.Scroll(page);
    }

    /// An "Updates" row whose status line stays in step with the updater.
    private System.Windows.Controls.Grid UpdatesRow(string detail, string button)
    {
        // The button starts an interactive update check; the result is shown through the status
        // line added below.
        var row = Ui.SettingRow("Updates", detail, Ui.Outline(button, () => Updates.CheckAsync(interactive: true)));

        // Declared before assignment so the local function below can capture it.
        TextBlock? status = null;

        // The status update is posted to the window's dispatcher, so the text is set on the UI
        // thread whichever thread raises StatusChanged.
        void ReportStatus()
        {
            Dispatcher.BeginInvoke(() => status!.Text = Updates.Status);
        }

        // Created after ReportStatus is defined but before any handler can run, so the captured
        // variable is never null when the dispatcher callback executes.
        status = Ui.Text(Updates.Status, 12, muted: true);

        // The status line is placed under the row's description text, taken as the row's first
        // StackPanel child. If the row has no such child, the line is not added and nothing
        // subscribes to StatusChanged.
        if (row.Children.OfType<StackPanel>().FirstOrDefault() is { } text)
        {
            text.Children.Add(status);
            // Unsubscribing before subscribing means a control loaded more than once still holds a
            // single handler. The text is also reread, because the status may have changed while
            // the control was unloaded.
            status.Loaded += (_, _) => { Updates.StatusChanged -= ReportStatus; Updates.StatusChanged += ReportStatus; status.Text = Updates.Status; };
            // Detaching on unload stops the updater from writing to a page that Show has replaced.
            status.Unloaded += (_, _) => Updates.StatusChanged -= ReportStatus;
        }
        return row;
    }

    /// <summary>
    /// Auto and English have their own text; every other language value gets the final description.
    /// </summary>
    private static string LanguageDetail(TranscriptionLanguage l) => l switch
    {
        TranscriptionLanguage.Auto =>
            "Whisper detects the language of each dictation, so you can switch between German and English without changing anything.",
        TranscriptionLanguage.English => "Always transcribe as English.",
        _ => "Always transcribe as German. Slightly more reliable than automatic detection for very short utterances."
    };

    // ----- Dictation -----

    private UIElement Dictation()
    {
        var page = Page("Dictation", "Your shortcut, your microphone, your way with words.");

        // The first entry has an empty id, which stands for the system default and matches an
        // empty MicrophoneUid setting.
        var devices = new List<AudioInputDevice> { new("", "System default", false) };
        try
        {
            // A failure to list devices is swallowed, so the page still builds with only the
            // system default entry.
            devices.AddRange(AudioDevices.InputDevices());
        }
        catch (Exception)
        {
        }
        // Checked once per build, and used for both the description and the switch's enabled
        // state, so the two always agree.
        var possible = _s.VerbatimIsPossible(_s.EffectiveDictationModelFile);
        // Offers 15, 30 and 60 seconds, and 0 for Never. A stored value that is not in the list is
        // inserted before Never so it can still be selected. For example, 45 gives 15, 30, 60, 45,
        // Never.
        var silences = new List<int> { 15, 30, 60, 0 };
        if (!silences.Contains(_s.HandsFreeSilenceStopSeconds))
            silences.Insert(3, _s.HandsFreeSilenceStopSeconds);

        page.Children.Add(Card("Dictation",
            Ui.SettingRow("Key", "Hold to speak, release to insert. Double-tap to keep listening hands-free; tap once more to finish. Escape cancels.",
                Ui.Combo(Enum.GetValues<HotkeyTrigger>(), _s.Hotkey,
                    t => t.DisplayName(),
                    t => { DictationController.Shared.SetTrigger(t); Refresh(); }, 220)),
            _s.Hotkey == HotkeyTrigger.RightAlt
                ? Caption("On German keyboards Right Alt is AltGr, which types @, € and braces. Holding it alone dictates; AltGr with another key still types the character.")
                : null,
            Ui.SettingRow("Microphone", null,
                Ui.Combo(devices, devices.FirstOrDefault(d => d.Id == _s.MicrophoneUid) ?? devices[0],
                    d => d.Name, d => _s.MicrophoneUid = d.Id, 220)),
            _s.MicrophoneUid.Length > 0 && devices.All(d => d.Id != _s.MicrophoneUid)
                ? Warning("The selected microphone is not connected. The system default will be used.")
                : null,
            DictationController.Shared.ActiveMicrophone is { } used
                ? Caption("Last recording used: " + used) : null,
            Rule(),
            Ui.SettingRow("Write down every word, fillers included",
                possible
                    ? "Polishing is skipped while this is on — “ähm”, false starts and repetitions reach the cursor as spoken."
                    : "The selected model cannot do this. Whisper was trained on subtitles, which never contain “ähm”, " +
                      "so it removes them while transcribing — no setting can put them back. Choose a verbatim model under Models.",
                Ui.Switch(_s.VerbatimDictation, v => _s.VerbatimDictation = v).With(c => c.IsEnabled = possible)),
            Rule(),
            Ui.SettingRow("Play start/stop sounds", null,
                Ui.Switch(_s.PlaySounds, v => _s.PlaySounds = v)),
            Rule(),
            Ui.SettingRow("Finish hands-free", "A hands-free dictation nobody is speaking into is inserted by itself, as if the key had been pressed. The silence is left out.",
                Ui.Combo(silences, _s.HandsFreeSilenceStopSeconds,
                    v => v == 0 ? "Never" : $"After {v} s of silence",
                    v => _s.HandsFreeSilenceStopSeconds = v, 220)),
            Rule(),
            Ui.SettingRow("Keep history for",
                _s.DictationRetentionHours == 0
                    ? "Dictated text stays on this PC until you delete it."
                    : "Older dictations are deleted automatically. The usage statistics cover the same window.",
                Ui.Combo(new[] { 1, 5, 24, 168, 0 }, _s.DictationRetentionHours,
                    h => h switch { 0 => "Forever", 168 => "7 days", 1 => "1 hour", _ => $"{h} hours" },
                    h =>
                    {
                        // The new limit is saved, passed to the live dictation store, and applied
                        // at once by expiring entries that are now too old. The page is then
                        // rebuilt so the description matches the new choice.
                        _s.DictationRetentionHours = h;
                        DictationController.Shared.Store.RetentionHours = h;
                        DictationController.Shared.Store.Expire();
                        Refresh();
                    }, 220)),
            Caption("Hold the key, speak, release. Text is pasted wherever your cursor is. What rewrites it — and how — is chosen under Models.").With(t =>
                t.Margin = new Thickness(0, 10, 0, 0))));

        return Ui.Scroll(page);
    }

    // ----- Meetings -----

    private UIElement Meetings()
    {
        // The Meetings page holds your name, call detection, auto-stop, window behaviour, the
        // notes link and the vault folder.
        var page = Page("Meetings", "Shape how conversations become useful notes.");

        // The name is written to settings on each change without a rebuild, so the warning below
        // updates only the next time the page is built.
        var name = Ui.Field(_s.LocalUserName, v => _s.LocalUserName = v, "Your name", false, 200);

        page.Children.Add(Card("Meetings",
            Ui.SettingRow("Your name", "How you appear in meeting transcripts.", name),
            Caption("Used for your own voice in every transcript, in any meeting app. Ixletec knows your " +
                    "microphone track is you, so this name needs no lookup and never depends on the service being used."),
            _s.LocalUserName.Trim().Length == 0
                ? Warning("Without a name your own speech is labelled generically.") : null,
            _s.MeetingModelRaw == "parakeet-ultra"
                ? Caption("Meetings are transcribed with Parakeet, which cannot be told the meeting's language or the words in your Dictionary. " +
                          "Stray lines in another language and misspelled names come from that. Whisper large v3 turbo, under Models › Meeting transcription, takes both — " +
                          "set the language under General as well.")
                : null,
            Rule(),
            Ui.SettingRow("Offer to record when a call starts",
                "When Teams, Zoom, Webex or a meeting in your browser has been using the microphone " +
                    "for a few seconds, you are asked once per call.",
                Ui.Switch(_s.AutoDetectMeetings, v =>
                {
                    _s.AutoDetectMeetings = v;
                    // Takes effect now rather than at the next sign-in.
                    if (v) MeetingController.Shared.StartWatching();
                    else MeetingController.Shared.StopWatching();
                })),
            Rule(),
            Ui.SettingRow("Stop recording",
                "A call stops by itself when it ends. This also stops a meeting in the room, or a call that never lets go of the microphone, " +
                "once nobody has been heard for this long — with a warning a minute before. Every recording ends after 4 hours.",
                Ui.Combo(MeetingAutoStop.SilenceChoices, _s.MeetingSilenceStopMinutes,
                    m => m == 0 ? "Never" : $"After {m} min of silence",
                    m => _s.MeetingSilenceStopMinutes = m, 220)),
            Rule(),
            Ui.SettingRow("Show the Ixletec window when a recording starts",
                "Opens the live transcript as soon as recording begins. Turn it off to stay in the meeting " +
                    "you are in — the notification area still shows that it is recording, with a way in to the transcript.",
                Ui.Switch(_s.ShowWindowWhenRecording, v => _s.ShowWindowWhenRecording = v)),
            Ui.SettingRow("Show who spoke how much above a meeting",
                "A bar with each speaker's share of the conversation, at the top of every recorded meeting.",
                Ui.Switch(_s.ShowsTalkShare, v => _s.ShowsTalkShare = v)),
            Ui.SettingRow("Meeting notes", "Whether meetings get notes, the model that writes them and its instructions are under Models › Text.",
                Ui.Outline("Open", () => Navigate("models:text"))),
            Caption("Everyone in the room is separated by voice and labelled Speaker 1, 2, 3, which you can name once the " +
                    "meeting is finished, after listening to each voice. Nothing in the audio says what anyone is called, so " +
                    "no name is invented.")
                .With(t => t.Margin = new Thickness(0, 8, 0, 8)),
            Ui.Outline("Open transcripts folder", () => Ui.OpenUrl(Paths.Transcripts))
                .With(b => b.HorizontalAlignment = System.Windows.HorizontalAlignment.Left),
            Rule(),
            Ui.SettingRow("Obsidian folder", "File a meeting's notes under its customer, as well as keeping them here.",
                Ui.Row(6,
                    Ui.Outline(_s.ObsidianFolder.Length == 0 ? "Choose…" : "Change…", () =>
                    {
                        // The dialog starts in the current folder when one is set. The page is
                        // rebuilt only when a folder was actually chosen, so cancelling leaves
                        // everything as it was.
                        var picker = new Microsoft.Win32.OpenFolderDialog
                        {
                            Title = "The folder in your Obsidian vault that holds your customers"
                        };
                        if (_s.ObsidianFolder.Length > 0) picker.InitialDirectory = _s.ObsidianFolder;
                        if (picker.ShowDialog() == true)
                        {
                            _s.ObsidianFolder = picker.FolderName;
                            Refresh();
                        }
                    }),
                    _s.ObsidianFolder.Length > 0 ? Ui.Outline("Remove", () => { _s.ObsidianFolder = ""; Refresh(); }) : null)),
            _s.ObsidianFolder.Length > 0
                ? Caption(_s.ObsidianFolder).With(t =>
                    { t.TextWrapping = TextWrapping.NoWrap; t.TextTrimming = TextTrimming.CharacterEllipsis; })
                : null,
            _s.ObsidianFolder.Length > 0
                ? Ui.SettingRow("Include the transcript in the note", null,
                    Ui.Switch(_s.ObsidianIncludesTranscript, v => _s.ObsidianIncludesTranscript = v))
                : null,
            Caption("Choose the folder in your vault that holds your customers. From a meeting, the notes are saved as letter › customer › date and title — " +
                    "for example s › Schwarz › 15.10 Kickoff.md. A folder that exists is used; one that does not is made.")));

        return Ui.Scroll(page);
    }

    // ----- Models -----

    private UIElement Models()
    {
        // A new models page is built each time, opened on the tab most recently set by Navigate.
        return new ModelsPage(_modelsTab).View();
    }

    // ----- Permissions -----

    private UIElement Permissions()
    {
        // The Permissions page explains access needs and, where possible, offers the administrator
        // setting.
        var page = Page("Permissions", "Manage the access Ixletec needs to work across your PC.");

        page.Children.Add(Card(null,
            Ui.SettingRow("Microphone", "Required to hear your dictation. Windows asks once; if dictation hears nothing, allow desktop apps to use the microphone.",
                Ui.Outline("Open Settings", () => Ui.OpenUrl("ms-settings:privacy-microphone"))),
            Rule(),
            Ui.SettingRow("Keyboard and pasting", "Required for the push-to-talk key and pasting. Ixletec listens for its key and pastes with Ctrl+V, which Windows allows without asking.",
                null),
            Rule(),
            // An account that cannot elevate is not offered this setting.
            Elevation.AccountCanElevate
                ? Ui.SettingRow("Paste into apps that run as administrator",
                    "Windows keeps apps that run as administrator, such as some IT tools, from receiving keys and " +
                    "text from other apps. Windows asks you to confirm once.",
                    Ui.Switch(_s.RunsElevated, on =>
                    {
                        if (on) AdministratorRights.TurnOn();
                        else AdministratorRights.TurnOff();
                        Refresh();
                    }))
                : Ui.Notice("Windows keeps apps that run as administrator, such as some IT tools, from receiving keys and " +
                    "text from other apps. Reaching them needs administrator rights, which this Windows account does not have.", false),
            Rule(),
            Caption("Recording a meeting records what this PC plays as well as the microphone. Windows asks for no permission for that.")));

        return Ui.Scroll(page);
    }

    // ----- Storage -----

    private UIElement Storage()
    {
        // Adds up the lengths of every file under the folder and its subfolders. Any failure, such
        // as a missing folder, gives 0 instead of an error.
        long Size(string path)
        {
            try { return new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
            catch (Exception) { return 0; }
        }

        var page = Page("Storage", "Your transcripts, recordings and models have a home.");

        // Sizes are measured when the page is built, so they change only when the page is rebuilt,
        // as after deleting recordings.
        Grid Folder(string title, string detail, string path)
        {
            return Ui.SettingRow(title, $"{detail} {Format.Bytes(Size(path))} in {path}",
                Ui.Outline("Open", () => Ui.OpenUrl(path)));
        }

        page.Children.Add(Card("On this PC",
            Folder("Transcripts", "Finished meetings, as Markdown and JSON.", Paths.Transcripts),
            Rule(),
            Folder("Recordings", "The audio each meeting was transcribed from. Deleting these does not remove the transcripts.", Paths.Recordings),
            Rule(),
            Folder("Models", "Downloaded speech and speaker models.", Paths.Models),
            Rule(),
            Ui.SettingRow("Delete old recordings",
                "Audio of meetings whose transcript is saved. The transcripts and notes are kept.",
                Ui.Outline("Delete recordings…", () =>
                {
                    // Nothing is deleted unless the user confirms.
                    if (!Dialogs.Ask("Delete all recordings?", "The audio of every finished meeting is removed. Transcripts and notes stay.", "Delete", "Cancel"))
                        return;
                    // Each meeting's recordings live in a subfolder that is deleted with its
                    // contents. The busy check runs before each folder, so while a meeting is in
                    // progress no folder is removed. A failure on one folder is ignored, and the
                    // loop moves on to the next.
                    foreach (var dir in Directory.GetDirectories(Paths.Recordings))
                        try { if (!MeetingController.Shared.IsBusy) Directory.Delete(dir, true); }
                        catch (Exception) { }
                    // Rebuilding the page recomputes the folder sizes shown above.
                    Refresh();
                }))));

        return Ui.Scroll(page);
    }

    // ----- Help -----

    private UIElement Help()
    {
        // The Help page shows the version, support links, the log file and a privacy summary.
        var page = Page("Help", "Answers, support, and the version you are running.");

        var logo = AppIcons.LogoImage(44);
        var info = Ui.Stack(3,
            Ui.Text("Ixletec", 15, FontWeights.SemiBold, false, false),
            Ui.Text("Version " + Updates.CurrentVersion, 12, null, true, false));
        info.VerticalAlignment = VerticalAlignment.Center;
        var actions = Ui.Row(8,
            Ui.Outline("Check for updates", () => Updates.CheckAsync(interactive: true)),
            Ui.Outline("Website", () => Ui.OpenUrl(AppIdentity.Website.ToString())));
        actions.VerticalAlignment = VerticalAlignment.Center;

        // Logo and actions are docked left and right; the info block, added last, fills the space
        // between them.
        var brand = new DockPanel();
        DockPanel.SetDock(logo, Dock.Left);
        DockPanel.SetDock(actions, Dock.Right);
        brand.Children.Add(logo);
        brand.Children.Add(actions);
        brand.Children.Add(info.With(n => n.Margin = new Thickness(14, 0, 12, 0)));

        // The left margin lines the status up under the text beside the 44-pixel logo.
        var status = Ui.Text(Updates.Status, 12, muted: true).With(t => t.Margin = new Thickness(58, 6, 0, 0));
        // Same pattern as UpdatesRow: one handler per load, a fresh read of the status, and
        // removal on unload. BeginInvoke puts each update on the UI thread.
        status.Loaded += (_, _) => { Updates.StatusChanged -= ReportStatus; Updates.StatusChanged += ReportStatus; status.Text = Updates.Status; };
        status.Unloaded += (_, _) => Updates.StatusChanged -= ReportStatus;
        void ReportStatus() => Dispatcher.BeginInvoke(() => status.Text = Updates.Status);

        page.Children.Add(Card(null, brand, status));

        page.Children.Add(Card(null,
            Ui.SettingRow("Frequently asked questions", "Dictation, meetings, permissions, privacy and updates.",
                Ui.Outline("Open FAQ", () => Ui.OpenUrl(AppIdentity.Faq.ToString()))),
            Rule(),
            Ui.SettingRow("Contact support", "Write to support@helpdesk.example from your mail app.",
                Ui.Outline("Write email", () => Ui.OpenUrl("mailto:support@helpdesk.example"))),
            Rule(),
            Ui.SettingRow("Report a problem", "Opens an email with your version and settings filled in, for you to read before sending. It never includes transcripts or recordings.",
                Ui.Outline("Report", ReportProblem)),
            Rule(),
            Ui.SettingRow("Log file", "What the app did, for when support asks. It can contain short pieces of transcribed text, so look through it before sharing it.",
                Ui.Outline("Show in Explorer", () =>
                {
                    // explorer.exe with /select and the quoted log path opens Explorer with the
                    // log file highlighted. If the start fails, nothing happens.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + Log.FilePath + "\"") { UseShellExecute = true }); }
                    catch (Exception) { }
                }))));

        // The first privacy caption names the speech endpoint when dictation is transcribed
        // remotely. The second one picks one of three sentences: if the text endpoint reports a
        // problem, nothing is sent; otherwise it names the host when data leaves the machine;
        // otherwise it says the model runs locally.
        var endpoint = _s.TextEndpoint;
        page.Children.Add(Card(null,
            Ui.SettingRow("Privacy", "Speech is recognised on this PC. Only text is sent, and only to a language model you set up.",
                Ui.Outline("Read more", () => Ui.OpenUrl(AppIdentity.Privacy.ToString()))),
            Caption("• Speech is turned into text on this PC" + (_s.TranscribesRemotely ? $", except dictations sent to {_s.SpeechEndpoint.DisplayName}." : ".")),
            Caption(endpoint.Problem != null
                ? "• No text model is configured: nothing is sent anywhere."
                : endpoint.SendsDataOffMachine
                    ? $"• Dictations and meeting transcripts are rewritten and summarised by {CloudEndpoint.HostOf(endpoint.Url)}. Audio is never sent."
                    : "• Rewriting and summaries run on a model on this PC. Nothing leaves the machine."),
            Caption("• Tokens are encrypted with your Windows account (DPAPI) and stored in your profile.")));

        return Ui.Scroll(page);
    }

    /// <summary>
    /// Builds a support email with blank sections for the user to fill in, followed by the version,
    /// OS, key, language, models and summary backend.
    /// </summary>
    private void ReportProblem()
    {
        // Lines are joined with newlines; the two empty strings after each prompt leave blank
        // lines for the answer.
        var body = string.Join("\n",
            "What happened:", "", "",
            "What you expected:", "", "",
            "---",
            $"Ixletec {Updates.CurrentVersion} on {Environment.OSVersion.VersionString}",
            $"Key: {_s.Hotkey.DisplayName()} · Language: {TranscriptionLanguages.DisplayName(_s.Language)}",
            $"Dictation model: {_s.EffectiveDictationModelFile} · Meeting model: {_s.MeetingModelRaw}",
            $"Summaries: {_s.SummaryBackend.DisplayName()}");
        // The subject and body are percent-encoded separately, so spaces, newlines and characters
        // such as & do not break the mailto query.
        Ui.OpenUrl($"mailto:support@helpdesk.example?subject={Uri.EscapeDataString("Problem with Ixletec " + Updates.CurrentVersion)}&body={Uri.EscapeDataString(body)}");
    }
}
