namespace VelveVik.Nextcloud.Plugin;

/// <summary>
/// The server, the signed-in account's profile and the upload and share options, kept as Nextcloud.json in the
/// host's plugin settings folder; the app password and share password are in the host's secret store.
/// </summary>
public sealed class NextcloudSettings
{
    public const string AppPasswordKey = "Nextcloud.AppPassword";
    public const string SharePasswordKey = "Nextcloud.SharePassword";

    public string ServerUrl { get; set; } = string.Empty;
    public string LoginName { get; set; } = string.Empty;
    public string? UserId { get; set; }
    public string? DisplayName { get; set; }
    public string? ServerProductName { get; set; }
    public string? ServerVersion { get; set; }
    public string? ThemeName { get; set; }
    public bool SupportsPublicLinks { get; set; }
    public bool SupportsSharePasswords { get; set; }
    public bool SupportsShareExpiry { get; set; }
    public bool SupportsChunkedUpload { get; set; }
    public bool SupportsSearch { get; set; }
    public string RemotePath { get; set; } = "VelveVik/%y/%mo";
    public bool UseChunkedUpload { get; set; } = true;
    public decimal ChunkSizeMiB { get; set; } = 10;
    public bool CreateShare { get; set; } = true;
    public bool AutoExpireShare { get; set; }
    public decimal ShareExpireDays { get; set; } = 7;
}
