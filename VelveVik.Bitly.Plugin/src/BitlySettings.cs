using ZalviDex.UploaderPluginSdk;

namespace VelveVik.Bitly.Plugin;

/// <summary>
/// The plugin's stored settings (Bitly.json); the client secret and the access token are in the secret store.
/// </summary>
public sealed class BitlySettings
{
    public const string Name = "Bitly";
    public const string ClientSecretKey = "Bitly.ClientSecret";
    public const string AccessTokenKey = "Bitly.AccessToken";

    /// <summary>
    /// The API address, not shown in the view; runs point it at the stand-in.
    /// </summary>
    public string ServiceUrl { get; set; } = "https://api-ssl.bitly.com";

    public string ClientId { get; set; } = string.Empty;

    /// <summary>
    /// The short links' domain; empty is bit.ly.
    /// </summary>
    public string Domain { get; set; } = string.Empty;

    public static BitlySettings Load() => PluginSettingsManager.Load<BitlySettings>(Name);

    public Task SaveAsync() => PluginSettingsManager.SaveAsync(Name, this);
}
