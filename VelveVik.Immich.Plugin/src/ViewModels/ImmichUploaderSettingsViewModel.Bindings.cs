/*
 * Joins the names the settings view binds to the view model's own properties and keeps them live
 * through change notifications. OnPropertyChanged looks each changed name up in BoundAliases, a
 * map from a property to the view names that depend on it, and raises each of those names. When an
 * input to TestConnectionCommand changes, it also refreshes that command's enabled state. The
 * commands create an API key from an account login, open the server, reload albums and clear
 * secrets; those that store settings copy the window into ImmichUploaderSettings.Current through
 * BuildSnapshot and then save.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.Input;
using VelveVik.Immich.Plugin.Http;
using VelveVik.Immich.Plugin.Settings;

namespace VelveVik.Immich.Plugin.ViewModels;

/// <summary>
/// The names <c>ImmichConfigView</c> binds, joined to the properties above, plus the view's
/// commands that create an API key, open the server, refresh albums and clear credentials.
/// </summary>
public partial class ImmichUploaderSettingsViewModel
{
    /// <summary>
    /// Each property and the view names that follow it.
    /// </summary>
    private static readonly Dictionary<string, string[]> BoundAliases = new()
    {
        [nameof(CapabilitiesSummary)] = new[] { nameof(CapabilitySummary) },
        [nameof(AuthModeIndex)] = new[] { nameof(SelectedAuthModeIndex), nameof(IsApiKeyMode), nameof(IsBootstrapMode), nameof(CanCreateApiKey), nameof(CanRefreshAlbums) },
        [nameof(BootstrapEmail)] = new[] { nameof(Email), nameof(CanCreateApiKey), nameof(CanRefreshAlbums) },
        [nameof(BootstrapPassword)] = new[] { nameof(Password), nameof(CanCreateApiKey), nameof(CanRefreshAlbums) },
        [nameof(ApiKey)] = new[] { nameof(CanRefreshAlbums) },
        [nameof(ServerUrl)] = new[] { nameof(CanRefreshAlbums) },
        [nameof(IsBusy)] = new[] { nameof(CanCreateApiKey), nameof(CanRefreshAlbums) },
        [nameof(PasswordLoginEnabled)] = new[] { nameof(SupportsPasswordLogin) },
        [nameof(OAuthEnabled)] = new[] { nameof(SupportsOAuth) },
        [nameof(SearchEnabled)] = new[] { nameof(SupportsSearch) },
        [nameof(DuplicateDetectionEnabled)] = new[] { nameof(SupportsDuplicateDetection) },
        [nameof(SidecarSupported)] = new[] { nameof(SupportsSidecar) },
        [nameof(AddToAlbum)] = new[] { nameof(IsAlbumOptionsEnabled) },
        [nameof(UseDuplicateCheck)] = new[] { nameof(CheckDuplicatesBeforeUpload) },
        [nameof(ShareModeIndex)] = new[] { nameof(SelectedShareModeIndex), nameof(IsShareEnabled) },
        [nameof(UseShareExpiry)] = new[] { nameof(ShareExpires) },
        [nameof(ExpireAfterDays)] = new[] { nameof(ShareExpireDays) },
        [nameof(AllowShareDownload)] = new[] { nameof(ShareAllowDownload) },
        [nameof(AllowShareUpload)] = new[] { nameof(ShareAllowUpload) },
        [nameof(ShowMetadata)] = new[] { nameof(ShareShowMetadata) },
    };

    /// <summary>
    /// A change to any of these makes Test Connection re-check whether it can run; IsBusy is
    /// included so a running command turns it off and back on.
    /// </summary>
    private static readonly HashSet<string> TestConnectionInputs = new()
    {
        nameof(ServerUrl), nameof(ApiKey), nameof(BootstrapEmail), nameof(BootstrapPassword), nameof(AuthModeIndex), nameof(IsBusy)
    };

    /// <summary>
    /// Index 0 is account login and index 1 is API key, as <see cref="AuthModeIndex"/> reads them.
    /// </summary>
    public IReadOnlyList<string> AuthModes { get; } = new[] { "Account login (e-mail and password)", "API key" };

    /// <summary>
    /// In the order the uploader reads ShareModeIndex: none, the asset, the album, the album with a slug.
    /// </summary>
    public IReadOnlyList<string> ShareModes { get; } = new[] { "No shared link", "Share the uploaded asset", "Share the album", "Share the album with a custom slug" };

    /// <summary>
    /// Raised through BoundAliases whenever CapabilitiesSummary changes.
    /// </summary>
    public string CapabilitySummary => CapabilitiesSummary;

    /// <summary>
    /// A selector reports -1 when nothing is selected; such a value is dropped, so the stored mode
    /// stays.
    /// </summary>
    public int SelectedAuthModeIndex
    {
        get => AuthModeIndex;
        set
        {
            if (value >= 0)
            {
                AuthModeIndex = value;
            }
        }
    }

    /// <summary>
    /// Raised again through the AuthModeIndex entry of BoundAliases.
    /// </summary>
    public bool IsApiKeyMode => UsesApiKey;

    public bool IsBootstrapMode => UsesBootstrapLogin;

    /// <summary>
    /// Writes through to BootstrapEmail, whose BoundAliases entry raises Email, CanCreateApiKey and
    /// CanRefreshAlbums.
    /// </summary>
    public string? Email
    {
        get => BootstrapEmail;
        set => BootstrapEmail = value;
    }

    public string? Password
    {
        get => BootstrapPassword;
        set => BootstrapPassword = value;
    }

    /// <summary>
    /// The same command object under the name the view binds; its enabled state follows
    /// TestConnectionInputs.
    /// </summary>
    public IAsyncRelayCommand VerifyConnectionCommand => TestConnectionCommand;

    /// <summary>
    /// Requires account-login mode, a non-blank e-mail and password, and no work in progress;
    /// BoundAliases re-raises it when any of these inputs changes.
    /// </summary>
    public bool CanCreateApiKey => !IsBusy
                                   && UsesBootstrapLogin
                                   && !string.IsNullOrWhiteSpace(BootstrapEmail)
                                   && !string.IsNullOrWhiteSpace(BootstrapPassword);

    /// <summary>
    /// BoundAliases raises this for the same six inputs as TestConnectionInputs, so the two buttons
    /// change state together.
    /// </summary>
    public bool CanRefreshAlbums => CanTestConnection();

    /// <summary>
    /// This and the four Supports properties below read and write the server capability flags under
    /// the names the view binds.
    /// </summary>
    public bool SupportsPasswordLogin
    {
        get => PasswordLoginEnabled;
        set => PasswordLoginEnabled = value;
    }

    public bool SupportsOAuth
    {
        get => OAuthEnabled;
        set => OAuthEnabled = value;
    }

    public bool SupportsSearch
    {
        get => SearchEnabled;
        set => SearchEnabled = value;
    }

    public bool SupportsDuplicateDetection
    {
        get => DuplicateDetectionEnabled;
        set => DuplicateDetectionEnabled = value;
    }

    public bool SupportsSidecar
    {
        get => SidecarSupported;
        set => SidecarSupported = value;
    }

    /// <summary>
    /// The same collection RefreshAlbumsAsync clears and refills, so the view sees the new list
    /// without the property being replaced.
    /// </summary>
    public IReadOnlyList<ImmichAlbumOptionViewModel> Albums => AvailableAlbums;

    public bool IsAlbumOptionsEnabled => AddToAlbum;

    public bool CheckDuplicatesBeforeUpload
    {
        get => UseDuplicateCheck;
        set => UseDuplicateCheck = value;
    }

    /// <summary>
    /// Drops -1 as SelectedAuthModeIndex does, so clearing the selector keeps the share mode.
    /// </summary>
    public int SelectedShareModeIndex
    {
        get => ShareModeIndex;
        set
        {
            if (value >= 0)
            {
                ShareModeIndex = value;
            }
        }
    }

    /// <summary>
    /// Index 0 is "No shared link", so any higher index shares.
    /// </summary>
    public bool IsShareEnabled => ShareModeIndex > 0;

    public bool ShareExpires
    {
        get => UseShareExpiry;
        set => UseShareExpiry = value;
    }

    /// <summary>
    /// ExpireAfterDays as the number the spinner shows; text that is not a number shows empty.
    /// </summary>
    public decimal? ShareExpireDays
    {
        // "30" shows 30, while "", "abc" or "7.5" show empty, because only integers are parsed.
        get => decimal.TryParse(ExpireAfterDays, NumberStyles.Integer, CultureInfo.InvariantCulture, out var days) ? days : null;
        // decimal.ToInt32 truncates toward zero, so 7.9 is stored as "7"; clearing the spinner
        // stores "".
        set => ExpireAfterDays = value.HasValue ? decimal.ToInt32(value.Value).ToString(CultureInfo.InvariantCulture) : string.Empty;
    }

    public bool ShareAllowDownload
    {
        get => AllowShareDownload;
        set => AllowShareDownload = value;
    }

    public bool ShareAllowUpload
    {
        get => AllowShareUpload;
        set => AllowShareUpload = value;
    }

    public bool ShareShowMetadata
    {
        get => ShowMetadata;
        set => ShowMetadata = value;
    }

    /// <summary>
    /// The base raises the original name first, then its aliases.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName is null)
        {
            return;
        }

        // No alias name is itself a key in BoundAliases, so the nested calls stop after one level.
        if (BoundAliases.TryGetValue(e.PropertyName, out var aliases))
        {
            foreach (var alias in aliases)
            {
                OnPropertyChanged(alias);
            }
        }

        if (TestConnectionInputs.Contains(e.PropertyName))
        {
            TestConnectionCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Signs in once, creates a scoped API key, stores only the key (switching to API-key mode),
    /// clears the password and saves.
    /// </summary>
    [RelayCommand]
    private async Task CreateApiKeyAsync()
    {
        // On an address that isn't http(s), TryGetServerUrl has already set the status message.
        if (!TryGetServerUrl(out _))
        {
            return;
        }

        try
        {
            IsBusy = true;
            // A blank key name falls back to the machine name, which is also what gets stored.
            var keyName = string.IsNullOrWhiteSpace(ApiKeyName) ? Environment.MachineName : ApiKeyName;
            // If this throws, nothing below runs, so the password and the auth mode stay as they
            // were.
            ApiKey = await CreateClient().CreateApiKeyAsync(keyName);
            ApiKeyName = keyName;
            // The key is set before the password is cleared and the mode switched to 1 (API key),
            // so the saved snapshot holds the key and no password.
            BootstrapPassword = null;
            AuthModeIndex = 1;
            await SaveSettingsAsync();
            StatusMessage = $"Created the API key '{keyName}' and saved it; the password was cleared.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            // Runs on failure too, so the buttons gated on IsBusy come back.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task OpenServerAsync()
    {
        if (!TryGetServerUrl(out var serverUrl))
        {
            return;
        }

        // Without an attached control there is no launcher, and a launch that returns false also
        // reports that the server could not be opened.
        var launcher = TopLevel.GetTopLevel(GetCurrentControl())?.Launcher;
        StatusMessage = launcher != null && await launcher.LaunchUriAsync(new Uri(serverUrl))
            ? $"Opened {serverUrl}."
            : $"Could not open {serverUrl}.";
    }

    /// <summary>
    /// Reloads the album list, keeping the album named in AlbumName selected when it exists.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAlbumsAsync()
    {
        if (!TryGetServerUrl(out _))
        {
            return;
        }

        try
        {
            IsBusy = true;
            // The name is read before the list is cleared, so the new selection is matched against
            // the name as it stood before the refresh.
            var albumName = AlbumName;
            var albums = await CreateClient().GetAlbumsAsync();
            AvailableAlbums.Clear();
            foreach (var album in albums)
            {
                AvailableAlbums.Add(new ImmichAlbumOptionViewModel(album.Id, album.Name, false));
            }

            // The match ignores case; with no match the selection is null.
            SelectedAlbum = AvailableAlbums.FirstOrDefault(item => string.Equals(item.Name, albumName, StringComparison.OrdinalIgnoreCase));
            StatusMessage = $"Loaded {AvailableAlbums.Count} album(s).";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ClearCredentialsAsync()
    {
        // Clears the key and both passwords and resets the connection state, then saves so the
        // stored settings lose them too; the e-mail and auth mode are kept.
        ApiKey = string.Empty;
        BootstrapPassword = null;
        SharePassword = null;
        ClearConnectionState();
        await SaveSettingsAsync();
        StatusMessage = "Cleared the stored API key and passwords.";
    }

    /// <summary>
    /// On failure serverUrl is empty, as TryNormalize leaves it.
    /// </summary>
    private bool TryGetServerUrl(out string serverUrl)
    {
        if (ImmichServerUrlNormalizer.TryNormalize(ServerUrl, out serverUrl))
        {
            return true;
        }

        StatusMessage = "Enter the Immich server URL (http or https) first.";
        return false;
    }

    /// <summary>
    /// An invalid address gives an empty base URL, so the commands call TryGetServerUrl before
    /// this.
    /// </summary>
    private ImmichConnectionClient CreateClient() =>
        new(ImmichServerUrlNormalizer.Normalize(ServerUrl), UsesApiKey, ApiKey, BootstrapEmail, BootstrapPassword);

    /// <summary>
    /// Copies the window's values into the plugin's stored settings and writes them.
    /// </summary>
    private Task SaveSettingsAsync()
    {
        // Current is the instance the uploader holds as _settings, so applying updates the live
        // uploader before the file is written.
        ImmichUploaderSettings.Current.Apply(BuildSnapshot());
        return ImmichUploaderSettings.Current.SaveAsync();
    }
}

public partial class ImmichAlbumOptionViewModel
{
    /// <summary>
    /// Lets a control that shows items as text show the album name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Avalonia 12 reads clipboard text through TryGetTextAsync.
/// </summary>
internal static class ClipboardTextExtensions
{
    /// <summary>
    /// Gives clipboard code a GetTextAsync to call by forwarding it to TryGetTextAsync.
    /// </summary>
    public static Task<string?> GetTextAsync(this IClipboard clipboard) => clipboard.TryGetTextAsync();
}
