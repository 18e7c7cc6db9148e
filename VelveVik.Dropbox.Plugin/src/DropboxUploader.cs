/*
 * Uploads a stream to a Dropbox folder built from the upload-path pattern and, when enabled,
 * returns a shared link in place of the stored path. Settings are loaded from the file once, then
 * replaced whenever the open view model changes or an import arrives; export prefers the open view
 * model's settings. Upload runs the async work to completion on the calling thread and turns any
 * exception into a failed result, so callers never see one.
 */
using System.Text.Json;
using Avalonia.Controls;
using VelveVik.Dropbox.Plugin.ViewModels;
using VelveVik.Dropbox.Plugin.Views;
using ZalviDex.Common;
using ZalviDex.Common.UnifiedHttp;
using ZalviDex.UploaderPluginSdk;
using ZalviDex.Uploaders.PluginSdk;
using ZalviDex.Uploaders.PluginSdk.Platform;

namespace VelveVik.Dropbox.Plugin;

[UploaderProvider(
    "Dropbox",
    UploaderCategory.File,
    FileFormats = new[] { FileFormat.Image, FileFormat.Text, FileFormat.Archive, FileFormat.Binary },
    PluginName = "Dropbox Uploader",
    AuthType = "OAuth2",
    AuthInfoUrl = "https://www.dropbox.com/developers/documentation/http/documentation")]
public sealed class DropboxUploader : Uploader, IUploaderConfigView, IUploaderConfigSettings
{
    private const string SettingsName = "Dropbox";
    private DropboxSettings _settings = PluginSettingsManager.Load<DropboxSettings>(SettingsName);
    private readonly SharedConfigViewModel<DropboxConfigViewModel> _viewModel = new();

    /// <summary>
    /// Every open view of the uploader shows one view model, dropped when its last view closes; an import shows its
    /// settings in it.
    /// </summary>
    public Control CreateConfigView() => _viewModel.Show(new DropboxConfigView(), () =>
    {
        var viewModel = new DropboxConfigViewModel(_settings);
        // Every property change rebuilds the settings from the view model, so uploads use edits at
        // once, before anything is saved to disk.
        viewModel.PropertyChanged += (_, _) => _settings = viewModel.ToSettings();
        return viewModel;
    });

    public string? GetConfigSettingsJson() => JsonSerializer.Serialize(_viewModel.Current?.ToSettings() ?? _settings);

    public void SetConfigSettingsJson(string? json)
    {
        // Blank json is ignored; malformed JSON throws JsonException to the caller before anything
        // changes.
        if (string.IsNullOrWhiteSpace(json)) return;
        // The JSON literal null deserializes to null, which keeps the current settings.
        _settings = JsonSerializer.Deserialize<DropboxSettings>(json) ?? _settings;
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
            return new UploadResult { Response = $"Dropbox upload failed: {ex.Message}" };
        }
    }

    private async Task<UploadResult> UploadAsync(Stream stream, string fileName)
    {
        // A new DropboxApi per upload is enough because the tokens live in the secret store.
        var api = new DropboxApi(_settings);
        // A pattern expanding to "/a/b/" is trimmed to "a/b", giving "/a/b/shot.png"; an empty
        // expansion gives "/shot.png".
        var folder = NamePattern.Expand(_settings.UploadPath, fileName).Trim('/');
        var path = "/" + (folder.Length > 0 ? folder + "/" : string.Empty) + fileName;
        // Mode "add" with autorename makes Dropbox store a file with a clashing name under a new
        // name rather than overwrite the existing one.
        var file = await api.CallAsync(_settings.ContentUrl + "/2/files/upload", new UnifiedStreamContent(stream, "application/octet-stream"),
            JsonSerializer.Serialize(new { path, mode = "add", autorename = true }));
        // path_display is where the file actually landed, which may differ after a rename, so it
        // serves as both the plain result and the shared link's path.
        var stored = (string)file!["path_display"]!;
        if (!_settings.AutoCreateShareableLink)
        {
            return new UploadResult { IsSuccess = true, URL = stored, Response = file.ToJsonString() };
        }

        var link = await api.PostAsync("/2/sharing/create_shared_link_with_settings", new { path = stored });
        var url = (string)link!["url"]!;
        // The direct link swaps every "dl=0" in the share URL for "raw=1".
        return new UploadResult { IsSuccess = true, URL = _settings.UseDirectLink ? url.Replace("dl=0", "raw=1") : url, Response = link.ToJsonString() };
    }
}
