/*
 * Downloads a small JSON feed, stores its version, resolved download address and file name, and
 * compares that version with the running one. CheckUpdateAsync must run first; until then
 * LatestVersion is null and IsUpdateAvailable is false.
 */
using System.Text.Json;

namespace ZalviDex.Common;

/// <summary>
/// Reads the update feed ({"version", "url", "fileName"}) and tells whether it names a newer version.
/// </summary>
public class UpdateChecker
{
    public static HttpClient Http { get; } = new() { Timeout = Timeout.InfiniteTimeSpan };

    public UpdateChecker(string feedUrl, string currentVersion, string downloadFolder)
    {
        FeedUrl = feedUrl;
        CurrentVersion = currentVersion;
        DownloadFolder = downloadFolder;
    }

    public string FeedUrl { get; }
    public string CurrentVersion { get; }
    public string DownloadFolder { get; }
    public string? LatestVersion { get; private set; }
    public string? DownloadUrl { get; private set; }
    public string FileName { get; private set; } = string.Empty;
    public string DownloadPath => Path.Combine(DownloadFolder, FileName);

    /// <summary>
    /// Compares numerically by component, so 1.10 is newer than 1.9; Version.Parse throws on text
    /// that is not a version.
    /// </summary>
    public bool IsUpdateAvailable => LatestVersion != null && Version.Parse(LatestVersion) > Version.Parse(CurrentVersion);

    public async Task CheckUpdateAsync(CancellationToken token = default)
    {
        using var feed = JsonDocument.Parse(await Http.GetStringAsync(FeedUrl, token));
        LatestVersion = feed.RootElement.GetProperty("version").GetString();
        // A relative url resolves against the feed's own address, and the file name falls back to
        // the last segment of that resolved path.
        var url = new Uri(new Uri(FeedUrl), feed.RootElement.GetProperty("url").GetString());
        DownloadUrl = url.AbsoluteUri;
        FileName = feed.RootElement.TryGetProperty("fileName", out var name) ? name.GetString()! : Path.GetFileName(url.LocalPath);
    }
}
