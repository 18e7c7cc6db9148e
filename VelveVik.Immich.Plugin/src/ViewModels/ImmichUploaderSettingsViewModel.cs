/*
 * Backs the Immich settings window and view. The CommunityToolkit.Mvvm source generator turns each
 * field marked ObservableProperty into a bindable property, and the partial On...Changed hooks
 * raise notifications for the derived properties built on them. Commands test the connection and
 * fill the album list, copy settings to the clipboard as a tagged JSON snapshot, paste such a
 * snapshot back, and reset to defaults. BuildSnapshot and ApplySnapshotAsync map between these
 * properties and ImmichUploaderSettingsSnapshot in opposite directions, and the uploader also uses
 * BuildSnapshot for its own JSON export.
 */
using Newtonsoft.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelveVik.Immich.Plugin.Http;
using VelveVik.Immich.Plugin.Settings;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input.Platform;

namespace VelveVik.Immich.Plugin.ViewModels;

public partial class ImmichUploaderSettingsViewModel : ObservableObject
{
    /// <summary>
    /// The uploader's PluginClipboardEnvelope has the same property names and tag, so JSON copied
    /// here can be imported there and the reverse.
    /// </summary>
    private sealed class SettingsClipboardEnvelope
    {
        public string SettingsType { get; set; } = string.Empty;
        public ImmichUploaderSettingsSnapshot? Snapshot { get; set; }
    }

    [ObservableProperty]
    private string _serverUrl = string.Empty;

    /// <summary>
    /// 0 selects account login and 1 selects an API key; UsesBootstrapLogin and UsesApiKey are read
    /// from this value.
    /// </summary>
    [ObservableProperty]
    private int _authModeIndex;

    [ObservableProperty]
    private string _apiKeyName = Environment.MachineName;

    [ObservableProperty]
    private string _apiKey = string.Empty;

    [ObservableProperty]
    private string? _bootstrapEmail;

    [ObservableProperty]
    private string? _bootstrapPassword;

    [ObservableProperty]
    private string? _userId;

    [ObservableProperty]
    private string? _userName;

    [ObservableProperty]
    private string? _userEmail;

    [ObservableProperty]
    private string? _serverVersion;

    [ObservableProperty]
    private string? _externalDomain;

    [ObservableProperty]
    private bool _passwordLoginEnabled;

    [ObservableProperty]
    private bool _oAuthEnabled;

    [ObservableProperty]
    private bool _searchEnabled;

    [ObservableProperty]
    private bool _duplicateDetectionEnabled;

    [ObservableProperty]
    private bool _sidecarSupported;

    [ObservableProperty]
    private bool _addToAlbum;

    [ObservableProperty]
    private bool _autoCreateAlbum;

    [ObservableProperty]
    private bool _useDuplicateCheck;

    /// <summary>
    /// Also overwritten with the name of any album chosen through SelectedAlbum.
    /// </summary>
    [ObservableProperty]
    private string _albumName = "ZalviDex";

    [ObservableProperty]
    private ImmichAlbumOptionViewModel? _selectedAlbum;

    /// <summary>
    /// As the uploader reads it: 0 means no link, 1 a link to the asset, 2 and 3 a link to the
    /// album, with 3 also sending ShareSlug.
    /// </summary>
    [ObservableProperty]
    private int _shareModeIndex;

    [ObservableProperty]
    private string? _shareSlug;

    [ObservableProperty]
    private bool _useShareExpiry;

    /// <summary>
    /// Kept as text; the uploader parses it with int.TryParse when expiry is on.
    /// </summary>
    [ObservableProperty]
    private string _expireAfterDays = "30";

    [ObservableProperty]
    private bool _allowShareDownload = true;

    [ObservableProperty]
    private bool _allowShareUpload;

    [ObservableProperty]
    private bool _showMetadata = true;

    [ObservableProperty]
    private string? _sharePassword;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private string _connectionSummary = "Connectivity will be shown here.";

    [ObservableProperty]
    private string _capabilitiesSummary = "Capabilities will be shown here after connecting.";

    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>
    /// Filled by TestConnectionAsync from the server's albums, or seeded with an auto-create
    /// placeholder by the uploader. SelectedAlbum lookups search this list.
    /// </summary>
    public ObservableCollection<ImmichAlbumOptionViewModel> AvailableAlbums { get; } = new();

    public bool UsesBootstrapLogin
    {
        get => AuthModeIndex == 0;
        // Setting false does nothing, so unchecking one option never changes the mode; only
        // checking one does.
        set
        {
            if (value)
            {
                AuthModeIndex = 0;
            }
        }
    }

