using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json.Linq;
using ZalviDex.Common;
using ZalviDex.UploaderPluginSdk;

namespace VelveVik.Nextcloud.Plugin.ViewModels;

/// <summary>
/// Edits the uploader's settings in place; the app password and share password go to the secret store.
/// </summary>
public partial class NextcloudConfigViewModel : ObservableObject
{
    private readonly NextcloudSettings _s;
    private string? _loginUrl;
    private string? _pollEndpoint;
    private string? _pollToken;

    public NextcloudConfigViewModel(NextcloudSettings settings)
    {
        _s = settings;
    }

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _hasPendingBrowserLogin;

    [ObservableProperty]
    private string? _statusMessage;

    public string ServerUrl { get => _s.ServerUrl; set => SetProperty(_s.ServerUrl, value, _s, (s, v) => s.ServerUrl = v); }
    public string LoginName { get => _s.LoginName; set => SetProperty(_s.LoginName, value, _s, (s, v) => s.LoginName = v); }
    public string? DisplayName { get => _s.DisplayName; set => SetProperty(_s.DisplayName, value, _s, (s, v) => s.DisplayName = v); }
    public string? UserId { get => _s.UserId; set => SetProperty(_s.UserId, value, _s, (s, v) => s.UserId = v); }
    public string? ServerProductName { get => _s.ServerProductName; set => SetProperty(_s.ServerProductName, value, _s, (s, v) => s.ServerProductName = v); }
    public string? ServerVersion { get => _s.ServerVersion; set => SetProperty(_s.ServerVersion, value, _s, (s, v) => s.ServerVersion = v); }
    public string? ThemeName { get => _s.ThemeName; set => SetProperty(_s.ThemeName, value, _s, (s, v) => s.ThemeName = v); }
    public bool SupportsPublicLinks { get => _s.SupportsPublicLinks; set => SetProperty(_s.SupportsPublicLinks, value, _s, (s, v) => s.SupportsPublicLinks = v); }
    public bool SupportsSharePasswords { get => _s.SupportsSharePasswords; set => SetProperty(_s.SupportsSharePasswords, value, _s, (s, v) => s.SupportsSharePasswords = v); }
    public bool SupportsShareExpiry { get => _s.SupportsShareExpiry; set => SetProperty(_s.SupportsShareExpiry, value, _s, (s, v) => s.SupportsShareExpiry = v); }
    public bool SupportsChunkedUpload { get => _s.SupportsChunkedUpload; set => SetProperty(_s.SupportsChunkedUpload, value, _s, (s, v) => s.SupportsChunkedUpload = v); }
    public bool SupportsSearch { get => _s.SupportsSearch; set => SetProperty(_s.SupportsSearch, value, _s, (s, v) => s.SupportsSearch = v); }
    public string RemotePath { get => _s.RemotePath; set => SetProperty(_s.RemotePath, value, _s, (s, v) => s.RemotePath = v); }
    public bool UseChunkedUpload { get => _s.UseChunkedUpload; set => SetProperty(_s.UseChunkedUpload, value, _s, (s, v) => s.UseChunkedUpload = v); }
    public decimal ChunkSizeMiB { get => _s.ChunkSizeMiB; set => SetProperty(_s.ChunkSizeMiB, value, _s, (s, v) => s.ChunkSizeMiB = v); }
    public bool CreateShare { get => _s.CreateShare; set => SetProperty(_s.CreateShare, value, _s, (s, v) => s.CreateShare = v); }
    public bool AutoExpireShare { get => _s.AutoExpireShare; set => SetProperty(_s.AutoExpireShare, value, _s, (s, v) => s.AutoExpireShare = v); }
    public decimal ShareExpireDays { get => _s.ShareExpireDays; set => SetProperty(_s.ShareExpireDays, value, _s, (s, v) => s.ShareExpireDays = v); }

    public string AppPassword
    {
        get => SecretStore.Get(NextcloudSettings.AppPasswordKey) ?? string.Empty;
        set => SecretStore.Set(NextcloudSettings.AppPasswordKey, value);
    }

    public string? SharePassword
    {
        get => SecretStore.Get(NextcloudSettings.SharePasswordKey);
        set => SecretStore.Set(NextcloudSettings.SharePasswordKey, value ?? string.Empty);
    }

