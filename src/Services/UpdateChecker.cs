using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;

namespace JALVOTRO.Blinker.PC.Services;

/// <summary>Asks the project's release feed whether a newer version is published.</summary>
public static class UpdateChecker
{
    public const string ReleaseFeedUrl = "https://api.github.com/repos/jalvotro/SubInspector/releases/latest";

    /// <summary>
    /// Compares the latest release's tag (such as v1.2.0) with this assembly's version and, when
    /// the release is newer, offers to open its page. Failures throw; the caller swallows them.
    /// </summary>
    public static async Task CheckForUpdatesAsync()
    {
        using var client = new HttpClient();
        client.DefaultRequestHeaders.UserAgent.ParseAdd("JALVOTRO-SubInspector");
        using var release = JsonDocument.Parse(await client.GetStringAsync(ReleaseFeedUrl));
        var latest = Version.Parse(release.RootElement.GetProperty("tag_name").GetString()!.TrimStart('v', 'V'));
        var current = Assembly.GetExecutingAssembly().GetName().Version;
        if (current == null || latest <= current)
            return;

        var answer = MessageBox.Show($"Version {latest} is available (this is {current.ToString(3)}). Open the release page?",
            "Update available", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (answer == MessageBoxResult.Yes)
        {
            var page = release.RootElement.GetProperty("html_url").GetString()!;
            Process.Start(new ProcessStartInfo(page) { UseShellExecute = true });
        }
    }
}
