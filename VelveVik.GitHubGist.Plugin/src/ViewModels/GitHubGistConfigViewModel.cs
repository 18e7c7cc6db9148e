/*
 * Holds the editable gist settings and runs GitHub's OAuth web login in two steps. OpenLoginUrl
 * opens the authorize page; the user then pastes back the code or the whole callback URL, and
 * CompleteLogin exchanges it for an access token. The client secret and the token are written
 * straight to SecretStore and never enter GitHubGistSettings, so ToSettings carries only the
 * client id, the gist options and the API address. Both login commands build their URLs from
 * ToSettings, so they use the values on screen even before they are saved.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalviDex.Common;
using ZalviDex.Common.UnifiedHttp;

namespace VelveVik.GitHubGist.Plugin.ViewModels;

/// <summary>
/// The settings view's state: OAuth app, the two-step login, gist options and the API address.
/// </summary>
public partial class GitHubGistConfigViewModel : ObservableObject
{
    [ObservableProperty] private string _clientId;
    /// <summary>
    /// Read from the store once at construction; after that, OnClientSecretChanged writes every
    /// change back to the store.
    /// </summary>
    [ObservableProperty] private string _clientSecret = SecretStore.Get(GitHubGistSettings.ClientSecretKey) ?? string.Empty;
    /// <summary>
    /// Reflects only whether a token existed when the view model was built; the login commands
    /// update it afterwards.
    /// </summary>
    [ObservableProperty] private bool _isLoggedIn = SecretStore.Get(GitHubGistSettings.AccessTokenKey) != null;
    [ObservableProperty] private string _authCode = string.Empty;
    [ObservableProperty] private bool _isPublic;
    [ObservableProperty] private bool _useRawUrl;
    [ObservableProperty] private string _customApiUrl;
    [ObservableProperty] private string? _statusMessage;

    /// <summary>
    /// Assigning the backing fields directly raises no change notifications while the object is
    /// being built.
    /// </summary>
    public GitHubGistConfigViewModel(GitHubGistSettings settings)
    {
        _clientId = settings.ClientId;
        _isPublic = settings.IsPublic;
        _useRawUrl = settings.UseRawUrl;
        _customApiUrl = settings.CustomApiUrl;
    }

    /// <summary>
    /// Shows the settings of an import.
    /// </summary>
    public void Load(GitHubGistSettings settings) =>
        (ClientId, IsPublic, UseRawUrl, CustomApiUrl) = (settings.ClientId, settings.IsPublic, settings.UseRawUrl, settings.CustomApiUrl);

    public GitHubGistSettings ToSettings() => new() { ClientId = ClientId, IsPublic = IsPublic, UseRawUrl = UseRawUrl, CustomApiUrl = CustomApiUrl };

    /// <summary>
    /// Runs on every change of ClientSecret, so the store always holds the value currently typed in
    /// the box.
    /// </summary>
    partial void OnClientSecretChanged(string value) => SecretStore.Set(GitHubGistSettings.ClientSecretKey, value);

    [RelayCommand]
    private async Task OpenLoginUrlAsync()
    {
        // Requests only the gist scope. The client id is trimmed and URL-escaped before it is put
        // into the query.
        var url = $"{ToSettings().GetWebUrl()}/login/oauth/authorize?client_id={Uri.EscapeDataString(ClientId.Trim())}&scope=gist";
        var launcher = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Launcher;
        // If there is no desktop launcher, or launching fails, the URL is still shown so the user
        // can open it by hand.
        StatusMessage = (launcher != null && await launcher.LaunchUriAsync(new Uri(url)) ? "Opened in the browser: " : "Open in a browser: ") + url;
    }

    /// <summary>
    /// Exchanges the pasted code, or the code in a pasted callback URL, for an access token.
    /// </summary>
    [RelayCommand]
    private async Task CompleteLoginAsync()
    {
        var match = Regex.Match(AuthCode, @"[?&]code=([^&#]+)");
        var code = match.Success ? Uri.UnescapeDataString(match.Groups[1].Value) : AuthCode.Trim();
        var request = new UnifiedHttpRequest(HttpMethod.Post, ToSettings().GetWebUrl() + "/login/oauth/access_token")
        {
            Content = new UnifiedStringContent(JsonConvert.SerializeObject(new { client_id = ClientId.Trim(), client_secret = ClientSecret.Trim(), code }), "application/json")
        };
        // Asks for a JSON answer so that access_token and error_description can be read as JSON
        // fields.
        request.Headers.Accept.Add(new("application/json"));
        try
        {
            var response = await UploaderHttpFactory.Instance.CreateClient(Constants.DefaultClientName).SendAsync(request);
            response.EnsureSuccessStatusCode();
            var json = await response.ReadAsJsonAsync<JObject>();
            // A successful status is not enough: if the answer has no access_token, the throw
            // carries the server's error_description (or a fixed text) to the catch below.
            SecretStore.Set(GitHubGistSettings.AccessTokenKey, (string?)json?["access_token"]
                ?? throw new InvalidOperationException((string?)json?["error_description"] ?? "no access token in the answer"));
            AuthCode = string.Empty;
            IsLoggedIn = true;
            StatusMessage = "Logged in.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Login failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ClearLogin()
    {
        // Logging out removes only the access token; the client secret stays in the store.
        SecretStore.Remove(GitHubGistSettings.AccessTokenKey);
        IsLoggedIn = false;
        StatusMessage = "Logged out.";
    }
}
