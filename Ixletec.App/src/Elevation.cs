using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;

namespace Ixletec.App;

/// <summary>
/// The scheduled task that starts Ixletec with an administrator token. Creating or removing it
/// asks for administrator rights once, through Windows' own prompt; running it asks for nothing,
/// which is how a plain start hands over to an elevated copy. Driven through schtasks.exe.
/// </summary>
public static class Elevation
{
    /// <summary>One task per Windows account, named by the account's SID.</summary>
    private static readonly string TaskName = "Ixletec administrator start " +
        (WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName);

    public static bool IsElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// An administrator account, elevated or not: under UAC its token is the limited half of a
    /// split token.
    /// </summary>
    public static bool AccountCanElevate
    {
        get
        {
            if (IsElevated) return true;
            using var identity = WindowsIdentity.GetCurrent();
            return GetTokenInformation(identity.Token, TokenElevationType, out var type, sizeof(int), out _)
                   && type == TokenElevationTypeLimited;
        }
    }

    public static bool TaskExists => Schtasks(["/Query", "/TN", TaskName], false) == 0;

    /// <summary>Runs the task; true when Windows started it.</summary>
    public static bool Start() => Schtasks(["/Run", "/TN", TaskName], false) == 0;

    /// <summary>
    /// Creates (or replaces) the task for this exe, asking for administrator rights unless this
    /// copy already has them. False when the prompt was declined or the task was not created.
    /// </summary>
    public static bool Enable(string exePath)
    {
        // Written as XML because schtasks' own switches always add a trigger and keep the defaults
        // that stop a task on battery and after 72 hours.
        var user = WindowsIdentity.GetCurrent().User?.Value ?? "";
        var xml = $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <Principals>
                <Principal id="Author">
                  <UserId>{user}</UserId>
                  <LogonType>InteractiveToken</LogonType>
                  <RunLevel>HighestAvailable</RunLevel>
                </Principal>
              </Principals>
              <Settings>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
                <Priority>5</Priority>
              </Settings>
              <Actions Context="Author">
                <Exec>
                  <Command>{SecurityElement.Escape(exePath)}</Command>
                  <Arguments>--elevated</Arguments>
                  <WorkingDirectory>{SecurityElement.Escape(Path.GetDirectoryName(exePath))}</WorkingDirectory>
                </Exec>
              </Actions>
            </Task>
            """;
        var file = Path.Combine(Path.GetTempPath(), "ixletec-task.xml");
        try
        {
            File.WriteAllText(file, xml, Encoding.Unicode);
            return Schtasks(["/Create", "/F", "/TN", TaskName, "/XML", file], !IsElevated) == 0;
        }
        finally
        {
            try { File.Delete(file); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Removes the task. Only an <paramref name="interactive"/> call may put up the administrator
    /// prompt; otherwise the removal works only in an elevated copy.
    /// </summary>
    public static void Disable(bool interactive)
    {
        var code = Schtasks(["/Delete", "/F", "/TN", TaskName], interactive && !IsElevated);
        Log.File(code == 0 ? "administrator task removed" : $"administrator task not removed ({code})");
    }

    /// <summary>The exit code of schtasks.exe, or -1 when it did not run or the prompt was declined.</summary>
    private static int Schtasks(string[] arguments, bool asAdministrator)
    {
        var info = new ProcessStartInfo("schtasks.exe")
        {
            // Only the shell can ask Windows for the administrator prompt, and it takes one line
            // of arguments.
            UseShellExecute = asAdministrator,
            Verb = asAdministrator ? "runas" : "",
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        if (asAdministrator) info.Arguments = string.Join(" ", arguments.Select(a => a.Contains(' ') ? $"\"{a}\"" : a));
        else foreach (var a in arguments) info.ArgumentList.Add(a);
        try
        {
            using var process = Process.Start(info);
            if (process is null) return -1;
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (Win32Exception e)
        {
            // 1223 is a declined prompt.
            Log.File($"schtasks {arguments[0]}: {e.Message}");
            return -1;
        }
    }

    private const int TokenElevationType = 18, TokenElevationTypeLimited = 3;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int infoClass, out int info, int length, out int returned);
}
