/*
 * Talks to an Immich server for the settings window, using the values typed into the window. It
 * can test a connection, create an API key and list albums. ConnectAsync decides the token: it
 * uses the API key, or in login mode the session token from a new password login. That token goes
 * into ImmichHttpClient's ApiKey setting in both cases. No client or session is cached, so each
 * public call connects again. TestConnectionAsync gathers user, feature, version and config data
 * into one ImmichConnectionResult, which the window reads.
 */
using VelveVik.Immich.Plugin.Settings;

namespace VelveVik.Immich.Plugin.Http;

/// <summary>
/// The settings window's calls to the server, made with the window's values rather than the
/// stored settings. In account-login mode each call signs in first and uses the session token.
/// </summary>
internal sealed class ImmichConnectionClient
{
    /// <summary>
    /// What the uploader needs: upload and duplicate check, read and fill albums, share links,
    /// and read its own key and user for the connection test.
    /// </summary>
    internal static readonly string[] UploaderPermissions =
    {
        "asset.upload", "asset.read", "album.create", "album.read", "album.update",
        "albumAsset.create", "sharedLink.create", "apiKey.read", "user.read", "asset.view", "asset.download", "asset.delete", "album.delete"
    };

    /// <summary>
    /// Captured once per window state. A changed field in the window needs a new instance.
    /// </summary>
    private readonly string _serverUrl;
    private readonly bool _usesApiKey;
    private readonly string? _apiKey;
    private readonly string? _email;
    private readonly string? _password;

    public ImmichConnectionClient(string serverUrl, bool usesApiKey, string? apiKey, string? email, string? password)
    {
        _serverUrl = serverUrl;
        _usesApiKey = usesApiKey;
        _apiKey = apiKey;
        _email = email;
        _password = password;
    }

    /// <summary>
    /// User, features, version and config are all fetched before the user check. Even a failed test
    /// therefore reports what the server said about itself.
    /// </summary>
    public async Task<ImmichConnectionResult> TestConnectionAsync()
    {
        var client = await ConnectAsync().ConfigureAwait(false);
        var user = await client.GetCurrentUserAsync().ConfigureAwait(false);
        var features = await client.GetServerFeaturesAsync().ConfigureAwait(false);
        var version = await client.GetServerVersionAsync().ConfigureAwait(false);
        var config = await client.GetServerConfigAsync().ConfigureAwait(false);
        var result = new ImmichConnectionResult
        {
            IsConnected = user != null,
            UserId = user?.Id,
            UserName = user?.Name,
            UserEmail = user?.Email,
            ServerVersion = version == null ? null : $"{version.Major}.{version.Minor}.{version.Patch}",
            ExternalDomain = config?.ExternalDomain,
            PasswordLoginEnabled = features?.PasswordLogin ?? false,
            OAuthEnabled = features?.OAuth ?? false,
            SearchEnabled = features?.Search ?? false,
            DuplicateDetectionEnabled = features?.DuplicateDetection ?? false,
            SidecarSupported = features?.Sidecar ?? false,
        };
        // Has to run after the object initializer, because the summary reads the feature flags it
        // has just set.
        result.CapabilitiesSummary = BuildCapabilitiesSummary(result);

        // With no user, IsConnected stays false, and albums and the key name are not fetched.
        if (user == null)
        {
            result.Message = "The server returned no user for these credentials.";
            return result;
        }

        // Reuses the same client, so in login mode a test signs in only once.
        result.AvailableAlbums = await GetAlbumsAsync(client).ConfigureAwait(false);
        if (_usesApiKey)
        {
            // The key name is looked up only in API key mode; a null key leaves the quotes empty.
            var key = await client.GetCurrentApiKeyAsync().ConfigureAwait(false);
            result.Message = $"Connected as {user.Name} with the API key '{key?.Name}'.";
        }
        else
        {
            result.Message = $"Connected as {user.Name} through account login.";
        }

        return result;
    }

