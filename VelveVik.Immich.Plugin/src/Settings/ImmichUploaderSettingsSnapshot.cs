namespace VelveVik.Immich.Plugin.Settings;

/// <summary>
/// The settings window's values as copied to the clipboard or exported to the host. The defaults
/// equal the view model's field initialisers, so applying a new snapshot resets the window.
/// </summary>
public sealed class ImmichUploaderSettingsSnapshot
{
    public string ServerUrl { get; set; } = ImmichUploaderSettingsDefaults.DefaultServerUrl;
    public bool AuthUsesApiKey { get; set; }
    public string ApiKeyName { get; set; } = Environment.MachineName;
    public string ApiKey { get; set; } = string.Empty;
    public string? BootstrapEmail { get; set; }
    public string? BootstrapPassword { get; set; }
    public string? PersistedApiKey { get; set; }
    public string? UserId { get; set; }
    public string? UserName { get; set; }
    public string? UserEmail { get; set; }
    public string? ServerVersion { get; set; }
    public string? ExternalDomain { get; set; }
    public bool? PasswordLoginEnabled { get; set; }
    public bool? OAuthEnabled { get; set; }
    public bool? SearchEnabled { get; set; }
    public bool? DuplicateDetectionEnabled { get; set; }
    public bool? SidecarSupported { get; set; }
    public bool AddToAlbum { get; set; }
    public bool AutoCreateAlbum { get; set; }
    public bool UseDuplicateCheck { get; set; }
    public string AlbumName { get; set; } = "ZalviDex";
    public Guid? SelectedAlbumId { get; set; }
    public int ShareModeIndex { get; set; }
    public string? ShareSlug { get; set; }
    public bool UseShareExpiry { get; set; }
    public string ExpireAfterDays { get; set; } = "30";
    public bool AllowShareDownload { get; set; } = true;
    public bool AllowShareUpload { get; set; }
    public bool ShowMetadata { get; set; } = true;
    public bool? IsConnected { get; set; }
    public string? ConnectionSummary { get; set; }
    public string? CapabilitiesSummary { get; set; }
    public string? SharePassword { get; set; }
}

public static class ImmichUploaderSettingsDefaults
{
    /// <summary>
    /// Immich is self-hosted, so there is no public server: the user enters theirs.
    /// </summary>
    public const string DefaultServerUrl = "";
}
