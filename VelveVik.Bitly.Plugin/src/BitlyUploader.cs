/*
 * Shortens a URL by posting the long URL and a domain as JSON to the service's "/v4/shorten"
 * route, with the access token from the secret store as a bearer token, and returns the answer's
 * "link" as the result. Settings are read from the stored file once, then replaced as a whole by
 * an import, which also shows them in any open view model and saves them. Export serializes the
 * open view model's settings, so with no view open it yields null. After every shortening the
 * outcome is posted to the UI thread as the open view model's status message.
 */
using System.Net.Http.Headers;
using Avalonia.Controls;
using Avalonia.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelveVik.Bitly.Plugin.ViewModels;
using VelveVik.Bitly.Plugin.Views;
using ZalviDex.Common;
using ZalviDex.Common.UnifiedHttp;
using ZalviDex.Uploaders.PluginSdk;
using ZalviDex.Uploaders.PluginSdk.Platform;

namespace VelveVik.Bitly.Plugin;

/// <summary>
/// Shortens a URL with the Bitly API and the stored access token.
/// </summary>
[UploaderProvider("Bitly", UploaderCategory.UrlShortener, PluginName = "Bitly URL Shortener")]
public sealed class BitlyUploader : URLShortener, IUploaderConfigView, IUploaderConfigSettings
{
    /// <summary>
    /// Replaced, never mutated, by an import; ShortenURL copies the reference first so one call
    /// sees a single settings object.
    /// </summary>
    private BitlySettings _settings = BitlySettings.Load();
    private readonly SharedConfigViewModel<BitlyConfigViewModel> _viewModel = new();

    /// <summary>
    /// Every open view of the uploader shows one view model, dropped when its last view closes; an import shows its
    /// settings in it.
    /// </summary>
    public Control CreateConfigView() => _viewModel.Show(new BitlyConfigView(), () => new BitlyConfigViewModel(_settings));

    public string? GetConfigSettingsJson() => _viewModel.Current == null ? null : JsonConvert.SerializeObject(_viewModel.Current.ToSettings());

    public void SetConfigSettingsJson(string? json)
    {
        try
        {
            // A null json becomes an empty string, which Newtonsoft deserializes to null, so the
            // current settings stay. Malformed JSON throws JsonException before anything changes,
            // and the catch below leaves settings and view as they were.
            _settings = JsonConvert.DeserializeObject<BitlySettings>(json ?? string.Empty) ?? _settings;
            _viewModel.Current?.Load(_settings);
            // The save task is started but not awaited.
            _ = _settings.SaveAsync();
        }
        catch (JsonException)
        {
        }
    }

    public override UploadResult ShortenURL(string url)
    {
        var settings = _settings;
        // A blank domain is sent as "bit.ly"; any other is trimmed, so " j.mp " goes out as
        // "j.mp".
        var body = new { long_url = url, domain = string.IsNullOrWhiteSpace(settings.Domain) ? "bit.ly" : settings.Domain.Trim() };
        // Trimming a trailing slash keeps a service address ending in "/" from producing
        // "//v4/shorten".
        var request = new UnifiedHttpRequest(HttpMethod.Post, settings.ServiceUrl.TrimEnd('/') + "/v4/shorten")
        {
            Content = new UnifiedStringContent(JsonConvert.SerializeObject(body), "application/json")
        };
        // With no stored token the request still goes out, with an empty bearer value.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SecretStore.Get(BitlySettings.AccessTokenKey) ?? string.Empty);
        UploadResult result;
        try
        {
            var response = UploaderHttpFactory.Instance.CreateClient(Constants.DefaultClientName).SendAsync(request).GetAwaiter().GetResult();
            var text = response.ReadAsStringAsync().Result;
            // Any status outside 200–299 gives a failed result holding the code and body. On
            // success the "link" field becomes the URL, or an empty string if it is absent; a body
            // that is not JSON makes JObject.Parse throw into the catch below.
            result = (int)response.StatusCode is < 200 or > 299
                ? new UploadResult { Response = $"Bitly shortening failed: {(int)response.StatusCode} {text}" }
                : new UploadResult { IsSuccess = true, URL = (string?)JObject.Parse(text)["link"] ?? string.Empty, Response = text };
        }
        catch (Exception ex)
        {
            // Network and parse errors alike end here, so ShortenURL returns a failed result
            // instead of throwing.
            result = new UploadResult { Response = "Bitly shortening failed: " + ex.Message };
        }

        // The view model is captured before posting; with no open view the null-conditional
        // assignment does nothing.
        var viewModel = _viewModel.Current;
        Dispatcher.UIThread.Post(() => viewModel?.StatusMessage = result.IsSuccess ? "Shortened: " + result.URL : result.Response);
        return result;
    }
}
