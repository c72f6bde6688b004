using Velopack;
using Velopack.Sources;
using Ixletec.Core;

namespace Ixletec.App;

/// <summary>In-app and background update check. One check at a time: the background check and
/// the Settings button share it, so a second request joins the check already under way.
///
/// The background calls stay silent on every outcome, including a failed check: they only
/// update the status text.</summary>
public static class Updates
{
    private static readonly object Gate = new();
    private static Task? _running;
    private static UpdateManager? _manager;
    private static UpdateInfo? _ready;

    public static string Status { get; private set; } = "Updates are checked automatically.";
    public static event Action? StatusChanged;

    private static UpdateManager Manager =>
        _manager ??= new(new SimpleWebSource(AppIdentity.UpdateUrl));

    public static bool IsInstalled { get { try { return Manager.IsInstalled; } catch { return false; } } }

    /// <summary>Installed builds carry their version; a copy run straight out of the build
    /// directory has none, and says that rather than a number it does not have.</summary>
    public static string CurrentVersion
    {
        get { try { if (Manager.IsInstalled) return Manager.CurrentVersion?.ToString() ?? "?"; } catch { } return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "development build"; }
    }

    private static void Say(string status) { Status = status; StatusChanged?.Invoke(); }

    public static Task CheckAsync(bool interactive = false)
    {
        Task running;
        // Taken under the lock so two callers cannot both see no check running and each start one.
        lock (Gate) running = _running is { IsCompleted: false } ? _running : _running = RunAsync();
        return interactive ? AnswerAsync(running) : running;
    }

    /// <summary>The Settings button has to say something whatever happened: that the check
    /// failed, that the machine is up to date, or which version is waiting.</summary>
    private static async Task AnswerAsync(Task running)
    {
        // Shares the running check, so the button answers only after it finishes.
        await running;

        // Status already explains why a copy that is not installed does not update.
        if (!IsInstalled) { Dialogs.Tell("Updates", Status); return; }

        if (_ready is { } ready)
        {
            if (Dialogs.Ask("Update ready", $"Version {ready.TargetFullRelease.Version} is downloaded. Restart Ixletec now?", "Restart", "Later"))
            {
                try { Manager.ApplyUpdatesAndRestart(ready.TargetFullRelease); }
                catch (Exception ex) { Say($"The update could not be installed: {ex.Message}"); Log.File(Status); Dialogs.Tell("Updates", Status); }
            }
            return;
        }

        // The status holds the check time; the dialog drops it for a plain answer.
        Dialogs.Tell("Updates", Status.StartsWith("Up to date") ? "Ixletec is up to date." : Status);
    }

    /// <summary>When the user chose to update later: install when the app closes anyway.</summary>
    public static void InstallOnQuit()
    {
        if (_ready is not { } ready) return;
        // The update is applied after the process exits, without restarting.
        try { Manager.WaitExitThenApplyUpdates(ready.TargetFullRelease, true, false); }
        catch (Exception ex) { Log.File($"update on quit: {ex.Message}"); }
    }

    private static async Task RunAsync()
    {
        try
        {
            if (!Manager.IsInstalled) { Say("A development build: updates apply to installed copies only."); return; }
            // A downloaded update is not checked again; a restart installs it.
            if (_ready != null) return;                     // already downloaded, waiting for a restart

            Say("Checking for updates…");
            // ConfigureAwait(false) means Say may run off the UI thread, so StatusChanged handlers
            // cannot assume the UI thread.
            var update = await Manager.CheckForUpdatesAsync().ConfigureAwait(false);

            if (update == null) { Say($"Up to date (checked {DateTime.Now:t})."); return; }

            Say($"Downloading {update.TargetFullRelease.Version}…");
            await Manager.DownloadUpdatesAsync(update, p => Say($"Downloading {update.TargetFullRelease.Version}… {p}%")).ConfigureAwait(false);

            Log.File($"update {update.TargetFullRelease.Version} downloaded");
            _ready = update;
            Say($"Version {update.TargetFullRelease.Version} is ready and installs when Ixletec restarts.");
        }
        catch (Exception ex) { Say($"The update check failed: {ex.Message}"); Log.File(Status); }
    }
}
