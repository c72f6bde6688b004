using Ixletec.Core;

namespace Ixletec;

/// <summary>
/// The app's diagnostic log: one timed line a call, appended to a file in <see cref="Paths.Logs"/>.
/// Writing never throws, so a full disk or a locked file cannot take a caller down with it.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(Paths.Logs, "ixletec.log");

    public static void File(string message)
    {
        try
        {
            lock (Gate)
                System.IO.File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch (Exception)
        {
        }
    }
}
