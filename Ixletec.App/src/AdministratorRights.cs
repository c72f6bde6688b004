using System.Windows;
using Ixletec.Core;
using Ixletec.Windows;

namespace Ixletec.App;

/// <summary>
/// "Paste into every app" stays optional: a running process integrity level can
/// never change, so the feature is a scheduled task that starts Ixletec with an
/// administrator token.
/// </summary>
public static class AdministratorRights
{
    public const string Why =
        "Windows keeps apps that run as administrator, such as some IT tools, from receiving keys and text " +
        "from other apps.";

    /// <summary>
    /// On the first installed start only: says what administrator rights are
    /// for and offers to turn them on.
    /// </summary>
    public static void Offer()
    {
        // There is nothing to offer once the app is elevated or the setting is already on.
        if (Elevation.IsElevated || AppSettings.Shared.RunsElevated) return;
        if (!Elevation.AccountCanElevate)
        {
            Log.File("installed without administrator rights: the account has none");
            Dialogs.Tell("Ixletec is installed", "Dictation works in every app, except apps that run as administrator. " + Why + " Reaching them needs administrator rights, which this Windows account does not have; everything else works as usual.");
            return;
        }
        if (Dialogs.Ask("Paste into every app?", Why + " With administrator rights Ixletec reaches them too. Windows asks you to confirm once.", "Allow", "Not now"))
            TurnOn();
    }

    public static void TurnOn()
    {
        var exe = Environment.ProcessPath;
        // ProcessPath can be null. In that case, or when the task could not be created, the
        // setting stays off.
        if (exe is null || !Elevation.Enable(exe))
        {
            Log.File("administrator task not created");
            Dialogs.Tell("Administrator rights", "Windows did not allow it, so Ixletec keeps running without administrator rights.");
            return;
        }
        // The setting is saved before the restart, so the next start goes through the task.
        AppSettings.Shared.RunsElevated = true;
        Log.File("administrator task created; restarting through it");
        // When the app is already elevated, there is no restart. Otherwise it quits only if the
        // task actually started, and a quit the user cancels during a recording leaves both copies
        // running.
        if (!Elevation.IsElevated && Elevation.Start())
            App.Quit();
    }

    public static void TurnOff()
    {
        // The setting is cleared after the task is removed. An elevated process keeps its token
        // until it exits.
        Elevation.Disable(true);
        AppSettings.Shared.RunsElevated = false;
        if (Elevation.IsElevated) Dialogs.Tell("Administrator rights", "Ixletec runs without administrator rights from its next start.");
    }
}
