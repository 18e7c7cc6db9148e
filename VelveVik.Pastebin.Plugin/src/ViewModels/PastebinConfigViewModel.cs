/*
 * Holds the editable Pastebin settings for the config view and converts them to and from
 * PastebinSettings. The API key and the password bypass the settings object. They are read from
 * SecretStore when the view model is built and written back on every change. The other fields are
 * copied in by the constructor or by Load, and copied out by ToSettings. Stored codes are mapped
 * to combo box options.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZalviDex.Common;

namespace VelveVik.Pastebin.Plugin.ViewModels;

/// <summary>
/// A choice of a combo box: the label shown and the code sent to the API.
/// </summary>
public sealed record PastebinOption(string Label, string Code)
{
    /// <summary>
    /// Controls that display an item by its text show the label, not the record's default text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// The settings view's state: key, optional account and the paste options.
/// </summary>
public partial class PastebinConfigViewModel : ObservableObject
{
    /// <summary>
    /// This field is not shown in the view. It is carried from the settings through ToSettings, so
    /// an export and re-import keeps the service address.
    /// </summary>
    private string _serviceUrl;

    [ObservableProperty] private string _apiKey = SecretStore.Get(PastebinSettings.ApiKeyKey) ?? string.Empty;
    [ObservableProperty] private string _username;
    [ObservableProperty] private string _password = SecretStore.Get(PastebinSettings.PasswordKey) ?? string.Empty;
    [ObservableProperty] private string _title;
    [ObservableProperty] private string _textFormat;
    [ObservableProperty] private PastebinOption _exposure;
    [ObservableProperty] private PastebinOption _expiration;
    [ObservableProperty] private bool _rawUrl;
    [ObservableProperty] private string? _statusMessage;

    public PastebinConfigViewModel(PastebinSettings settings)
    {
        _serviceUrl = settings.ServiceUrl;
        _username = settings.Username;
        _title = settings.Title;
        _textFormat = settings.TextFormat;
        // A stored code with no matching option falls back to the first option: an exposure of "5"
        // shows Public, and an expiration of "3D" shows Never.
        _exposure = ExposureOptions.FirstOrDefault(option => option.Code == settings.Exposure) ?? ExposureOptions[0];
        _expiration = ExpirationOptions.FirstOrDefault(option => option.Code == settings.Expiration) ?? ExpirationOptions[0];
        _rawUrl = settings.RawUrl;
    }

    public IReadOnlyList<PastebinOption> ExposureOptions { get; } = new PastebinOption[] { new("Public", "0"), new("Unlisted", "1"), new("Private", "2") };

    public IReadOnlyList<PastebinOption> ExpirationOptions { get; } = new PastebinOption[]
    {
        new("Never", "N"), new("10 Minutes", "10M"), new("1 Hour", "1H"), new("1 Day", "1D"), new("1 Week", "1W"),
        new("2 Weeks", "2W"), new("1 Month", "1M"), new("6 Months", "6M"), new("1 Year", "1Y")
    };

    /// <summary>
    /// Shows the settings of an import.
    /// </summary>
    public void Load(PastebinSettings settings)
    {
        // A temporary instance reuses the constructor's code-to-option mapping. Assigning through
        // the properties then raises change notifications for the open view. ApiKey and Password
        // are left untouched, so an import never changes secrets.
        var loaded = new PastebinConfigViewModel(settings);
        (_serviceUrl, Username, Title, TextFormat, Exposure, Expiration, RawUrl) =
            (loaded._serviceUrl, loaded.Username, loaded.Title, loaded.TextFormat, loaded.Exposure, loaded.Expiration, loaded.RawUrl);
    }

    /// <summary>
    /// The secrets are left out, so exported JSON holds no key or password.
    /// </summary>
    public PastebinSettings ToSettings() => new()
    {
        ServiceUrl = _serviceUrl, Username = Username, Title = Title, TextFormat = TextFormat,
        Exposure = Exposure.Code, Expiration = Expiration.Code, RawUrl = RawUrl
    };

    /// <summary>
    /// Every change to the property rewrites the secrets file.
    /// </summary>
    partial void OnApiKeyChanged(string value) => SecretStore.Set(PastebinSettings.ApiKeyKey, value);

    partial void OnPasswordChanged(string value) => SecretStore.Set(PastebinSettings.PasswordKey, value);
}
