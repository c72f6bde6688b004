/*
 * Turns launch at sign-in on or off through a per-user Run registry value; any failure is only
 * logged.
 */
using Microsoft.Win32;
using Ixletec.Core;

namespace Ixletec.App;

public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Sign-in startup. HKCU is per user and needs no elevation.</summary>
    public static void Apply(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
            var exe = Environment.ProcessPath;

            // Without a known process path, enabling falls through to deletion, so autostart ends
            // up off.
            if (enabled && exe != null) key.SetValue("Ixletec", $"\"{exe}\" --background");
            else key.DeleteValue("Ixletec", throwOnMissingValue: false);
        }
        catch (Exception ex) { Log.File($"autostart not changed: {ex.Message}"); }
    }
}
