using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;

namespace Ixletec.Core;

/// <summary>
/// Opt-in daily anonymous usage ping, for measuring real retention without keeping any history.
///
/// Sends at most one request per calendar day, an install ID, the platform, and a bare version string,
/// nothing else: no device name, no user name, no address, no query string, no settings, and never a
/// single recording or transcript byte.
/// </summary>
public static class UsageCount
{
    public static readonly Uri Endpoint = new("https://usage-counter.example/v1/ping");

    /// <summary>UTC calendar day, so "once per day" means once regardless of time zone changes.</summary>
    public static string Day(DateTimeOffset when) => when.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>True when a ping should be sent now: enabled, and not already sent today.</summary>
    public static bool IsDue(bool enabled, string? lastDay, DateTimeOffset now) =>
        enabled && lastDay != Day(now);

    /// <summary>The only bytes that ever leave the machine for this feature.</summary>
    public static string Body(string id, string version) =>
        JsonSerializer.Serialize(new SortedDictionary<string, string>
        {
            ["id"] = id,
            ["os"] = "windows",
            ["v"] = version,
        });

    /// <summary>An accepted or permanent (4xx) answer retires the day; any other status keeps it due so a
    /// later launch can try again.</summary>
    public static bool Settles(int status) => status is >= 200 and < 300 or >= 400 and < 500;
}
