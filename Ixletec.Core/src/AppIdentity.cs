namespace Ixletec.Core;

/// <summary>The app's name, package identity and the web addresses it links to.</summary>
public static class AppIdentity
{
    /// <summary>Shown to the user.</summary>
    public const string Name = "Ixletec";

    /// <summary>
    /// The packaged identity.
    /// </summary>
    public const string PackageId = "IxletecApp";

    /// <summary>
    /// The scheme without its colon.
    /// </summary>
    public const string UrlScheme = "ixletec";

    /// <summary>This build's update feed, ending where the variant's file names begin.</summary>
    /// <remarks>
    /// Set <c>IXLETEC_UPDATE_URL</c> to use another feed.
    /// </remarks>
    public const string DefaultUpdateUrl = "https://updates.dictation.example/windows/";
    /// <summary>
    /// An empty variable counts as unset; the default ends in a slash so file names can be
    /// appended.
    /// </summary>
    public static string UpdateUrl =>
        Environment.GetEnvironmentVariable("IXLETEC_UPDATE_URL") is { Length: > 0 } url
            ? url
            : DefaultUpdateUrl;

    /// <summary>
    /// The support address.
    /// </summary>
    public const string SupportEmail = "support@dictation.example";

    public static readonly System.Uri Website = new("https://www.dictation.example/index.html");
    public static readonly System.Uri Faq = new("https://www.dictation.example/faq/");
    public static readonly System.Uri Support = new("https://www.dictation.example/support/");
    public static readonly System.Uri Privacy = new("https://www.dictation.example/privacy/");
}
