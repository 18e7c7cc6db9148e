namespace VelveVik.Immich.Plugin.Settings;

/// <summary>
/// Turns a server address, with or without its /api suffix, into the server root with a trailing
/// slash, for example "https://photos.example.com/api" into "https://photos.example.com/".
/// </summary>
public static class ImmichServerUrlNormalizer
{
    public static bool TryNormalize(string? url, out string normalized)
    {
        normalized = string.Empty;
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        var path = uri.AbsolutePath.TrimEnd('/');
        if (path.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
        {
            path = path[..^4];
        }

        normalized = $"{uri.Scheme}://{uri.Authority}{path}/";
        return true;
    }

    /// <summary>
    /// The normalised URL, or an empty string when the input is not an http(s) address.
    /// </summary>
    public static string Normalize(string? url) => TryNormalize(url, out var normalized) ? normalized : string.Empty;
}
