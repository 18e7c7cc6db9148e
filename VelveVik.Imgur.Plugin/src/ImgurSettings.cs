namespace VelveVik.Imgur.Plugin;

/// <summary>
/// The plugin's stored settings (Imgur.json); the user's tokens are in the secret store.
/// The service addresses are not in the view; runs point them at the stand-in.
/// </summary>
public sealed record ImgurSettings
{
    public string ClientId { get; set; } = string.Empty;

    /// <summary>
    /// 0 anonymous, 1 user account.
    /// </summary>
    public int AccountType { get; set; }

    public bool UploadToSelectedAlbum { get; set; }
    public string? SelectedAlbumId { get; set; }

    /// <summary>
    /// Index into the thumbnail suffixes s, b, t, m, l, h.
    /// </summary>
    public int ThumbnailType { get; set; }

    public bool UseDirectLink { get; set; } = true;
    public bool UseGifv { get; set; }
    public string ApiUrl { get; set; } = "https://api.imgur.com";
    public string WebUrl { get; set; } = "https://imgur.com";
}
