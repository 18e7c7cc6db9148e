namespace VelveVik.Dropbox.Plugin;

/// <summary>
/// The plugin's stored settings (Dropbox.json); the tokens and the client secret are in the secret store.
/// The three service addresses are not in the view; runs point them at the stand-in.
/// </summary>
public sealed record DropboxSettings
{
    public string ClientId { get; set; } = string.Empty;
    public string RedirectUri { get; set; } = "http://127.0.0.1:52475/oauth2/callback";
    public string UploadPath { get; set; } = "VelveVik/%y/%mo";
    public bool AutoCreateShareableLink { get; set; } = true;
    public bool UseDirectLink { get; set; }
    public string WebUrl { get; set; } = "https://www.dropbox.com";
    public string ApiUrl { get; set; } = "https://api.dropboxapi.com";
    public string ContentUrl { get; set; } = "https://content.dropboxapi.com";
}
