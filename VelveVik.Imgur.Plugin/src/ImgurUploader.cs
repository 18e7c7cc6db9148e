/*
 * Uploads images to Imgur's API, either anonymously with the Client ID or as the signed-in user
 * with a bearer token from SecretStore. While a settings view is open, each property change
 * rebuilds _settings from the view model, so uploads use the values on screen without a save.
 * Upload blocks on UploadAsync. SendAsync is also used by the view model to list albums; it throws
 * on any non-2xx answer, and Upload turns every exception into a failed result.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using VelveVik.Imgur.Plugin.ViewModels;
using VelveVik.Imgur.Plugin.Views;
using ZalviDex.Common;
using ZalviDex.Common.UnifiedHttp;
using ZalviDex.UploaderPluginSdk;
using ZalviDex.Uploaders.PluginSdk;
using ZalviDex.Uploaders.PluginSdk.Platform;

namespace VelveVik.Imgur.Plugin;

[UploaderProvider(
    "Imgur",
    UploaderCategory.Image,
    FileFormats = new[] { FileFormat.Image },
    PluginName = "Imgur Uploader",
    AuthType = "OAuth2",
    AuthInfoUrl = "https://api.imgur.com/oauth2/addclient")]
public sealed class ImgurUploader : Uploader, IUploaderConfigView, IUploaderConfigSettings
{
    // The secret-store keys for the tokens; the view model writes them under the same names.
    internal const string TokenKey = "Imgur.AccessToken";
    internal const string RefreshKey = "Imgur.RefreshToken";
    private const string SettingsName = "Imgur";
    private ImgurSettings _settings = PluginSettingsManager.Load<ImgurSettings>(SettingsName);
    private readonly SharedConfigViewModel<ImgurConfigViewModel> _viewModel = new();

    /// <summary>
    /// Every open view of the uploader shows one view model, dropped when its last view closes; an import shows its
    /// settings in it.
    /// </summary>
    public Control CreateConfigView() => _viewModel.Show(new ImgurConfigView(), () =>
    {
        var viewModel = new ImgurConfigViewModel(_settings);
        // Keeps _settings in step with every edit, so the open view's values are used by the next
        // upload.
        viewModel.PropertyChanged += (_, _) => _settings = viewModel.ToSettings();
        return viewModel;
    });

    // Falls back to the stored settings when no view is open, so an export always produces JSON.
    public string? GetConfigSettingsJson() => JsonSerializer.Serialize(_viewModel.Current?.ToSettings() ?? _settings);

    public void SetConfigSettingsJson(string? json)
    {
        // A blank string is ignored. Malformed JSON makes Deserialize throw to the caller, and in
        // that case _settings is not replaced.
        if (string.IsNullOrWhiteSpace(json)) return;
        _settings = JsonSerializer.Deserialize<ImgurSettings>(json) ?? _settings;
        _viewModel.Current?.Load(_settings);
        _ = PluginSettingsManager.SaveAsync(SettingsName, _settings);
    }

    public override UploadResult Upload(Stream stream, string fileName)
    {
        try
        {
            return UploadAsync(stream, fileName).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            return new UploadResult { Response = $"Imgur upload failed: {ex.Message}" };
        }
    }

    private async Task<UploadResult> UploadAsync(Stream stream, string fileName)
    {
        // Only AccountType 1 means the user account; any other value uploads anonymously.
        var user = _settings.AccountType == 1;
        var form = new UnifiedMultipartFormDataContent();
        form.Add(new UnifiedStreamContent(stream, "application/octet-stream"), "image", fileName);
        form.Add(new UnifiedStringContent("file", null), "type");
        // An album is sent only for user uploads with album upload turned on and an album id
        // stored.
        if (user && _settings.UploadToSelectedAlbum && _settings.SelectedAlbumId != null)
        {
            form.Add(new UnifiedStringContent(_settings.SelectedAlbumId, null), "album");
        }

        // The null-forgiving operators mean a missing data, link or '.' throws; the exception is
        // turned into a failed result by Upload.
        var data = (await SendAsync(_settings, HttpMethod.Post, "/3/image", form))["data"]!;
        var link = (string)data["link"]!;
        var thumbnail = link.Insert(link.LastIndexOf('.'), "sbtmlh"[_settings.ThumbnailType].ToString());
        // Runs after the thumbnail is built, so the thumbnail keeps ".gif" while the link becomes
        // ".gifv".
        if (_settings.UseGifv && link.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)) link += "v";
        return new UploadResult
        {
            IsSuccess = true,
            URL = _settings.UseDirectLink ? link : $"{_settings.WebUrl}/{data["id"]}",
            Response = $"Thumbnail: {thumbnail}\nDeletion: {_settings.WebUrl}/delete/{data["deletehash"]}"
        };
    }

    /// <summary>
    /// Sends as the signed-in user (account type 1) or anonymously with the Client ID; a failure throws with Imgur's answer.
    /// </summary>
    internal static async Task<JsonNode> SendAsync(ImgurSettings settings, HttpMethod method, string path, UnifiedHttpContent? content = null)
    {
        var request = new UnifiedHttpRequest(method, settings.ApiUrl + path) { Content = content };
        // In user mode a missing token throws before any request is sent. Otherwise the Client ID
        // goes in the Client-ID authorization scheme.
        request.Headers.Authorization = settings.AccountType == 1
            ? new AuthenticationHeaderValue("Bearer", SecretStore.Get(TokenKey) ?? throw new InvalidOperationException("Log in to Imgur first."))
            : new AuthenticationHeaderValue("Client-ID", settings.ClientId);
        var response = await UploaderHttpFactory.Instance.CreateClient("Imgur").SendAsync(request);
        var body = await response.ReadAsStringAsync();
        if ((int)response.StatusCode is < 200 or > 299)
        {
            // The message carries the status and Imgur's body, which both Upload and the album
            // list show to the user.
            throw new HttpRequestException($"Imgur answered {(int)response.StatusCode}: {body}");
        }
        return JsonNode.Parse(body)!;
    }
}
