using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ixletec.Core;

/// <summary>
/// The endpoints' access tokens, kept by account name in <see cref="Paths.CredentialsFile"/>.
/// On Windows the file is encrypted with the user's Windows account (DPAPI); elsewhere, where only
/// the libraries run, it is kept as it is.
/// </summary>
public static class CredentialStore
{
    private static readonly object Gate = new();

    /// <summary>The endpoint's token, or "" when none is saved.</summary>
    public static string Token(CloudEndpoint endpoint) =>
        Read().GetValueOrDefault(endpoint.CredentialAccount, "");

    public static bool Has(string account) => Read().GetValueOrDefault(account, "").Length > 0;

    /// <summary>Saves the token; an empty token removes the account.</summary>
    public static void Set(string account, string token)
    {
        lock (Gate)
        {
            var all = Read();
            if (token.Length == 0) all.Remove(account);
            else all[account] = token;
            var bytes = JsonSerializer.SerializeToUtf8Bytes(all);
            File.WriteAllBytes(Paths.CredentialsFile, OperatingSystem.IsWindows()
                ? ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser)
                : bytes);
        }
    }

    private static Dictionary<string, string> Read()
    {
        lock (Gate)
        {
            if (!File.Exists(Paths.CredentialsFile)) return new();
            var bytes = File.ReadAllBytes(Paths.CredentialsFile);
            try
            {
                if (OperatingSystem.IsWindows())
                    bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(bytes)) ?? new();
            }
            catch (Exception e) when (e is CryptographicException or JsonException)
            {
                // A file written under another Windows account cannot be read; it counts as empty.
                Log.File("credentials unreadable: " + e.Message);
                return new();
            }
        }
    }
}
