/*
 * Holds the Immich plugin's stored settings, which Load reads and SaveAsync writes through
 * PluginSettingsManager under one shared name. The static Current is filled by Load the first time
 * the type is used, and each ImmichUploaderBase constructor replaces it with a fresh Load. Apply
 * copies a settings window snapshot into an instance but does not persist it, so a caller must
 * call SaveAsync afterwards for the values to survive a restart.
 */
using ZalviDex.UploaderPluginSdk;

namespace VelveVik.Immich.Plugin.Settings;

/// <summary>
/// The plugin's stored settings: connection, credentials, last known server profile, album and
/// share-link options. Kept as Immich.json in the host's plugin settings folder.
/// </summary>
public sealed class ImmichUploaderSettings
{
    /// <summary>
    /// Load and SaveAsync both use this name, so changing it makes Load look up settings under the
    /// new name and stop reading values saved under the old one.
    /// </summary>
    private const string SettingsName = "Immich";

    /// <summary>
    /// The settings the uploader works with; the settings window saves into this instance.
    /// </summary>
    public static ImmichUploaderSettings Current { get; set; } = Load();

    public string? ServerUrl { get; set; }
    public bool AuthUsesApiKey { get; set; }
    public string? ApiKeyName { get; set; }
    public string? ApiKey { get; set; }
    public string? PersistedApiKey { get; set; }
    public string? BootstrapEmail { get; set; }
    public string? BootstrapPassword { get; set; }
    public string? UserId { get; set; }
    public string? UserName { get; set; }
    public string? UserEmail { get; set; }
    public string? ServerVersion { get; set; }
    public string? ExternalDomain { get; set; }
    public bool PasswordLoginEnabled { get; set; }
    public bool OAuthEnabled { get; set; }
    public bool SearchEnabled { get; set; }
    public bool DuplicateDetectionEnabled { get; set; }
    public bool SidecarSupported { get; set; }
    public bool AddToAlbum { get; set; }
    public bool AutoCreateAlbum { get; set; }
    public bool UseDuplicateCheck { get; set; }
    public string? AlbumName { get; set; }

    /// <summary>
    /// Asset ids a visibility upload checks on the server: a JSON array of GUIDs or one GUID.
    /// </summary>
    public string? AlbumConfig { get; set; }

    /// <summary>
    /// A bare index copied from the snapshot; nothing here checks its range, so an out-of-range
    /// value is stored as given.
    /// </summary>
    public int ShareModeIndex { get; set; }
    public string? ShareSlug { get; set; }
    public bool UseShareExpiry { get; set; }
    /// <summary>
    /// Kept as text and never parsed here, so an empty or non-numeric value passes through Apply
    /// and SaveAsync unchanged.
    /// </summary>
    public string? ExpireAfterDays { get; set; }
    /// <summary>
    /// Defaults to true, matching the snapshot's default, so a fresh settings file and a fresh
    /// window agree.
    /// </summary>
    public bool AllowShareDownload { get; set; } = true;
    public bool AllowShareUpload { get; set; }
    public bool ShowMetadata { get; set; } = true;
    public string? SharePassword { get; set; }
    public string? LastKnownConnectionStatus { get; set; }
    public string? LastConnectionCheckedVia { get; set; }
    public string? LastKnownServerAddress { get; set; }
    public string? LastKnownServerVersion { get; set; }
    public string? LastKnownUserId { get; set; }
    public string? LastKnownUserName { get; set; }
    public string? LastKnownUserEmail { get; set; }
    public string? LastServerCapabilitiesSummary { get; set; }

    /// <summary>
    /// Sent as the device id and device asset id of each upload.
    /// </summary>
    public string DeviceId { get; set; } = $"ZalviDex-{Environment.MachineName}";

    /// <summary>
    /// Returns a new instance on each call, so it does not refresh Current unless the result is
    /// assigned to it.
    /// </summary>
    public static ImmichUploaderSettings Load() => PluginSettingsManager.Load<ImmichUploaderSettings>(SettingsName);

    public Task SaveAsync() => PluginSettingsManager.SaveAsync(SettingsName, this);

    /// <summary>
    /// The album name trimmed; a blank name falls back to "ZalviDex".
    /// </summary>
    public string GetSanitizedAlbumName() => string.IsNullOrWhiteSpace(AlbumName) ? "ZalviDex" : AlbumName.Trim();

    /// <summary>
    /// Copies a settings window snapshot into these settings.
    /// </summary>
    public void Apply(ImmichUploaderSettingsSnapshot snapshot)
    {
        // Apply leaves AlbumConfig and DeviceId unchanged and does not store the snapshot's
        // SelectedAlbumId.
        ServerUrl = snapshot.ServerUrl;
        AuthUsesApiKey = snapshot.AuthUsesApiKey;
        ApiKeyName = snapshot.ApiKeyName;
        ApiKey = snapshot.ApiKey;
        PersistedApiKey = snapshot.PersistedApiKey;
        BootstrapEmail = snapshot.BootstrapEmail;
        BootstrapPassword = snapshot.BootstrapPassword;
        UserId = snapshot.UserId;
        UserName = snapshot.UserName;
        UserEmail = snapshot.UserEmail;
        ServerVersion = snapshot.ServerVersion;
        ExternalDomain = snapshot.ExternalDomain;
        // A null flag is stored as false, so once saved, an unknown capability and a disabled one
        // read the same.
        PasswordLoginEnabled = snapshot.PasswordLoginEnabled ?? false;
        OAuthEnabled = snapshot.OAuthEnabled ?? false;
        SearchEnabled = snapshot.SearchEnabled ?? false;
        DuplicateDetectionEnabled = snapshot.DuplicateDetectionEnabled ?? false;
        SidecarSupported = snapshot.SidecarSupported ?? false;
        AddToAlbum = snapshot.AddToAlbum;
        AutoCreateAlbum = snapshot.AutoCreateAlbum;
        UseDuplicateCheck = snapshot.UseDuplicateCheck;
        AlbumName = snapshot.AlbumName;
        ShareModeIndex = snapshot.ShareModeIndex;
        ShareSlug = snapshot.ShareSlug;
        UseShareExpiry = snapshot.UseShareExpiry;
        ExpireAfterDays = snapshot.ExpireAfterDays;
        AllowShareDownload = snapshot.AllowShareDownload;
        AllowShareUpload = snapshot.AllowShareUpload;
        ShowMetadata = snapshot.ShowMetadata;
        SharePassword = snapshot.SharePassword;
        // Only an explicit true gives "connected"; false or null clears any earlier status to
        // null.
        LastKnownConnectionStatus = snapshot.IsConnected == true ? "connected" : null;
        // A summary such as "Verified with Account Login" matches regardless of case and gives
        // "login"; a null summary or any other text gives null.
        LastConnectionCheckedVia = snapshot.ConnectionSummary?.Contains("account login", StringComparison.OrdinalIgnoreCase) == true ? "login" : null;
        // The LastKnown values are overwritten from the same snapshot fields as the current ones
        // on every Apply, even when IsConnected is not true.
        LastKnownServerAddress = snapshot.ServerUrl;
        LastKnownServerVersion = snapshot.ServerVersion;
        LastKnownUserId = snapshot.UserId;
        LastKnownUserName = snapshot.UserName;
        LastKnownUserEmail = snapshot.UserEmail;
        LastServerCapabilitiesSummary = snapshot.CapabilitiesSummary;
    }
}
