using System.Security.Principal;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;
using Ixletec.Audio;
using Ixletec.Core;
using Ixletec.Speech;
using Ixletec.Windows;
using Velopack;

namespace Ixletec.App;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Set inside the Velopack first-run hook, which runs during Run(), and read later when the
        // App is built, so the flag has to be a local that the lambda captures.
        var firstRun = false;
        // Velopack hooks run before anything else. An install, uninstall or update start can end
        // the process inside Run().
        VelopackApp.Build()
            .OnFirstRun(_ =>
            {
                // The first start turns on launch at login.
                AppSettings.Shared.LaunchAtLogin = true;
                firstRun = true;
            })
            .OnBeforeUninstallFastCallback(_ =>
            {
                // On uninstall, the login entry and the administrator task are removed first, so
                // neither one starts a program that is gone.
                Autostart.Apply(false);
                if (Elevation.TaskExists) Elevation.Disable(false);
            })
            .Run();

        // Healthcheck: format checks run against the configured cloud model
        // without opening the window. The exit code says whether every case
        // passed; details go to the log folder.
        if (args.Contains("--format-check")) return FormatCheckRunner.Run();

        // "Paste into every app" started this process: keep the administrator
        // token, but restore the arguments the first start had.
        var elevated = args.Contains("--elevated");
        if (elevated)
        {
            // The relaunch is started without the first start's arguments, so they are read back
            // from the file. If there is no file, the list is empty, so a hand-started elevated
            // run opens the window as usual.
            args = ElevatedStart.Arguments();
        }
        else if (AppSettings.Shared.RunsElevated && !Elevation.IsElevated && !AlreadyRunning())
        {
            // The arguments are saved before the task starts, because the elevated copy reads them
            // as soon as it begins.
            ElevatedStart.Remember(args);
            // This start ends once the administrator copy is on its way. If the task fails, this
            // start keeps going without the token.
            if (Elevation.Start()) return 0;
            Log.File("the administrator task did not start; running without administrator rights");
        }

        Mutex mutex;
        bool owns;
        // A name under Local\ is scoped to the session, so each signed-in session gets its own
        // single copy. When owns is true, this thread holds the mutex until the process exits.
        try { mutex = new Mutex(true, "Local\\Ixletec.SingleInstance", out owns); }
        catch (UnauthorizedAccessException)
        {
            // An administrator copy of Ixletec is running and this copy
            // came from a plain start (the autostart entry): that copy
            // wins, and signalling its pipe opens its window like any
            // other second start.
            Activate();
            return 0;
        }

        try
        {
            // An administrator relaunch waits up to 15 seconds for the
            // single-instance lock before giving up.
            if (!owns && elevated)
            {
                // The non-elevated copy that started this relaunch may still hold the lock while
                // it exits. An abandoned mutex still counts as acquired.
                try { owns = mutex.WaitOne(TimeSpan.FromSeconds(15)); }
                catch (AbandonedMutexException) { owns = true; }
            }

            if (!owns)
            {
                // A second launch opens the existing window instead.
                Activate();
                return 0;
            }

            // "--background" comes from the restored arguments, so a login start that went through
            // the administrator task still starts hidden.
            var app = new App { Background = args.Contains("--background"), FirstRun = firstRun };
            app.InitializeComponent();
            return app.Run();
        }
        finally
        {
            // Disposing only closes the handle. Ownership ends when the thread exits, so the lock
            // is held for as long as app.Run() lasts.
            mutex.Dispose();
        }
    }

    // Opens the already running copy's window.
    private static void Activate()
    {
        try
        {
            // The pipe name includes the user's SID, so activation only reaches a copy started by
            // the same account.
            using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", App.PipeName, System.IO.Pipes.PipeDirection.Out);
            // The running copy may be starting up or stuck. After 1.5 seconds the attempt gives up
            // without a word, and this process still exits.
            pipe.Connect(1500);
            pipe.WriteByte(1);
        }
        catch (Exception)
        {
        }
    }

    // Whether a live copy already owns the single-instance lock. Checked
    // before the administrator relaunch, so a second start opens the running
    // copy instead of launching another one.
    private static bool AlreadyRunning()
    {
        try
        {
            // Opened without asking for ownership. owns is true only if no other copy created the
            // mutex, and in that case it is released again when disposed.
            using var mutex = new Mutex(false, "Local\\Ixletec.SingleInstance", out var owns);
            if (!owns)
            {
                Activate();
                return true;
            }
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // The existing mutex belongs to an administrator copy, so it counts as running.
            Activate();
            return true;
        }
    }
}