    public string ConnectionSummary => UserId == null
        ? "Not connected: start the browser login, or enter an app password and refresh the profile."
        : $"Signed in to {ServerUrl} as {DisplayName} ({UserId}).";

    public string CapabilitySummary => ServerVersion == null
        ? "Refresh the profile to see what the server supports."
        : $"{ServerProductName} {ServerVersion}: public links {YesNo(SupportsPublicLinks)}, share passwords {YesNo(SupportsSharePasswords)}, "
          + $"share expiry {YesNo(SupportsShareExpiry)}, chunked upload {YesNo(SupportsChunkedUpload)}, search {YesNo(SupportsSearch)}.";

    /// <summary>
    /// Tells the view that the settings were replaced.
    /// </summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    [RelayCommand]
    private Task StartBrowserLoginAsync() => RunAsync(async () =>
    {
        ServerUrl = NextcloudApi.NormalizeServerUrl(ServerUrl);
        var flow = await NextcloudApi.GetJsonAsync(HttpMethod.Post, ServerUrl + "/index.php/login/v2");
        _loginUrl = (string?)flow["login"];
        _pollEndpoint = (string?)flow.SelectToken("poll.endpoint");
        _pollToken = (string?)flow.SelectToken("poll.token");
        HasPendingBrowserLogin = true;
        OpenBrowserAgain();
        return $"Approve the login in the browser ({_loginUrl}), then press Finish Browser Login.";
    });

    [RelayCommand]
    private Task FinishBrowserLoginAsync() => RunAsync(async () =>
    {
        var response = await NextcloudApi.SendAsync(HttpMethod.Post, _pollEndpoint!, null, NextcloudApi.Form(("token", _pollToken)));
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return "The login is not approved yet: approve it in the browser, then press Finish Browser Login again.";
        }

        response.EnsureSuccessStatusCode();
        var login = JObject.Parse(await response.ReadAsStringAsync());
        ServerUrl = NextcloudApi.NormalizeServerUrl((string?)login["server"] ?? ServerUrl);
        LoginName = (string?)login["loginName"] ?? string.Empty;
        AppPassword = (string?)login["appPassword"] ?? string.Empty;
        HasPendingBrowserLogin = false;
        await NextcloudApi.RefreshProfileAsync(_s);
        return $"Signed in as {DisplayName}.";
    });

    [RelayCommand]
    private void OpenBrowserAgain() => ShellHelper.Open(_loginUrl!);

    [RelayCommand]
    private Task RefreshProfileAsync() => RunAsync(async () =>
    {
        ServerUrl = NextcloudApi.NormalizeServerUrl(ServerUrl);
        await NextcloudApi.RefreshProfileAsync(_s);
        return $"Profile refreshed: {DisplayName} on {ServerProductName} {ServerVersion}.";
    });

    [RelayCommand]
    private void OpenServer() => ShellHelper.Open(NextcloudApi.NormalizeServerUrl(ServerUrl));

    [RelayCommand]
    private void OpenSecuritySettings() => ShellHelper.Open(NextcloudApi.NormalizeServerUrl(ServerUrl) + "/index.php/settings/user/security");

    [RelayCommand]
    private Task ClearCredentialsAsync() => RunAsync(() =>
    {
        SecretStore.Remove(NextcloudSettings.AppPasswordKey);
        _s.LoginName = string.Empty;
        _s.UserId = _s.DisplayName = _s.ServerProductName = _s.ServerVersion = _s.ThemeName = null;
        _s.SupportsPublicLinks = _s.SupportsSharePasswords = _s.SupportsShareExpiry = _s.SupportsChunkedUpload = _s.SupportsSearch = false;
        return Task.FromResult<string?>("Stored credentials cleared.");
    });

    private static string YesNo(bool value) => value ? "yes" : "no";

    /// <summary>
    /// Runs a command with the busy bar; its message or error goes to the status, and the settings are saved.
    /// </summary>
    private async Task RunAsync(Func<Task<string?>> action)
    {
        IsBusy = true;
        try
        {
            StatusMessage = await action();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            Refresh();
            await PluginSettingsManager.SaveAsync(NextcloudUploader.SettingsName, _s);
        }
    }
}
