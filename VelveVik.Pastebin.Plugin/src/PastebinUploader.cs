/*
 * Sends a text to the Pastebin API as a form post, optionally after logging in, and turns the
 * returned paste address into an upload result. The uploader keeps a settings object loaded at
 * creation, and the secrets are read from SecretStore on every upload. The settings view model is
 * shared between open views and is the source for export. An import replaces the settings,
 * refreshes an open view and saves to disk. Status text from each upload is pushed to the open
 * view on the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Newtonsoft.Json;
using VelveVik.Pastebin.Plugin.ViewModels;
using VelveVik.Pastebin.Plugin.Views;
using ZalviDex.Common;
using ZalviDex.Common.UnifiedHttp;
using ZalviDex.Uploaders.PluginSdk;
using ZalviDex.Uploaders.PluginSdk.Platform;

namespace VelveVik.Pastebin.Plugin;

/// <summary>
/// Uploads a text as a paste, as the account's paste when a user name and password are set.
/// </summary>
[UploaderProvider("Pastebin", UploaderCategory.Text, FileFormats = new[] { FileFormat.Text }, PluginName = "Pastebin Uploader", AuthType = OAuthInfo.AuthTypeAPIKey)]
public sealed class PastebinUploader : Uploader, IUploaderConfigView, IUploaderConfigSettings
{
    private PastebinSettings _settings = PastebinSettings.Load();
    private readonly SharedConfigViewModel<PastebinConfigViewModel> _viewModel = new();

    /// <summary>
    /// Every open view of the uploader shows one view model, dropped when its last view closes; an import shows its
    /// settings in it.
    /// </summary>
    public Control CreateConfigView() => _viewModel.Show(new PastebinConfigView(), () => new PastebinConfigViewModel(_settings));

    // Export reads the open view's current state, not _settings, so edits not yet saved are
    // included; with no view open there is nothing to export and null is returned.
    public string? GetConfigSettingsJson() => _viewModel.Current == null ? null : JsonConvert.SerializeObject(_viewModel.Current.ToSettings());

    public void SetConfigSettingsJson(string? json)
    {
        try
        {
            // An empty or "null" JSON deserializes to null, which keeps the current settings;
            // malformed JSON throws JsonException, caught below, leaving settings, view and file
            // unchanged.
            _settings = JsonConvert.DeserializeObject<PastebinSettings>(json ?? string.Empty) ?? _settings;
            _viewModel.Current?.Load(_settings);
            // The save is started without waiting for it.
            _ = _settings.SaveAsync();
        }
        catch (JsonException)
        {
        }
    }

    public override UploadResult Upload(Stream stream, string fileName)
    {
        // A local copy keeps one settings object for both posts, even if an import replaces the
        // field while the upload runs.
        var settings = _settings;
        // The secrets are read on each upload, so a key typed in the view applies to the next
        // upload without reloading anything.
        var apiKey = SecretStore.Get(PastebinSettings.ApiKeyKey) ?? string.Empty;
        var password = SecretStore.Get(PastebinSettings.PasswordKey) ?? string.Empty;
        UploadResult result;
        try
        {
            // A user key is requested only when both user name and password are non-empty;
            // otherwise api_user_key is sent empty.
            var userKey = settings.Username.Length > 0 && password.Length > 0
                ? Post(settings, "api_login.php", ("api_dev_key", apiKey), ("api_user_name", settings.Username), ("api_user_password", password))
                : string.Empty;
            // The whole stream is read as the paste text.
            var url = Post(settings, "api_post.php", ("api_dev_key", apiKey), ("api_option", "paste"), ("api_paste_code", new StreamReader(stream).ReadToEnd()),
                ("api_paste_name", settings.Title), ("api_paste_format", settings.TextFormat), ("api_paste_private", settings.Exposure),
                ("api_paste_expire_date", settings.Expiration), ("api_user_key", userKey));
            // With RawUrl set, the part before the last slash is kept and /raw is inserted before
            // the paste key, so an answer ending in /Xy12 becomes …/raw/Xy12.
            var slash = url.LastIndexOf('/');
            result = new UploadResult { IsSuccess = true, URL = settings.RawUrl ? url[..slash] + "/raw" + url[slash..] : url, Response = url };
        }
        catch (Exception ex)
        {
            // Errors thrown by Post carry the status code and the API's answer, so these end up in
            // the response text.
            result = new UploadResult { Response = "Pastebin upload failed: " + ex.Message };
        }

        var viewModel = _viewModel.Current;
        // The view model is read before posting, so if no view is open the message is dropped.
        // Posting the assignment keeps the property change on the UI thread.
        Dispatcher.UIThread.Post(() => viewModel?.StatusMessage = result.IsSuccess ? "Uploaded: " + result.URL : result.Response);
        return result;
    }

    /// <summary>
    /// Posts the form to the API and returns the answer's text; the API answers errors with "Bad API request, ..." and status 200.
    /// </summary>
    private static string Post(PastebinSettings settings, string api, params (string Name, string Value)[] fields)
    {
        // Trimming the trailing slash gives the same <ServiceUrl>/api/<api> whether or not
        // ServiceUrl ends in /. Values are escaped with Uri.EscapeDataString, so & or = inside the
        // paste text cannot split a field.
        var request = new UnifiedHttpRequest(HttpMethod.Post, $"{settings.ServiceUrl.TrimEnd('/')}/api/{api}")
        {
            Content = new UnifiedStringContent(string.Join('&', fields.Select(field => field.Name + "=" + Uri.EscapeDataString(field.Value))), "application/x-www-form-urlencoded")
        };
        // Upload is synchronous, so the send blocks until the answer arrives.
        var response = UploaderHttpFactory.Instance.CreateClient(Constants.DefaultClientName).SendAsync(request).GetAwaiter().GetResult();
        // Trimming keeps a trailing newline out of the returned user key or URL.
        var text = response.ReadAsStringAsync().Result.Trim();
        // For example, status 200 with "Bad API request, invalid api_dev_key" still throws, with
        // the message "200 Bad API request, invalid api_dev_key".
        if ((int)response.StatusCode is < 200 or > 299 || text.StartsWith("Bad API request", StringComparison.OrdinalIgnoreCase))
        {
            throw new HttpRequestException($"{(int)response.StatusCode} {text}");
        }

        // For api_login.php this is the user key; for api_post.php it is the paste URL.
        return text;
    }
}
