using System.Net.Http;
using System.Text;
using System.Windows.Threading;
using Ixletec.Core;

namespace Ixletec.App;

/// <summary>Counts Ixletec as used once a day, for the people who chose that in Settings. The
/// install id and the current version are sent; a refused call is not crossed off.</summary>
public static class UsageReporter
{
    private static DispatcherTimer? _timer;
    private static bool _sending;

    /// <summary>Checked every hour, and only for installed copies.</summary>
    public static void Start()
    {
        // A second Start is ignored, as is any copy that is not installed.
        if (_timer != null || !Updates.IsInstalled) return;
        _timer = new() { Interval = TimeSpan.FromHours(1) };
        _timer.Tick += (_, __) => PingIfDueAsync();
        _timer.Start();
        // The first check waits a minute after start rather than a full hour.
        Dispatcher.CurrentDispatcher.InvokeAsync(async () => { await Task.Delay(TimeSpan.FromSeconds(60)); await PingIfDueAsync(); });
    }

    private static async Task PingIfDueAsync()
    {
        var settings = AppSettings.Shared;
        var now = DateTimeOffset.UtcNow;
        // _sending stops an hourly tick from starting a second send while one is still waiting.
        if (_sending || !UsageCount.IsDue(settings.CountsAsActiveUser, settings.UsageLastPingDay, now)) return;

        _sending = true;
        try
        {
            // No cookies and nothing worth keeping between days.
            using var client = new HttpClient(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(20) };
            using var body = new StringContent(UsageCount.Body(settings.UsageInstallId(), Updates.CurrentVersion), Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(UsageCount.Endpoint, body);

            // An answer that settles the day crosses it off, and an error answer among those is
            // logged; anything else crosses nothing off, so a later check tries again.
            var status = (int)response.StatusCode;
            // The setting is read again after the call, so a user who opted out meanwhile is not
            // crossed off.
            if (UsageCount.Settles(status) && settings.CountsAsActiveUser)
            {
                settings.UsageLastPingDay = UsageCount.Day(now);
                // A settling error code still crosses off the day, so it is not retried until the
                // next one.
                if (status >= 400) Log.File($"usage count: refused with {status}");
            }
        }
        catch (Exception) { /* no connection, or no answer: the next hour tries again */ }
        finally { _sending = false; }
    }
}
