/*
 * Posts a text stream to the GitHub REST API as a new gist and returns the gist's page URL or its
 * file's raw URL. The settings are loaded once into _settings, replaced only by
 * SetConfigSettingsJson, and read by Upload through a local snapshot. The access token is never
 * part of those settings: Upload reads it from SecretStore on each call. Upload blocks on the HTTP
 * call and turns every failure into an UploadResult without IsSuccess instead of throwing.
 */
using System.Net.Http.Headers;
using Avalonia.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelveVik.GitHubGist.Plugin.ViewModels;
using VelveVik.GitHubGist.Plugin.Views;
using ZalviDex.Common;
using ZalviDex.Common.UnifiedHttp;
using ZalviDex.Uploaders.PluginSdk;
using ZalviDex.Uploaders.PluginSdk.Platform;

namespace VelveVik.GitHubGist.Plugin;

/// <summary>
/// Uploads a text as a gist with the logged-in account's token; the result is the gist's page or raw URL.
/// </summary>
[UploaderProvider("GitHub Gist", UploaderCategory.Text, FileFormats = new[] { FileFormat.Text }, PluginName = "GitHub Gist Uploader")]
public sealed class GitHubGistUploader : Uploader, IUploaderConfigView, IUploaderConfigSettings
{
    private GitHubGistSettings _settings = GitHubGistSettings.Load();
    private readonly SharedConfigViewModel<GitHubGistConfigViewModel> _viewModel = new();

    /// <summary>
    /// Every open view of the uploader shows one view model, dropped when its last view closes; an import shows its
    /// settings in it.
    /// </summary>
    public Control CreateConfigView() => _viewModel.Show(new GitHubGistConfigView(), () => new GitHubGistConfigViewModel(_settings));

    // Returns null while no settings view is open, because only the shared view model's current
    // values are exported.
    public string? GetConfigSettingsJson() => _viewModel.Current == null ? null : JsonConvert.SerializeObject(_viewModel.Current.ToSettings());

    public void SetConfigSettingsJson(string? json)
    {
        try
        {
            // A null json is passed on as an empty string, and a null result keeps the current
            // settings. Malformed JSON throws JsonException before the assignment, so the catch
            // below leaves _settings unchanged.
            _settings = JsonConvert.DeserializeObject<GitHubGistSettings>(json ?? string.Empty) ?? _settings;
            _viewModel.Current?.Load(_settings);
            // The save is started but not awaited, so the method returns before it finishes.
            _ = _settings.SaveAsync();
        }
        catch (JsonException)
        {
        }
    }

    public override UploadResult Upload(Stream stream, string fileName)
    {
        // A local copy keeps the whole request on one settings object even if
        // SetConfigSettingsJson swaps _settings during the upload.
        var settings = _settings;
        var body = new { description = fileName, @public = settings.IsPublic, files = new Dictionary<string, object> { [fileName] = new { content = new StreamReader(stream).ReadToEnd() } } };
        var request = new UnifiedHttpRequest(HttpMethod.Post, settings.GetApiUrl() + "/gists")
        {
            Content = new UnifiedStringContent(JsonConvert.SerializeObject(body), "application/json")
        };
        request.Headers.Accept.Add(new("application/vnd.github+json"));
        // Without a stored token the header carries an empty bearer value, and the server's
        // rejection comes back through the status check below.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SecretStore.Get(GitHubGistSettings.AccessTokenKey) ?? string.Empty);
        request.Headers.Add("User-Agent", "ZalviDex");
        try
        {
            var response = UploaderHttpFactory.Instance.CreateClient(Constants.DefaultClientName).SendAsync(request).GetAwaiter().GetResult();
            var text = response.ReadAsStringAsync().Result;
            // Any status outside 200-299 becomes a failed result that carries the status code and
            // the response body.
            if ((int)response.StatusCode is < 200 or > 299)
            {
                return new UploadResult { Response = $"GitHub Gist upload failed: {(int)response.StatusCode} {text}" };
            }

            var gist = JObject.Parse(text);
            // If the raw_url or html_url node is missing, url is null. The result still has
            // IsSuccess set, with an empty URL and the full response text.
            var url = settings.UseRawUrl ? gist["files"]?[fileName]?["raw_url"] : gist["html_url"];
            return new UploadResult { IsSuccess = true, URL = (string?)url ?? string.Empty, Response = text };
        }
        catch (Exception ex)
        {
            // Network errors and JSON parse errors from JObject.Parse both end up here.
            return new UploadResult { Response = "GitHub Gist upload failed: " + ex.Message };
        }
    }
}