// Carries the first start's command line across the administrator relaunch:
// a login start must come back as a login start.
internal static class ElevatedStart
{
    private static string FilePath => Path.Combine(Paths.Root, "elevated-start.txt");

    public static void Remember(string[] args)
    {
        try
        {
            Directory.CreateDirectory(Paths.Root);
            File.WriteAllLines(FilePath, args);
        }
        catch (Exception)
        {
        }
    }

    // Empty without a file (an elevated run started by hand); the file is
    // taken away with the first read so nothing stale is left behind.
    public static string[] Arguments()
    {
        try
        {
            // A missing file throws here and ends up as the empty list.
            var args = File.ReadAllLines(FilePath);
            File.Delete(FilePath);
            return args;
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }
}

public partial class App : Application
{
    /// <summary>
    /// Falls back to the user name only when there is no SID. Program and App both have to compute
    /// the same name.
    /// </summary>
    public static readonly string PipeName = "Ixletec.Activate." +
        (WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName);
    private Tray? _tray;
    private RecordingHud? _hud;
    private MeetingPromptWindow? _prompt;
    private static string? _pipeError;

    public bool Background { get; init; }
    public bool FirstRun { get; init; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, x) =>
        {
            // A fault on the UI thread is logged and the app keeps running.
            Log.File($"unhandled: {x.Exception}");
            // Handled is set so that WPF does not shut the process down after the log entry.
            x.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, x) => Log.File($"fatal: {x.ExceptionObject}");
        // The task exception is marked observed, so one failed background task is only logged.
        TaskScheduler.UnobservedTaskException += (_, x) => { Log.File("unobserved: " + x.Exception?.GetBaseException().Message); x.SetObserved(); };
        RecycleBin.Sender = path => Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
            path,
            Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        Log.File($"Ixletec {Updates.CurrentVersion} starting on Windows {Environment.OSVersion.Version}");

        // Theme first, so the tray and everything built afterwards use it.
        Theme.Apply();
        // Theme.Follow() runs after Apply(), so later system changes are picked up as well.
        Theme.Follow();
        var settings = AppSettings.Shared;
        // The login entry is written again on every start, so it matches the setting even after
        // the user changed it somewhere else.
        Autostart.Apply(settings.LaunchAtLogin);

        _tray = new Tray();
        _hud = new RecordingHud();
        var dictation = DictationController.Shared;
        dictation.SetupIsOpen = () => WindowsHost.OnboardingOpen;
        dictation.ShowSetup = WindowsHost.ShowOnboarding;
        dictation.StartHotkey();
        dictation.WarmUpAsync();

        var meetings = MeetingController.Shared;
        _prompt = new MeetingPromptWindow();
        // The watcher raises this event off the UI thread, so the prompt is marshalled to the
        // dispatcher. A null meeting hides any prompt that is showing.
        meetings.Watcher.PendingChanged += meeting => Dispatcher.BeginInvoke(() =>
        {
            if (meeting is null)
            {
                _prompt.Hide();
                return;
            }
            // No new meeting is offered while one is already being recorded.
            if (meetings.IsRecording) return;
            _prompt.ShowFor(
                meeting,
                meetings.Watcher.Accept,
                meetings.Watcher.Dismiss);
        });
        meetings.StateChanged += state => Dispatcher.BeginInvoke(() =>
        {
            if (state is MeetingState.Finished)
            {
                var full = meetings.LastTranscript;
                // The tray notice appears only when the main window is hidden, since a visible
                // window already shows the notes.
                if (full is not null && !WindowsHost.Main.IsVisible)
                    _tray?.Notify("Meeting notes are ready", full.Title);
            }
        });
        meetings.StartWatching();
        // Runs after watching has started, so recordings left by a quit or a crash can be picked
        // up on this start.
        meetings.ScanForInterruptedMeetings();

        if (!string.IsNullOrEmpty(settings.LocalModelId) && settings.LocalModelEnabled)
        {
            if (settings.LocalModel is { } model) LocalLLMRunner.Shared.Start(model);
        }

        ListenForActivation();

        // Only the first installed start offers administrator rights, once
        // the app is idle.
        if (FirstRun)
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, AdministratorRights.Offer);

        if (!settings.OnboardingCompleted) WindowsHost.ShowOnboarding();
        else if (!Background) WindowsHost.ShowMain();

