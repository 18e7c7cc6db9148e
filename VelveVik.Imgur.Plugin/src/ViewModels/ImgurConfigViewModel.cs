/*
 * Backs the Imgur settings view. It logs in by reading the token from the callback URL that the
 * user pastes in, and it loads the account's albums for selection. _settings keeps the values the
 * view does not edit, such as ApiUrl, WebUrl and an album id stored before any albums are loaded,
 * so ToSettings builds from it with a with expression. AccountInfo shows fixed text for anonymous
 * uploads and otherwise _loginInfo. Because _loginInfo is a plain field, CompleteLogin raises the
 * AccountInfo change notification itself.
 */
using System.Collections.ObjectModel;
using System.Web;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Common;

namespace VelveVik.Imgur.Plugin.ViewModels;

/// <summary>
/// An album row of the settings view's grid.
/// </summary>
public sealed record ImgurAlbum(string Id, string? Title, string? Description);

/// <summary>
/// The Imgur settings view: Client ID, anonymous or user account, sign-in by the pasted callback URL, albums and link options.
/// </summary>
public partial class ImgurConfigViewModel : ObservableObject
{
    private ImgurSettings _settings;
    private string? _loginInfo;

    [ObservableProperty] private string _clientId;
    /// <summary>
    /// Switching the account type also refreshes AccountInfo, which depends on it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AccountInfo))] private int _accountType;
    [ObservableProperty] private bool _isLoggedIn = SecretStore.Get(ImgurUploader.TokenKey) != null;
    [ObservableProperty] private string _callbackUrl = string.Empty;
    [ObservableProperty] private bool _uploadToSelectedAlbum;
    [ObservableProperty] private ImgurAlbum? _selectedAlbum;
    [ObservableProperty] private string? _albumStatus;
    [ObservableProperty] private int _thumbnailType;
    [ObservableProperty] private bool _useDirectLink;
    [ObservableProperty] private bool _useGifv;

    /// <summary>
    /// SelectedAlbum is left null here because Albums is still empty. ToSettings then keeps the
    /// stored album id.
    /// </summary>
    public ImgurConfigViewModel(ImgurSettings settings)
    {
        _settings = settings;
        _clientId = settings.ClientId;
        _accountType = settings.AccountType;
        _uploadToSelectedAlbum = settings.UploadToSelectedAlbum;
        _thumbnailType = settings.ThumbnailType;
        _useDirectLink = settings.UseDirectLink;
        _useGifv = settings.UseGifv;
    }

    public ObservableCollection<ImgurAlbum> Albums { get; } = new();

    public string? AccountInfo => AccountType == 0
        ? "Anonymous uploads belong to no account: keep the deletion link of each upload to remove it."
        : _loginInfo;

    /// <summary>
    /// Shows the settings of an import.
    /// </summary>
    public void Load(ImgurSettings settings) =>
        (_settings, ClientId, AccountType, UploadToSelectedAlbum, SelectedAlbum, ThumbnailType, UseDirectLink, UseGifv) =
            (settings, settings.ClientId, settings.AccountType, settings.UploadToSelectedAlbum, Albums.FirstOrDefault(album => album.Id == settings.SelectedAlbumId),
                settings.ThumbnailType, settings.UseDirectLink, settings.UseGifv);

    /// <summary>
    /// The album id is the selected album's id. With no albums loaded, the stored id is kept; with
    /// albums loaded but none selected, it becomes null.
    /// </summary>
    public ImgurSettings ToSettings() => _settings with
    {
        ClientId = ClientId.Trim(), AccountType = AccountType, UploadToSelectedAlbum = UploadToSelectedAlbum,
        SelectedAlbumId = SelectedAlbum?.Id ?? (Albums.Count == 0 ? _settings.SelectedAlbumId : null),
        ThumbnailType = ThumbnailType, UseDirectLink = UseDirectLink, UseGifv = UseGifv
    };

    [RelayCommand]
    private void OpenAuthUrl() =>
        ShellHelper.Open($"{_settings.ApiUrl}/oauth2/authorize?client_id={Uri.EscapeDataString(ClientId.Trim())}&response_type=token");

    [RelayCommand]
    private void CompleteLogin()
    {
        try
        {
            var uri = new Uri(CallbackUrl.Trim());
            // Imgur returns the token in the fragment. A fragment of just "#" or no fragment at
            // all falls back to the query string.
            var values = HttpUtility.ParseQueryString(uri.Fragment.Length > 1 ? uri.Fragment[1..] : uri.Query);
            var token = values["access_token"] ?? throw new InvalidOperationException(
                values["error"] is { } error ? $"Imgur refused the login: {error}" : "The URL holds no access_token.");
            SecretStore.Set(ImgurUploader.TokenKey, token);
            // A refresh token is stored only if the URL carries one.
            if (values["refresh_token"] is { } refresh) SecretStore.Set(ImgurUploader.RefreshKey, refresh);
            IsLoggedIn = true;
            CallbackUrl = string.Empty;
            _loginInfo = $"Logged in as {values["account_username"]}.";
        }
        catch (Exception ex) when (ex is UriFormatException or InvalidOperationException)
        {
            _loginInfo = ex.Message;
        }
        // Raised on both the success path and the failure path, because _loginInfo changes in
        // either case.
        OnPropertyChanged(nameof(AccountInfo));
    }

    [RelayCommand]
    private async Task LoadAlbumsAsync()
    {
        try
        {
            // Forces AccountType 1 so the request uses the bearer token even while the view is set
            // to anonymous, and it uses the unsaved values on screen.
            var data = (await ImgurUploader.SendAsync(ToSettings() with { AccountType = 1 }, HttpMethod.Get, "/3/account/me/albums"))["data"]!.AsArray();
            // The current choice is read before Clear so it can be selected again after the
            // reload.
            var chosen = SelectedAlbum?.Id ?? _settings.SelectedAlbumId;
            Albums.Clear();
            foreach (var album in data)
            {
                Albums.Add(new ImgurAlbum((string)album!["id"]!, (string?)album["title"], (string?)album["description"]));
            }
            // If the chosen album is no longer on the account, nothing is selected.
            SelectedAlbum = Albums.FirstOrDefault(album => album.Id == chosen);
            AlbumStatus = $"{Albums.Count} album(s) loaded.";
        }
        catch (Exception ex)
        {
            AlbumStatus = ex.Message;
        }
    }
}
