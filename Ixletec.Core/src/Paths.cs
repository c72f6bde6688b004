namespace Ixletec.Core;

/// <summary>
/// Where Ixletec keeps its data: settings and credentials at the root, recordings, transcripts,
/// and logs beside them, models under an overriding directory when one is configured.
/// </summary>
public static class Paths
{
    private static string? _root;

    public static string Root
    {
        // Setting Root skips the environment lookup and directory creation, so a set path must
        // already exist or be created by its user.
        set => _root = value;
        get
        {
            if (_root is not null)
            {
                return _root;
            }
            // A blank or whitespace override is ignored and falls back to the local application
            // data folder.
            var overridden = Environment.GetEnvironmentVariable("IXLETEC_DATA_DIR");
            var path = string.IsNullOrWhiteSpace(overridden)
                ? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                    "Ixletec")
                : overridden;
            Directory.CreateDirectory(path);
            // The resolved root is cached, so changing the environment variable later has no
            // effect in this process.
            _root = path;
            return path;
        }
    }

    /// <summary>
    /// Creates the subfolder on every access, so callers can write into it without checking first.
    /// </summary>
    private static string Sub(string name)
    {
        var path = Path.Combine(Root, name);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Reuse an existing models directory when one is configured rather than fetching a
    /// second set.</summary>
    public static string Models
    {
        get
        {
            var configuredModels = Environment.GetEnvironmentVariable("IXLETEC_MODELS_DIR");
            // A configured models directory that does not exist is ignored instead of created, and
            // the private Models folder is used.
            if (!string.IsNullOrWhiteSpace(configuredModels) && Directory.Exists(configuredModels))
            {
                return configuredModels;
            }
            return Sub("Models");
        }
    }

    public static string Recordings => Sub("Recordings");
    public static string Transcripts => Sub("Transcripts");
    public static string Logs => Sub("Logs");
    public static string WeeklyReviews => Sub("Weekly reviews");
    public static string Runtime => Sub("Runtime");

    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string CredentialsFile => Path.Combine(Root, "credentials.bin");
    public static string Database => Path.Combine(Root, "ixletec.sqlite");
}