        // Updates: checked every six hours while the app runs.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        timer.Tick += (_, _) => Updates.CheckAsync();
        timer.Start();
        // The first check waits 30 seconds after start.
        _ = Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ => Updates.CheckAsync());
        UsageReporter.Start();
    }

    private void ListenForActivation()
    {
        // The loop runs for the life of the process. Each pass serves one connection, with at most
        // one server instance at a time, then builds a new pipe.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // Owners only: on a machine several users are signed in to
                    // by multi-user Remote Desktop, a second start from their
                    // session has to reach the session's own copy, not one whose
                    // transcripts and settings belong to somebody else.
                    var security = new System.IO.Pipes.PipeSecurity();
                    security.AddAccessRule(new System.IO.Pipes.PipeAccessRule(
                        WindowsIdentity.GetCurrent().User!,
                        System.IO.Pipes.PipeAccessRights.ReadWrite,
                        System.Security.AccessControl.AccessControlType.Allow));
                    using var server = System.IO.Pipes.NamedPipeServerStreamAcl.Create(
                        PipeName,
                        System.IO.Pipes.PipeDirection.In,
                        1,
                        System.IO.Pipes.PipeTransmissionMode.Byte,
                        System.IO.Pipes.PipeOptions.Asynchronous,
                        0,
                        0,
                        security);
                    await server.WaitForConnectionAsync();
                    // The byte the client sent is never read. Any connection at all opens the main
                    // window.
                    await Dispatcher.InvokeAsync(() => WindowsHost.ShowMain());
                }
                catch (Exception ex)
                {
                    // Each new error message is logged once, not on every loop.
                    if (ex.Message != _pipeError)
                        Log.File($"activation pipe: {ex.Message}");
                    // After a failure the loop waits a second before recreating the pipe, so a
                    // lasting error does not spin the CPU.
                    _pipeError = ex.Message;
                    await Task.Delay(1000);
                }
            }
            // ReSharper disable once FunctionNeverReturns
        });
    }

    public static void Quit()
    {
        // Quitting while a meeting is being recorded asks first.
        if (MeetingController.Shared.IsRecording &&
            !Dialogs.Ask("A meeting is being recorded",
                "Quitting stops the recording. Its audio is kept and can be finished on the next start.",
                "Quit", "Keep recording"))
            return;
        // The order matters: the hotkey and the local model stop and the tray icon goes away
        // before a pending update is staged. Shutdown comes last.
        var app = (App)Application.Current;
        DictationController.Shared.StopHotkey();
        LocalLLMRunner.Shared.Stop();
        app._tray?.Dispose();
        Updates.InstallOnQuit();
        app.Shutdown();
    }
}

/// <summary>
/// What a "--format-check" start does: every case from FormatCheck.Cases goes
/// through the cloud model the user configured, and the answers are written
/// next to the log files. The exit code is what an unattended run reads.
/// </summary>
public static class FormatCheckRunner
{
    public static int Run()
    {
        var endpoint = Ixletec.Core.AppSettings.Shared.Cloud;
        // Uses the user's configured endpoint and stored token, so the result reflects that model
        // and not a fixed one.
        var polisher = new Ixletec.Core.EndpointPolisher(endpoint, Ixletec.Core.CredentialStore.Token(endpoint));
        var failed = 0;
        var lines = new List<string>();
        foreach (var check in Ixletec.Core.FormatCheck.Cases)
        {
            string answer;
            try
            {
                // Blocks on each case in turn. This runs on the STA main thread before any
                // dispatcher exists.
                answer = polisher.PolishAsync(check.Input, new Ixletec.Core.PolishContext
                {
                    Language = check.Language,
                    TargetApp = check.TargetApp,
                }).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                answer = "";
                lines.Add(check.Name + ": ERROR " + e.Message);
                failed++;
                // A case that throws counts as failed and is not checked for violations.
                continue;
            }
            var problems = Ixletec.Core.FormatCheck.Violations(answer, check);
            if (problems.Count > 0) failed++;
            lines.Add((problems.Count == 0 ? "PASS" : "FAIL") + " " + check.Name +
                (problems.Count > 0 ? ": " + string.Join("; ", problems) : ""));
        }
        // The summary line is "passed/total", for example 7/9 when 2 of 9 cases failed.
        lines.Add($"{Ixletec.Core.FormatCheck.Cases.Length - failed}/{Ixletec.Core.FormatCheck.Cases.Length} passed with {endpoint.Model}");
        File.WriteAllLines(Path.Combine(Ixletec.Core.Paths.Logs, "format-check.txt"), lines);
        // Exit code 0 means every case passed and 1 means at least one failed. An empty case list
        // gives 0.
        return failed == 0 ? 0 : 1;
    }
}
