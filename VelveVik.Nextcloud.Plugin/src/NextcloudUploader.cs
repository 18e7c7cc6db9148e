using Avalonia.Controls;
using Newtonsoft.Json;
using VelveVik.Nextcloud.Plugin.ViewModels;
using VelveVik.Nextcloud.Plugin.Views;
using ZalviDex.Common;
using ZalviDex.UploaderPluginSdk;
using ZalviDex.Uploaders.PluginSdk;
using ZalviDex.Uploaders.PluginSdk.Platform;

namespace VelveVik.Nextcloud.Plugin;

/// <summary>
/// Uploads to a Nextcloud server through WebDAV with the account of the browser login (app password) and makes
/// a public share of the file when set.
/// </summary>
[UploaderProvider(
    "Nextcloud",
    UploaderCategory.File,
    FileFormats = new[] { FileFormat.Image, FileFormat.Text, FileFormat.Archive, FileFormat.Binary },
    PluginName = "Nextcloud Uploader",
    AuthType = "AppPassword",
    AuthInfoUrl = "https://docs.nextcloud.com/server/latest/developer_manual/client_apis/LoginFlow/index.html")]
public sealed class NextcloudUploader : Uploader, IUploaderConfigView, IUploaderConfigSettings
{
    internal const string SettingsName = "Nextcloud";
    private readonly NextcloudSettings _settings = PluginSettingsManager.Load<NextcloudSettings>(SettingsName);
    private readonly SharedConfigViewModel<NextcloudConfigViewModel> _viewModel = new();

    /// <summary>
    /// Every open view of the uploader shows one view model, dropped when its last view closes.
    /// </summary>
    public Control CreateConfigView()
    {
        var view = _viewModel.Show(new NextcloudConfigView(), () => new NextcloudConfigViewModel(_settings));
        view.DetachedFromLogicalTree += (_, _) => _ = PluginSettingsManager.SaveAsync(SettingsName, _settings);
        return view;
    }

    public string? GetConfigSettingsJson() => JsonConvert.SerializeObject(_settings);

    public void SetConfigSettingsJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return;
        JsonConvert.PopulateObject(json, _settings);
        _viewModel.Current?.Refresh();
        _ = PluginSettingsManager.SaveAsync(SettingsName, _settings);
    }

    public override UploadResult Upload(Stream stream, string fileName)
    {
        try
        {
            return new UploadResult { IsSuccess = true, URL = NextcloudApi.UploadAsync(_settings, stream, fileName).GetAwaiter().GetResult() };
        }
        catch (Exception ex)
        {
            return new UploadResult { Response = $"Nextcloud upload failed: {ex.Message}" };
        }
    }
}
