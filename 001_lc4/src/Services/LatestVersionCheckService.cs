using System.Net.Http.Json;
using System.Reflection;
using lc4.Models;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Serilog;

namespace lc4.Services;

/// <summary>
/// Fetches Version.json from SystemSettings.VersionCheckUrl and, when it names a newer release,
/// shows a toast that opens the release page (action=openUrl).
/// </summary>
public static class LatestVersionCheckService
{
    public static async Task ShowNotificationWhenLatestVersionAvailableAsync()
    {
        var url = App.Settings.VersionCheckUrl;
        if (string.IsNullOrWhiteSpace(url)) return;

        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var info = await client.GetFromJsonAsync<VersionInfo>(url);
            if (info == null || !IsNewer(info.latest_version)) return;

            var pageUrl = CurrentUILanguage.IsJapanese ? info.url_ja : info.url_en;
            var notification = new AppNotificationBuilder()
                .AddArgument("action", "openUrl")
                .AddArgument("url", pageUrl)
                .AddText(Resources.GetString("NewVersionAvailable"))
                .AddText(info.latest_version)
                .BuildNotification();
            AppNotificationManager.Default.Show(notification);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Version check failed. [{Url}]", url);
        }
    }

    /// <summary>
    /// A release such as "r3" is newer when its number is above the app's major version.
    /// </summary>
    private static bool IsNewer(string latestVersion)
    {
        var digits = new string(latestVersion.Where(char.IsDigit).ToArray());
        var current = Assembly.GetExecutingAssembly().GetName().Version?.Major ?? 0;
        return int.TryParse(digits, out var latest) && latest > current;
    }
}