    /// <summary>
    /// Signs in with e-mail and password and creates an API key with the uploader's permissions;
    /// returns its secret.
    /// </summary>
    public async Task<string> CreateApiKeyAsync(string keyName)
    {
        // Always logs in with e-mail and password, even when the window is in API key mode. The
        // session token is passed to CreateApiKeyAsync directly, so this client needs no key of
        // its own.
        var client = new ImmichHttpClient(new ImmichUploaderSettings { ServerUrl = _serverUrl });
        var login = await client.LoginWithPasswordAsync(_serverUrl, _email ?? string.Empty, _password ?? string.Empty).ConfigureAwait(false);
        var key = await client.CreateApiKeyAsync(_serverUrl, keyName, UploaderPermissions, login.AccessToken).ConfigureAwait(false);
        return key.Secret;
    }

    public async Task<IReadOnlyList<(Guid Id, string Name)>> GetAlbumsAsync()
    {
        // Connects again, which in login mode means another password login.
        return await GetAlbumsAsync(await ConnectAsync().ConfigureAwait(false)).ConfigureAwait(false);
    }

    private static async Task<IReadOnlyList<(Guid Id, string Name)>> GetAlbumsAsync(ImmichHttpClient client)
    {
        // A null album response is treated as an empty list.
        var albums = await client.GetAlbumsAsync().ConfigureAwait(false) ?? Array.Empty<ImmichAlbumResponse>();
        // Sorted by name, ignoring case: "beach", "Alps" and "city" come out as Alps, beach, city.
        return albums.Select(album => (album.Id, album.AlbumName)).OrderBy(album => album.AlbumName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private async Task<ImmichHttpClient> ConnectAsync()
    {
        // Starts from the API key. In login mode the session token replaces it and is passed on in
        // the same ApiKey slot.
        var token = _apiKey;
        if (!_usesApiKey)
        {
            var login = new ImmichHttpClient(new ImmichUploaderSettings { ServerUrl = _serverUrl });
            // A missing e-mail or password is sent as an empty string, which leaves the refusal to
            // the server.
            token = (await login.LoginWithPasswordAsync(_serverUrl, _email ?? string.Empty, _password ?? string.Empty).ConfigureAwait(false)).AccessToken;
        }

        return new ImmichHttpClient(new ImmichUploaderSettings { ServerUrl = _serverUrl, ApiKey = token });
    }

    private static string BuildCapabilitiesSummary(ImmichConnectionResult result)
    {
        // If only password login and search are on, the summary reads "Supports password login,
        // search.".
        var flags = new (bool On, string Name)[]
        {
            (result.PasswordLoginEnabled, "password login"),
            (result.OAuthEnabled, "OAuth"),
            (result.SearchEnabled, "search"),
            (result.DuplicateDetectionEnabled, "duplicate detection"),
            (result.SidecarSupported, "sidecar files"),
        }.Where(flag => flag.On).Select(flag => flag.Name).ToList();
        return flags.Count == 0 ? "The server reports no optional capabilities." : "Supports " + string.Join(", ", flags) + ".";
    }
}

/// <summary>
/// The outcome of a connection test. AvailableAlbums defaults to an empty list, so readers need no
/// null check when the test stops early.
/// </summary>
internal sealed class ImmichConnectionResult
{
    public string Message { get; set; } = string.Empty;
    public string CapabilitiesSummary { get; set; } = string.Empty;
    public bool IsConnected { get; set; }
    public string? UserId { get; set; }
    public string? UserName { get; set; }
    public string? UserEmail { get; set; }
    public string? ServerVersion { get; set; }
    public string? ExternalDomain { get; set; }
    public bool PasswordLoginEnabled { get; set; }
    public bool OAuthEnabled { get; set; }
    public bool SearchEnabled { get; set; }
    public bool DuplicateDetectionEnabled { get; set; }
    public bool SidecarSupported { get; set; }
    public IReadOnlyList<(Guid Id, string Name)> AvailableAlbums { get; set; } = Array.Empty<(Guid, string)>();
}
