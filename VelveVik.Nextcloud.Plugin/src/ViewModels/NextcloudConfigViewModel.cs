/*
 * Edits the NextcloudSettings object it is given in place, so the uploader sees changes at once,
 * while the two passwords are read from and written to SecretStore directly. The browser login
 * takes two commands: StartBrowserLogin keeps the login URL and poll endpoint and token in fields,
 * and FinishBrowserLogin polls once, stores the returned login name and app password, then
 * refreshes the profile. Every async command runs through RunAsync, which sets the busy flag, puts
 * the message or error in the status, re-raises every binding and saves the settings.
 */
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
    /// <summary>
    /// The uploader's own instance, not a copy.
    /// </summary>
    private readonly NextcloudSettings _settings;
    /// <summary>
    /// These three are set by StartBrowserLogin and read by FinishBrowserLogin and
    /// OpenBrowserAgain; they are not saved, so a pending login lasts only as long as this view
    /// model.
    /// </summary>
    private string? _loginUrl;
    private string? _pollEndpoint;
    private string? _pollToken;

    public NextcloudConfigViewModel(NextcloudSettings settings)
    {
        _settings = settings;
    }

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// True from a started login until a poll succeeds.
    /// </summary>
    [ObservableProperty]
    private bool _hasPendingBrowserLogin;

    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>
    /// SetProperty compares the old and new value, writes through the callback and raises the
    /// change only when they differ.
    /// </summary>
    public string ServerUrl { get => _settings.ServerUrl; set => SetProperty(_settings.ServerUrl, value, _settings, (s, v) => s.ServerUrl = v); }
    public string LoginName { get => _settings.LoginName; set => SetProperty(_settings.LoginName, value, _settings, (s, v) => s.LoginName = v); }
    public string? DisplayName { get => _settings.DisplayName; set => SetProperty(_settings.DisplayName, value, _settings, (s, v) => s.DisplayName = v); }
    public string? UserId { get => _settings.UserId; set => SetProperty(_settings.UserId, value, _settings, (s, v) => s.UserId = v); }
    public string? ServerProductName { get => _settings.ServerProductName; set => SetProperty(_settings.ServerProductName, value, _settings, (s, v) => s.ServerProductName = v); }
    public string? ServerVersion { get => _settings.ServerVersion; set => SetProperty(_settings.ServerVersion, value, _settings, (s, v) => s.ServerVersion = v); }
    public string? ThemeName { get => _settings.ThemeName; set => SetProperty(_settings.ThemeName, value, _settings, (s, v) => s.ThemeName = v); }
    public bool SupportsPublicLinks { get => _settings.SupportsPublicLinks; set => SetProperty(_settings.SupportsPublicLinks, value, _settings, (s, v) => s.SupportsPublicLinks = v); }
    public bool SupportsSharePasswords { get => _settings.SupportsSharePasswords; set => SetProperty(_settings.SupportsSharePasswords, value, _settings, (s, v) => s.SupportsSharePasswords = v); }
    public bool SupportsShareExpiry { get => _settings.SupportsShareExpiry; set => SetProperty(_settings.SupportsShareExpiry, value, _settings, (s, v) => s.SupportsShareExpiry = v); }
    public bool SupportsChunkedUpload { get => _settings.SupportsChunkedUpload; set => SetProperty(_settings.SupportsChunkedUpload, value, _settings, (s, v) => s.SupportsChunkedUpload = v); }
    public bool SupportsSearch { get => _settings.SupportsSearch; set => SetProperty(_settings.SupportsSearch, value, _settings, (s, v) => s.SupportsSearch = v); }
    public string RemotePath { get => _settings.RemotePath; set => SetProperty(_settings.RemotePath, value, _settings, (s, v) => s.RemotePath = v); }
    public bool UseChunkedUpload { get => _settings.UseChunkedUpload; set => SetProperty(_settings.UseChunkedUpload, value, _settings, (s, v) => s.UseChunkedUpload = v); }
    public decimal ChunkSizeMiB { get => _settings.ChunkSizeMiB; set => SetProperty(_settings.ChunkSizeMiB, value, _settings, (s, v) => s.ChunkSizeMiB = v); }
    public bool CreateShare { get => _settings.CreateShare; set => SetProperty(_settings.CreateShare, value, _settings, (s, v) => s.CreateShare = v); }
    public bool AutoExpireShare { get => _settings.AutoExpireShare; set => SetProperty(_settings.AutoExpireShare, value, _settings, (s, v) => s.AutoExpireShare = v); }
    public decimal ShareExpireDays { get => _settings.ShareExpireDays; set => SetProperty(_settings.ShareExpireDays, value, _settings, (s, v) => s.ShareExpireDays = v); }

    /// <summary>
    /// Kept out of the settings file, and the setter raises no change; the Refresh in RunAsync
    /// updates the view after commands.
    /// </summary>
    public string AppPassword
    {
        get => SecretStore.Get(NextcloudSettings.AppPasswordKey) ?? string.Empty;
        set => SecretStore.Set(NextcloudSettings.AppPasswordKey, value);
    }

    /// <summary>
    /// Null is stored as "", which UploadAsync treats as no share password.
    /// </summary>
    public string? SharePassword
    {
        get => SecretStore.Get(NextcloudSettings.SharePasswordKey);
        set => SecretStore.Set(NextcloudSettings.SharePasswordKey, value ?? string.Empty);
    }

    /// <summary>
    /// UserId decides, because RefreshProfileAsync fills it and ClearCredentials nulls it; this and
    /// CapabilitySummary are updated only by Refresh.
    /// </summary>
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

    /// <summary>
    /// The address is normalised before the flow URL is built on it, and the flow request carries
    /// no credentials.
    /// </summary>
    [RelayCommand]
    private Task StartBrowserLoginAsync() => RunAsync(async () =>
    {
        ServerUrl = NextcloudApi.NormalizeServerUrl(ServerUrl);
        var flow = await NextcloudApi.GetJsonAsync(HttpMethod.Post, ServerUrl + "/index.php/login/v2");
        _loginUrl = (string?)flow["login"];
        _pollEndpoint = (string?)flow.SelectToken("poll.endpoint");
        _pollToken = (string?)flow.SelectToken("poll.token");
        HasPendingBrowserLogin = true;
        // Calls the command's method directly to open the browser on the new login URL.
        OpenBrowserAgain();
        return $"Approve the login in the browser ({_loginUrl}), then press Finish Browser Login.";
    });

    [RelayCommand]
    private Task FinishBrowserLoginAsync() => RunAsync(async () =>
    {
        // The poll sends only the token, as a form and without credentials.
        var response = await NextcloudApi.SendAsync(HttpMethod.Post, _pollEndpoint!, null, NextcloudApi.Form(("token", _pollToken)));
        // A 404 is taken as not approved yet and keeps the pending state, so the user can press
        // Finish again.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return "The login is not approved yet: approve it in the browser, then press Finish Browser Login again.";
        }

        response.EnsureSuccessStatusCode();
        var login = JObject.Parse(await response.ReadAsStringAsync());
        // The server the login reports is preferred, normalised, over the one entered.
        ServerUrl = NextcloudApi.NormalizeServerUrl((string?)login["server"] ?? ServerUrl);
        LoginName = (string?)login["loginName"] ?? string.Empty;
        // Stored before the profile refresh, because its authenticated calls read the app password
        // from the secret store.
        AppPassword = (string?)login["appPassword"] ?? string.Empty;
        HasPendingBrowserLogin = false;
        // If this throws, the credentials are kept and the pending state is already cleared; the
        // error shows in the status.
        await NextcloudApi.RefreshProfileAsync(_settings);
        return $"Signed in as {DisplayName}.";
    });

    [RelayCommand]
    private void OpenBrowserAgain() => ShellHelper.Open(_loginUrl!);

    [RelayCommand]
    private Task RefreshProfileAsync() => RunAsync(async () =>
    {
        // Goes through the property, so the normalised address is what RunAsync saves.
        ServerUrl = NextcloudApi.NormalizeServerUrl(ServerUrl);
        await NextcloudApi.RefreshProfileAsync(_settings);
        return $"Profile refreshed: {DisplayName} on {ServerProductName} {ServerVersion}.";
    });

    [RelayCommand]
    private void OpenServer() => ShellHelper.Open(NextcloudApi.NormalizeServerUrl(ServerUrl));

    [RelayCommand]
    private void OpenSecuritySettings() => ShellHelper.Open(NextcloudApi.NormalizeServerUrl(ServerUrl) + "/index.php/settings/user/security");

    [RelayCommand]
    private Task ClearCredentialsAsync() => RunAsync(() =>
    {
        // Only the app password secret is removed; the share password and the server address stay.
        // The settings are written directly, so no change is raised until RunAsync calls Refresh.
        SecretStore.Remove(NextcloudSettings.AppPasswordKey);
        _settings.LoginName = string.Empty;
        _settings.UserId = _settings.DisplayName = _settings.ServerProductName = _settings.ServerVersion = _settings.ThemeName = null;
        _settings.SupportsPublicLinks = _settings.SupportsSharePasswords = _settings.SupportsShareExpiry = _settings.SupportsChunkedUpload = _settings.SupportsSearch = false;
        return Task.FromResult<string?>("Stored credentials cleared.");
    });

    private static string YesNo(bool value) => value ? "yes" : "no";

    /// <summary>
    /// Runs a command with the busy bar; its message or error goes to the status, and the settings are saved.
    /// </summary>
    private async Task RunAsync(Func<Task<string?>> action)
    {
        // Even a failed action is followed by a refresh and a save.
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
            // An empty name tells bindings that all properties changed, so computed summaries and
            // secret-backed values are read again.
            Refresh();
            await PluginSettingsManager.SaveAsync(NextcloudUploader.SettingsName, _settings);
        }
    }
}