    public bool UsesApiKey
    {
        get => AuthModeIndex == 1;
        set
        {
            if (value)
            {
                AuthModeIndex = 1;
            }
        }
    }

    public bool ShowCreateAlbumHint
    {
        // True when albums are being added, auto-create is off, and the selected entry is a real
        // album whose name, ignoring case, appears among the real albums in AvailableAlbums. It is
        // re-raised when AddToAlbum, AutoCreateAlbum or SelectedAlbum changes.
        get => AddToAlbum
            && !AutoCreateAlbum
            && SelectedAlbum is not null
            && !SelectedAlbum.IsAutoCreate
            && AvailableAlbums
                .Any(item => !item.IsAutoCreate
                             && string.Equals(item.Name, SelectedAlbum.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The slug field is editable only in share mode 3.
    /// </summary>
    public bool ShareSlugEnabled => ShareModeIndex == 3;

    /// <summary>
    /// The generated setter calls these hooks after a change. They raise notifications for the
    /// derived properties, which have no backing fields of their own.
    /// </summary>
    partial void OnAuthModeIndexChanged(int value)
    {
        OnPropertyChanged(nameof(UsesBootstrapLogin));
        OnPropertyChanged(nameof(UsesApiKey));
    }

    partial void OnAddToAlbumChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowCreateAlbumHint));
    }

    partial void OnAutoCreateAlbumChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowCreateAlbumHint));
    }

    /// <summary>
    /// Choosing an album copies its name into AlbumName, including the placeholder's name; clearing
    /// the selection leaves AlbumName unchanged.
    /// </summary>
    partial void OnSelectedAlbumChanged(ImmichAlbumOptionViewModel? value)
    {
        if (value is not null)
        {
            AlbumName = value.Name;
        }

        OnPropertyChanged(nameof(ShowCreateAlbumHint));
    }

    partial void OnShareModeIndexChanged(int value)
    {
        OnPropertyChanged(nameof(ShareSlugEnabled));
    }

    /// <summary>
    /// Runs the connection test through the client from CreateClient. It copies the reported
    /// identity, server version and feature flags into the view model, then rebuilds
    /// AvailableAlbums with real albums only.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTestConnection))]
    private async Task TestConnectionAsync()
    {
        try
        {
            IsBusy = true;
            var result = await CreateClient().TestConnectionAsync();
            ConnectionSummary = result.Message;
            CapabilitiesSummary = result.CapabilitiesSummary;
            IsConnected = result.IsConnected;
            UserId = result.UserId;
            UserName = result.UserName;
            UserEmail = result.UserEmail;
            ServerVersion = result.ServerVersion;
            ExternalDomain = result.ExternalDomain;
            PasswordLoginEnabled = result.PasswordLoginEnabled;
            OAuthEnabled = result.OAuthEnabled;
            SearchEnabled = result.SearchEnabled;
            DuplicateDetectionEnabled = result.DuplicateDetectionEnabled;
            SidecarSupported = result.SidecarSupported;
            AvailableAlbums.Clear();
            foreach (var album in result.AvailableAlbums)
            {
                AvailableAlbums.Add(new ImmichAlbumOptionViewModel(album.Id, album.Name, false));
            }

            // The selection order is: the album whose name matches AlbumName ignoring case, then
            // the first real album, then the first item. The selection is null when the server
            // returned no albums, or when no album matches and AutoCreateAlbum is on, so the
            // album to be created keeps its name.
            var existingAlbum = AvailableAlbums.FirstOrDefault(item =>
                string.Equals(item.Name, AlbumName, StringComparison.OrdinalIgnoreCase));
            SelectedAlbum = existingAlbum
                ?? (AutoCreateAlbum ? null : AvailableAlbums.FirstOrDefault(item => !item.IsAutoCreate)
                ?? AvailableAlbums.FirstOrDefault());

            // Only a successful connection is saved; a failed one just shows the result message.
            if (result.IsConnected)
            {
                await SaveSettingsAsync();
                StatusMessage = "Connected and saved to MAM.";
            }
            else
            {
                StatusMessage = result.Message;
            }
        }
        catch (Exception ex)
        {
            // An exception marks the connection as failed and shows the exception's message.
            IsConnected = false;
            ConnectionSummary = "Connection failed.";
            CapabilitiesSummary = "Unable to determine server capabilities.";
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanTestConnection()
    {
        // Allowed when not busy, when the server URL normalizes, and when the chosen auth mode has
        // its inputs: a non-blank API key, or both a non-blank email and a non-blank password.
        return !IsBusy
               && ImmichServerUrlNormalizer.TryNormalize(ServerUrl, out _)
               && ((UsesApiKey && !string.IsNullOrWhiteSpace(ApiKey))
                   || (UsesBootstrapLogin
                       && !string.IsNullOrWhiteSpace(BootstrapEmail)
                       && !string.IsNullOrWhiteSpace(BootstrapPassword)));
    }

    [RelayCommand]
    private async Task CopySettingsAsync()
    {
        try
        {
            var clipboard = GetClipboard();
            if (clipboard is null)
            {
                StatusMessage = "Clipboard is unavailable in this MAM session.";
                return;
            }

            // The snapshot is wrapped with the snapshot type's name so a paste can tell it apart
            // from other clipboard text.
            var envelope = new SettingsClipboardEnvelope
            {
                SettingsType = nameof(ImmichUploaderSettingsSnapshot),
                Snapshot = BuildSnapshot(),
            };

            var json = JsonConvert.SerializeObject(envelope, Formatting.Indented);
            await clipboard.SetTextAsync(json);
            StatusMessage = "Copied Immich settings to clipboard.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task PasteSettingsAsync()
    {
        try
        {
            var clipboard = GetClipboard();
            if (clipboard is null)
            {
                StatusMessage = "Clipboard is unavailable in this MAM session.";
                return;
            }

            var json = await clipboard.GetTextAsync();
            if (string.IsNullOrWhiteSpace(json))
            {
                StatusMessage = "Clipboard is empty.";
                return;
            }

            SettingsClipboardEnvelope? envelope;
            try
            {
                envelope = JsonConvert.DeserializeObject<SettingsClipboardEnvelope>(json);
            }
            catch
            {
                StatusMessage = "Clipboard does not contain valid Immich settings JSON.";
                return;
            }

            // The tag check is case-sensitive. A mismatch or a missing snapshot gets the same
            // message as JSON that fails to parse.
            if (envelope is null
                || !string.Equals(
                    envelope.SettingsType,
                    nameof(ImmichUploaderSettingsSnapshot),
                    StringComparison.Ordinal)
                || envelope.Snapshot is null)
            {
                StatusMessage = "Clipboard does not contain valid Immich settings JSON.";
                return;
            }

            // The pasted values are applied, the copied connection state is cleared so the
            // settings show as not yet tested, and the result is saved.
            await ApplySnapshotAsync(envelope.Snapshot);
            ClearConnectionState();
            await SaveSettingsAsync();
            StatusMessage = "Pasted Immich settings from clipboard.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ResetSettingsAsync()
    {
        try
        {
            // A new snapshot carries the default values. Unlike paste, this does not save, so the
            // defaults are stored only by a later save.
            await ApplySnapshotAsync(new ImmichUploaderSettingsSnapshot());
            ClearConnectionState();
            StatusMessage = "Reset Immich settings to defaults.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    public ImmichUploaderSettingsSnapshot BuildSnapshot()
    {
        // The URL is normalized on the way out, and PersistedApiKey is filled only in API-key
        // mode, as the uploader's SaveConfigSnapshotAsync also does.
        var normalizedUrl = ImmichServerUrlNormalizer.Normalize(ServerUrl);
        return new ImmichUploaderSettingsSnapshot
        {
            ServerUrl = normalizedUrl,
            AuthUsesApiKey = UsesApiKey,
            ApiKeyName = ApiKeyName,
            ApiKey = ApiKey,
            BootstrapEmail = BootstrapEmail,
            BootstrapPassword = BootstrapPassword,
            PersistedApiKey = UsesApiKey ? ApiKey : null,
            UserId = UserId,
            UserName = UserName,
            UserEmail = UserEmail,
            ServerVersion = ServerVersion,
            ExternalDomain = ExternalDomain,
            PasswordLoginEnabled = PasswordLoginEnabled,
            OAuthEnabled = OAuthEnabled,
            SearchEnabled = SearchEnabled,
            DuplicateDetectionEnabled = DuplicateDetectionEnabled,
            SidecarSupported = SidecarSupported,
            AddToAlbum = AddToAlbum,
            AutoCreateAlbum = AutoCreateAlbum,
            UseDuplicateCheck = UseDuplicateCheck,
            AlbumName = AlbumName,
            SelectedAlbumId = SelectedAlbum?.Id,
            ShareModeIndex = ShareModeIndex,
            ShareSlug = ShareSlug,
            UseShareExpiry = UseShareExpiry,
            ExpireAfterDays = ExpireAfterDays,
            AllowShareDownload = AllowShareDownload,
            AllowShareUpload = AllowShareUpload,
            ShowMetadata = ShowMetadata,
            IsConnected = IsConnected,
            ConnectionSummary = ConnectionSummary,
            CapabilitiesSummary = CapabilitiesSummary,
            SharePassword = SharePassword,
        };
    }

    private async Task ApplySnapshotAsync(ImmichUploaderSettingsSnapshot snapshot)
    {
        ServerUrl = snapshot.ServerUrl;
        // AlbumName is assigned before the SelectedAlbum lookup below because the name match reads
        // it. A match then replaces AlbumName with the listed album's spelling.
        AuthModeIndex = snapshot.AuthUsesApiKey ? 1 : 0;
        ApiKeyName = snapshot.ApiKeyName;
        ApiKey = snapshot.ApiKey;
        BootstrapEmail = snapshot.BootstrapEmail;
        BootstrapPassword = snapshot.BootstrapPassword;
        UserId = snapshot.UserId;
        UserName = snapshot.UserName;
        UserEmail = snapshot.UserEmail;
        ServerVersion = snapshot.ServerVersion;
        ExternalDomain = snapshot.ExternalDomain;
        PasswordLoginEnabled = snapshot.PasswordLoginEnabled ?? false;
        OAuthEnabled = snapshot.OAuthEnabled ?? false;
        SearchEnabled = snapshot.SearchEnabled ?? false;
        DuplicateDetectionEnabled = snapshot.DuplicateDetectionEnabled ?? false;
        SidecarSupported = snapshot.SidecarSupported ?? false;
        AddToAlbum = snapshot.AddToAlbum;
        AutoCreateAlbum = snapshot.AutoCreateAlbum;
        UseDuplicateCheck = snapshot.UseDuplicateCheck;
        AlbumName = snapshot.AlbumName;
        // Matches by saved ID, otherwise by name ignoring case. With no match, for example when
        // the list is still empty, SelectedAlbum becomes null.
        SelectedAlbum = snapshot.SelectedAlbumId.HasValue
            ? AvailableAlbums.FirstOrDefault(item => item.Id == snapshot.SelectedAlbumId.Value)
            : AvailableAlbums.FirstOrDefault(item => string.Equals(item.Name, AlbumName, StringComparison.OrdinalIgnoreCase));
        ShareModeIndex = snapshot.ShareModeIndex;
        ShareSlug = snapshot.ShareSlug;
        UseShareExpiry = snapshot.UseShareExpiry;
        ExpireAfterDays = snapshot.ExpireAfterDays;
        AllowShareDownload = snapshot.AllowShareDownload;
        AllowShareUpload = snapshot.AllowShareUpload;
        ShowMetadata = snapshot.ShowMetadata;
        SharePassword = snapshot.SharePassword;
    }

    /// <summary>
    /// Resets only the connection flag and the two summary texts.
    /// </summary>
    private void ClearConnectionState()
    {
        IsConnected = false;
        ConnectionSummary = "Connectivity will be shown here.";
        CapabilitiesSummary = "Capabilities will be shown here after connecting.";
    }

    private IClipboard? GetClipboard()
    {
        // Uses the top level of the current control, falling back to the desktop main window. When
        // neither gives a top level the result is null, which the commands report as an
        // unavailable clipboard.
        var topLevel = TopLevel.GetTopLevel(GetCurrentControl());
        if (topLevel is null && Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopLifetime)
        {
            topLevel = desktopLifetime.MainWindow;
        }

        return topLevel is null ? null : TopLevel.GetTopLevel(topLevel)?.Clipboard;
    }

    private static Control GetCurrentControl()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopLifetime
            && desktopLifetime.MainWindow is Control mainWindow)
        {
            return mainWindow;
        }

        // A new TextBlock is in no window, so TopLevel.GetTopLevel returns null for it, and
        // GetClipboard then has no top level to read a clipboard from.
        return new TextBlock();
    }
}

public partial class ImmichAlbumOptionViewModel : ObservableObject
{
    /// <summary>
    /// One entry of AvailableAlbums. Id is null for the "Auto create album" placeholder, which also
    /// has IsAutoCreate set; real albums carry the server's album ID.
    /// </summary>
    public ImmichAlbumOptionViewModel(Guid? id, string name, bool isAutoCreate)
    {
        Id = id;
        Name = name;
        IsAutoCreate = isAutoCreate;
    }

    public Guid? Id { get; }

    public string Name { get; }

    public bool IsAutoCreate { get; }
}
