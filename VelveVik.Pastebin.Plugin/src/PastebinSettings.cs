using ZalviDex.UploaderPluginSdk;

namespace VelveVik.Pastebin.Plugin;

/// <summary>
/// The plugin's stored settings (Pastebin.json); the API key and the password are in the secret store.
/// </summary>
public sealed class PastebinSettings
{
    public const string Name = "Pastebin";
    public const string ApiKeyKey = "Pastebin.ApiKey";
    public const string PasswordKey = "Pastebin.Password";

    /// <summary>
    /// The service address, not shown in the view; runs point it at the stand-in.
    /// </summary>
    public string ServiceUrl { get; set; } = "https://pastebin.com";

    public string Username { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string TextFormat { get; set; } = "text";

    /// <summary>
    /// api_paste_private: 0 public, 1 unlisted, 2 private.
    /// </summary>
    public string Exposure { get; set; } = "0";

    /// <summary>
    /// api_paste_expire_date: N (never), 10M, 1H, 1D, 1W, 2W, 1M, 6M, 1Y.
    /// </summary>
    public string Expiration { get; set; } = "N";

    public bool RawUrl { get; set; }

    public static PastebinSettings Load() => PluginSettingsManager.Load<PastebinSettings>(Name);

    public Task SaveAsync() => PluginSettingsManager.SaveAsync(Name, this);
}
