/*
 * Holds the Bitly settings view's editable state, seeded from a BitlySettings and from the secret
 * store. Client ID and domain go back to the file through ToSettings, while the client secret and
 * access token never enter BitlySettings and are written to the secret store on every change. The
 * service address is not editable here but is kept so ToSettings carries it through unchanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZalviDex.Common;

namespace VelveVik.Bitly.Plugin.ViewModels;

/// <summary>
/// The settings view's state: the OAuth app, the access token and the short links' domain.
/// </summary>
public partial class BitlyConfigViewModel : ObservableObject
{
    private string _serviceUrl;

    [ObservableProperty] private string _clientId;
    /// <summary>
    /// Both secret initializers read the store when the view model is created, so a view shows the
    /// secrets stored at that moment.
    /// </summary>
    [ObservableProperty] private string _clientSecret = SecretStore.Get(BitlySettings.ClientSecretKey) ?? string.Empty;
    [ObservableProperty] private string _domain;
    [ObservableProperty] private string _accessToken = SecretStore.Get(BitlySettings.AccessTokenKey) ?? string.Empty;
    [ObservableProperty] private string? _statusMessage;

    public BitlyConfigViewModel(BitlySettings settings)
    {
        _serviceUrl = settings.ServiceUrl;
        _clientId = settings.ClientId;
        _domain = settings.Domain;
    }

    /// <summary>
    /// Shows the settings of an import.
    /// </summary>
    public void Load(BitlySettings settings) => (_serviceUrl, ClientId, Domain) = (settings.ServiceUrl, settings.ClientId, settings.Domain);

    /// <summary>
    /// Builds a new object on each call, so a caller cannot change the view model's state through
    /// it.
    /// </summary>
    public BitlySettings ToSettings() => new() { ServiceUrl = _serviceUrl, ClientId = ClientId, Domain = Domain };

    /// <summary>
    /// Runs on every edit; an empty value is stored as an empty string rather than removed.
    /// </summary>
    partial void OnClientSecretChanged(string value) => SecretStore.Set(BitlySettings.ClientSecretKey, value);

    partial void OnAccessTokenChanged(string value) => SecretStore.Set(BitlySettings.AccessTokenKey, value);
}
