using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Ixletec.Windows;

/// <summary>
/// Which programs Windows records as using the microphone right now: those whose entry in
/// the current user's microphone consent store has a start time and no stop time.
/// </summary>
public static class MicrophoneUsage
{
    private const string Root = "Software\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\microphone";

    public static bool AnyOtherInUse()
    {
        // If the path cannot be read the empty string matches no entry, so every program in use
        // counts as another.
        var self = Environment.ProcessPath ?? "";
        return ExecutablesInUse().Any(e => !e.Equals(self, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether <paramref name="executablePath"/> appears among those using the microphone:
    /// by its full path, or by a packaged app whose name begins with the executable's name.
    /// The Teams executable <c>ms-teams</c> also matches the <c>MSTeams</c> package.
    /// </summary>
    public static bool IsInUse(string executablePath, HashSet<string>? inUse = null)
    {
        inUse ??= ExecutablesInUse();
        if (inUse.Contains(executablePath)) return true;
        var exe = Path.GetFileNameWithoutExtension(executablePath);
        // Packaged names have no backslash; ms-teams becomes teams, so the prefix match still runs
        // for it.
        if (inUse.Any(e => !e.Contains('\\') && e.StartsWith(exe.Replace("ms-", ""), StringComparison.OrdinalIgnoreCase)))
            return true;
        return exe.Equals("ms-teams", StringComparison.OrdinalIgnoreCase)
            && inUse.Any(e => e.StartsWith("MSTeams", StringComparison.OrdinalIgnoreCase));
    }

    public static HashSet<string> ExecutablesInUse()
    {
        var inUse = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(Root);
            if (root is null) return inUse;

            // Non-packaged programs keep their full path, rendered with '#'.
            using (var capabilities = root.OpenSubKey("NonPackaged"))
            {
                if (capabilities is not null)
                    foreach (var name in capabilities.GetSubKeyNames())
                    {
                        using var entry = capabilities.OpenSubKey(name);
                        // Registry key names cannot contain backslashes, so the path is stored
                        // with '#' and turned back here.
                        if (InUse(entry)) inUse.Add(name.Replace('#', '\\'));
                    }
            }

            // Packaged programs: one key per app.
            foreach (var name in root.GetSubKeyNames().Where(n => n != "NonPackaged"))
            {
                using var entry = root.OpenSubKey(name);
                if (InUse(entry)) inUse.Add(name);
            }
        }
        catch (Exception)
        {
        }
        return inUse;
    }

    /// <summary>Whether an entry records the microphone as taken and not yet given back.</summary>
    private static bool InUse(RegistryKey? key)
    {
        // A stop time other than zero means the microphone was given back; a missing or non-QWORD
        // value counts as not in use.
        if (key?.GetValue("LastUsedTimeStop") is not long stop || stop != 0) return false;
        return key.GetValue("LastUsedTimeStart") is long start && start > 0;
    }
}
