/*
 * Runs a four-step first-launch wizard whose whole page is rebuilt by Render from the single _step
 * index each time Go moves it. Choices are written to the shared settings as they are made, except
 * the push-to-talk key, which goes through the dictation controller. The speech-model step
 * downloads and loads a model, then reloads the controller's model. The last step adds a provider
 * endpoint, stores a token and tests it. Finish marks setup complete, closes the window and opens
 * the main window's home section; closing earlier leaves only the started flag set in the
 * constructor.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Ixletec.Core;
using Ixletec.Speech;

namespace Ixletec.App;

/// <summary>
/// First-launch setup in four short steps: welcome, microphone and key, the speech model,
/// and the optional notes model.
/// </summary>
public sealed class OnboardingWindow : Window
{
    private readonly AppSettings _s = AppSettings.Shared;
    /// <summary>
    /// Index of the visible step, from 0 to Steps - 1; Go clamps every change into that range
    /// before re-rendering.
    /// </summary>
    private int _step;
    private const int Steps = 4;
    /// <summary>
    /// Single host whose content Render replaces wholesale, so controls and text from an earlier
    /// visit to a step, such as a typed token or a status line, are not kept.
    /// </summary>
    private readonly ContentControl _page = new();

    public OnboardingWindow()
    {
        Title = "Set up Ixletec";
        Width = 720; Height = 640;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = AppIcons.Window;
        SetResourceReference(BackgroundProperty, "Canvas");
        Content = _page;
        // Reaching the welcome screen is the signal that we offered setup once. Closing before
        // choosing either button is a dismissal of the offer.
        _s.OnboardingStarted = true;
        Render();
    }

    /// <summary>
    /// Builds the dots, the step body chosen by _step and a footer holding that step's next button,
    /// then swaps them all into _page. Step 3, and any larger value, falls to the default branch.
    /// </summary>
    private void Render()
    {
        var stack = new StackPanel { Margin = new Thickness(48, 40, 48, 0) };

        // Progress dots.
        stack.Children.Add(Ui.With(Ui.Row(6,
            Enumerable.Range(0, Steps).Select(i => (UIElement)Ui.With(new Border
            {
                Width = i == _step ? 22 : 8, Height = 8, CornerRadius = new CornerRadius(4),
            }, b => b.SetResourceReference(Border.BackgroundProperty, i == _step ? "Accent" : "Stroke"))).ToArray()),
            d => d.Margin = new Thickness(0, 0, 0, 26)));

        UIElement next;
        switch (_step)
        {
            case 0:
                stack.Children.Add(Ui.With(AppIcons.LogoImage(72), i => i.HorizontalAlignment = HorizontalAlignment.Left));
                stack.Children.Add(Ui.With(Ui.Title("Your voice. One key away.", 34), t => t.Margin = new Thickness(0, 16, 0, 10)));
                stack.Children.Add(Ui.Text("Hold " + _s.Hotkey.DisplayName() +
                    " anywhere, speak, and let go: what you said appears at your cursor, cleaned up and shaped into a mail, a list or a message. Ixletec also records meetings and writes their transcript split by speaker — with the audio never leaving this PC.", 16, wrap: true));
                next = Ui.Filled("Get started", () => Go(1));
                break;
            case 1:
                stack.Children.Add(Ui.Title("Microphone and key", 30));
                stack.Children.Add(Ui.With(Ui.Text("Ixletec needs the microphone while you dictate. Windows asks the first time; if it says desktop apps may not use the microphone, allow it in Settings.", 15, wrap: true), t => t.Margin = new Thickness(0, 10, 0, 18)));
                stack.Children.Add(Ui.SettingRow("Microphone access", "Settings › Privacy & security › Microphone › Let desktop apps access your microphone", Ui.Outline("Open settings", () => Ui.OpenUrl("ms-settings:privacy-microphone"))));
                stack.Children.Add(Ui.SettingRow("Push-to-talk key", "Hold it to talk. Double-tap for hands-free. Escape cancels.", Ui.Combo(Enum.GetValues<HotkeyTrigger>(), _s.Hotkey, t => t.DisplayName(), t =>
                {
                    // The controller owns the running hook. Setting _s.Hotkey here would record the
                    // choice without activating it.
                    DictationController.Shared.SetTrigger(t);
                }, 220)));
                // Unlike the key, the language choice is written straight to settings.
                stack.Children.Add(Ui.SettingRow("Spoken language", null, Ui.Combo(Enum.GetValues<TranscriptionLanguage>(), _s.Language, l => l.DisplayName(), l => _s.Language = l, 260)));
                next = Ui.Filled("Continue", () => Go(2));
                break;
            case 2:
                stack.Children.Add(Ui.Title("A speech model", 30));
                stack.Children.Add(Ui.With(Ui.Text($"Speech is turned into text on this PC. Parakeet v3 is recommended: fast, German and English, and light on the processor. The download is {Format.Bytes(ParakeetTranscriber.ApproximateBytes)}.", 15, wrap: true), t => t.Margin = new Thickness(0, 10, 0, 18)));
                var status = Ui.Text(ParakeetTranscriber.IsDownloaded ? "Downloaded and ready." : "", 14);
                var bar = new ProgressBar { Height = 6, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };
                // The click action is a no-op because the async handler below refers to button
                // itself, which a lambda inside button's own initializer cannot do; the real work
                // is attached through Click.
                var button = Ui.Outline(ParakeetTranscriber.IsDownloaded ? "Load check" : "Download", () => { });
                button.Click += async (_, _) =>
                {
                    button.IsEnabled = false; bar.Visibility = Visibility.Visible; status.Text = "Downloading…";
                    try
                    {
                        // Dictation and meetings are both pointed at the same model id before it
                        // is loaded.
                        _s.DictationModelRaw = "parakeet-ultra";
                        _s.MeetingModelRaw = "parakeet-ultra";
                        var model = new ParakeetTranscriber();
                        // Progress reports a fraction from 0 to 1 and, being created on the UI
                        // thread, posts back to it, so the bar and text can be set directly; 0.42
                        // shows as a bar value of 42 and "Downloading… 42%".
                        await model.LoadAsync(new Progress<double>(f =>
                        {
                            bar.Value = f * 100;
                            status.Text = $"Downloading… {(int)(f * 100)}%";
                        }));
                        // Runs only after the local load succeeded; an exception from either step
                        // goes to the catch, which shows its message and re-enables the button for
                        // another try.
                        await DictationController.Shared.ReloadModelAsync();
                        status.Text = "Loaded. Dictation is ready.";
                    }
                    catch (Exception e)
                    {
                        status.Text = $"The model could not be loaded: {e.Message}";
                        button.IsEnabled = true;
                    }
                    // Reached on success and failure alike, hiding the bar; after success the
                    // button stays disabled.
                    bar.Visibility = Visibility.Collapsed;
                };
                stack.Children.Add(Ui.Row(12, button, status));
                stack.Children.Add(bar);
                stack.Children.Add(Ui.With(Ui.Text("Prefer Whisper, or a smaller download? Choose under Settings › Models later.", 13, wrap: true), t => t.Margin = new Thickness(0, 14, 0, 0)));
                next = Ui.Filled("Continue", () => Go(3));
                break;
            default:
                stack.Children.Add(Ui.Title("Notes and rewriting (optional)", 30));
                stack.Children.Add(Ui.With(Ui.Text("A language model turns dictations into tidy mails and lists, and writes meeting notes. Pick a provider and paste its token — or skip this and dictate as transcribed. You can also run a model on this PC under Settings › Models.", 15, wrap: true), t => t.Margin = new Thickness(0, 10, 0, 18)));
                var providers = new WrapPanel();
                // Every preset except the one with id custom gets a button; choosing one adds it
                // and re-renders this same step, since Go(3) clamps to the last index, so the
                // token row below appears.
                foreach (var preset in EndpointPreset.All.Where(p => p.Id != "custom"))
                    providers.Children.Add(Ui.With(Ui.Outline(preset.Name, () =>
                    {
                        _s.AddEndpoint(preset);
                        Go(3);
                    }), b => b.Margin = new Thickness(0, 0, 8, 8)));
                stack.Children.Add(providers);
                // Shown only once at least one endpoint is saved; the heading and the test both
                // use the active endpoint from _s.Cloud.
                if (_s.SavedEndpoints.Count > 0)
                {
                    var active = _s.Cloud;
                    var token = new PasswordBox { Width = 360 };
                    stack.Children.Add(Ui.With(Ui.Text($"{_s.EndpointName} · {active.Model}", 15, FontWeights.SemiBold), t => t.Margin = new Thickness(0, 10, 0, 6)));
                    var result = Ui.Text("", 13, wrap: true);
                    stack.Children.Add(Ui.Row(8,
                        token,
                        Ui.Outline("Save and test", async () =>
                        {
                            // An empty box keeps whatever token is already stored, so the test can
                            // re-check a saved one; a typed token is trimmed before storing.
                            if (token.Password.Length > 0)
                                CredentialStore.Set(active.CredentialAccount, token.Password.Trim());
                            result.Text = "Testing…";
                            try
                            {
                                // The token is read back from the store rather than from the box,
                                // and the test gets 30 seconds; any exception's message becomes
                                // the result text.
                                var client = new CloudClient(active, CredentialStore.Token(active), TimeSpan.FromSeconds(30));
                                await client.TestAsync();
                                result.Text = "Works.";
                            }
                            catch (Exception e) { result.Text = e.Message; }
                        })));
                    stack.Children.Add(result);
                }
                next = Ui.Filled("Finish", Finish);
                break;
        }

        // One grid row each: the page scrolls while the footer keeps its place.
        var footer = new DockPanel { Margin = new Thickness(48, 0, 48, 32), VerticalAlignment = VerticalAlignment.Bottom };
        DockPanel.SetDock(next, Dock.Right);
        footer.Children.Add(next);
        // Back appears from step 1 on; added after the docked next button, it takes the remaining
        // space on the left.
        if (_step > 0) footer.Children.Add(Ui.With(Ui.Plain("Back", () => Go(_step - 1)), b => b.HorizontalAlignment = HorizontalAlignment.Left));
        var root = new Grid();
        // A star row for the scrolling page, and an auto row beneath it sized to the footer.
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(Ui.Scroll(stack));
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);
        _page.Content = root;
    }

    private void Go(int step) { _step = Math.Clamp(step, 0, Steps - 1); Render(); }

    /// <summary>
    /// Marks setup complete before closing, then opens the main window on its home section.
    /// </summary>
    private void Finish()
    {
        _s.OnboardingCompleted = true;
        Close();
        WindowsHost.ShowMain(Section.Home);
    }
}
