/*
 * Wraps the Immich server's REST API for the uploader. Each public method builds a
 * UnifiedHttpRequest for one endpoint. The private helpers add authentication, send the request
 * through a client taken from UploaderHttpFactory, and turn the JSON reply into a response model.
 * URLs are the server base plus "/api/" plus the endpoint path. Most calls read the base URL and
 * API key from the shared ImmichUploaderSettings each time a request is built, while login and API
 * key creation take the server URL as an argument. Non-2xx replies become ImmichApiException,
 * except where a method maps 404, 401 and 403 to null or catches errors and returns null.
 */
using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using VelveVik.Immich.Plugin.Settings;
using ZalviDex.Common;
using ZalviDex.Common.UnifiedHttp;

namespace VelveVik.Immich.Plugin.Http;

/// <summary>
/// Immich API HTTP client adapter using the ZalviDex unified HTTP seam.
/// </summary>
internal sealed class ImmichHttpClient
{
    /// <summary>
    /// Shared with the caller. ServerUrl and ApiKey are read each time a request is built and
    /// DeviceId is sent with uploads, so changes to these settings apply from the next call.
    /// </summary>
    private readonly ImmichUploaderSettings _settings;
    /// <summary>
    /// Upload time allowed per MiB of payload, which is also the floor for small payloads; see
    /// CalculateUploadTimeout.
    /// </summary>
    private static readonly TimeSpan MinimumTimeoutPerMegabyte = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Fixed time added on top of the size-based upload estimate.
    /// </summary>
    private static readonly TimeSpan RequestTimeoutBuffer = TimeSpan.FromMinutes(1);

    public ImmichHttpClient(ImmichUploaderSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Exchanges an email and password for an access token at auth/login. The server URL is passed
    /// in and no settings-based auth headers are added, so this works before any API key exists. A
    /// non-2xx reply throws ImmichApiException, and so does a body that reads as null.
    /// </summary>
    public async Task<ImmichLoginResponse> LoginWithPasswordAsync(string serverUrl, string email, string password)
    {
        var request = new UnifiedHttpRequest(HttpMethod.Post, GetFullUrl(serverUrl, "auth/login"))
        {
            Content = new UnifiedStringContent(JsonConvert.SerializeObject(new
            {
                email,
                password
            }), "application/json")
        };

        request.Headers.Accept = new[] { new MediaTypeWithQualityHeaderValue("application/json") };
        return await SendJsonAsync<ImmichLoginResponse>(request).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates an API key with the given name and permissions and returns the reply holding its
    /// secret. The bearer header is set only when accessToken is not blank, for example the token
    /// from LoginWithPasswordAsync; the settings' API key is never attached here.
    /// </summary>
    public async Task<ImmichApiKeyCreateResponse> CreateApiKeyAsync(string serverUrl, string name, string[] permissions, string? accessToken = null)
    {
        var request = new UnifiedHttpRequest(HttpMethod.Post, GetFullUrl(serverUrl, "api-keys"))
        {
            Content = new UnifiedStringContent(JsonConvert.SerializeObject(new
            {
                name,
                permissions
            }), "application/json")
        };

        request.Headers.Accept = new[] { new MediaTypeWithQualityHeaderValue("application/json") };
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        return await SendJsonAsync<ImmichApiKeyCreateResponse>(request).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the API key the current settings authenticate with, or null when the server answers
    /// 404, 401 or 403, so a rejected key reads as no result rather than as an exception.
    /// </summary>
    public async Task<ImmichApiKeyResponse?> GetCurrentApiKeyAsync()
    {
        var request = CreateRequest(HttpMethod.Get, "api-keys/me");
        request.Headers.Accept = new[] { new MediaTypeWithQualityHeaderValue("application/json") };
        return await SendOptionalJsonAsync<ImmichApiKeyResponse>(request).ConfigureAwait(false);
    }

    /// <summary>
    /// Like the other server and user getters below, this yields null on 404, 401 or 403 and throws
    /// ImmichApiException on any other non-2xx reply.
    /// </summary>
    public async Task<ImmichServerConfigResponse?> GetServerConfigAsync()
    {
        var request = CreateRequest(HttpMethod.Get, "server/config");
        request.Headers.Accept = new[] { new MediaTypeWithQualityHeaderValue("application/json") };
        return await SendOptionalJsonAsync<ImmichServerConfigResponse>(request).ConfigureAwait(false);
    }

    public async Task<ImmichServerFeaturesResponse?> GetServerFeaturesAsync()
    {
        var request = CreateRequest(HttpMethod.Get, "server/features");
        request.Headers.Accept = new[] { new MediaTypeWithQualityHeaderValue("application/json") };
        return await SendOptionalJsonAsync<ImmichServerFeaturesResponse>(request).ConfigureAwait(false);
    }

    public async Task<ImmichServerVersionResponse?> GetServerVersionAsync()
    {
        var request = CreateRequest(HttpMethod.Get, "server/version");
        request.Headers.Accept = new[] { new MediaTypeWithQualityHeaderValue("application/json") };
        return await SendOptionalJsonAsync<ImmichServerVersionResponse>(request).ConfigureAwait(false);
    }

    public async Task<ImmichServerAboutResponse?> GetServerAboutAsync()
    {
        var request = CreateRequest(HttpMethod.Get, "server/about");
        request.Headers.Accept = new[] { new MediaTypeWithQualityHeaderValue("application/json") };
        return await SendOptionalJsonAsync<ImmichServerAboutResponse>(request).ConfigureAwait(false);
    }

    public async Task<ImmichUserResponse?> GetCurrentUserAsync()
    {
        var request = CreateRequest(HttpMethod.Get, "users/me");
        request.Headers.Accept = new[] { new MediaTypeWithQualityHeaderValue("application/json") };
        return await SendOptionalJsonAsync<ImmichUserResponse>(request).ConfigureAwait(false);
    }

    /// <summary>
    /// Get all albums
    /// </summary>
    public async Task<ImmichAlbumResponse[]?> GetAlbumsAsync()
    {
        var request = CreateRequest(HttpMethod.Get, "albums");
        request.Headers.Accept = new[] { new MediaTypeWithQualityHeaderValue("application/json") };
        // A null result (404, 401, 403 or a body that reads as null) becomes an empty array, so
        // despite the nullable return type this method never yields null.
        return await SendOptionalJsonAsync<ImmichAlbumResponse[]>(request).ConfigureAwait(false) ?? Array.Empty<ImmichAlbumResponse>();
    }

    /// <summary>
    /// Get album by name, or null if not exists
    /// </summary>
    public async Task<ImmichAlbumResponse?> GetAlbumAsync(string albumName)
    {
        // The name is percent-escaped so spaces, ampersands and similar characters stay inside the
        // albumName query value; for example "My Album" becomes "My%20Album".
        var encodedName = Uri.EscapeDataString(albumName);
        var request = CreateRequest(HttpMethod.Get, $"albums?albumName={encodedName}");
        request.Headers.Accept = new[] { new MediaTypeWithQualityHeaderValue("application/json") };
        var results = await SendOptionalJsonAsync<ImmichAlbumResponse[]>(request).ConfigureAwait(false);
        // Only the first album of the reply is used; both a null reply and an empty array give
        // null.
        return results?.Length > 0 ? results[0] : null;
    }

    /// <summary>
    /// Get album details by ID
    /// </summary>
    public async Task<ImmichAlbumResponse> GetAlbumInfoAsync(Guid albumId)
    {
        var request = CreateRequest(HttpMethod.Get, $"albums/{albumId}");
        request.Headers.Accept = new[] { new MediaTypeWithQualityHeaderValue("application/json") };
        // Unlike GetAlbumAsync, this throws ImmichApiException on any non-2xx reply, including 404
        // for an unknown ID.
        return await SendJsonAsync<ImmichAlbumResponse>(request).ConfigureAwait(false);
    }

    /// <summary>
    /// Create a new album
    /// </summary>
    public async Task<ImmichAlbumResponse?> CreateAlbumAsync(string albumName, string[]? assetIds = null)
    {
        // assetIds may be null. The uploader passes the just-uploaded asset so that it is in the
        // album from the start.
        var body = new ImmichCreateAlbumBody { albumName = albumName, assetIds = assetIds };
        return await PostJsonAsync<ImmichAlbumResponse>("albums", body).ConfigureAwait(false);
    }

    /// <summary>
    /// Set album thumbnail
    /// </summary>
    public async Task SetAlbumThumbnailAsync(Guid albumId, string assetId)
    {
        // Sent as a PUT with no body; a non-2xx reply throws ImmichApiException from SendAsync.
        var encodedAlbumId = Uri.EscapeDataString(albumId.ToString());
        var encodedAssetId = Uri.EscapeDataString(assetId);
        await PutAsyncRaw($"albums/{encodedAlbumId}/assets/{encodedAssetId}/thumbnail", null).ConfigureAwait(false);
    }

    /// <summary>
    /// Add assets to album
    /// </summary>
    public async Task AddAssetsToAlbumAsync(Guid albumId, string[] assetIds)
    {
        // The IDs go in the JSON body of the PUT, and the album ID is escaped into the path.
        var body = new ImmichBulkIdsModel { Ids = assetIds };
        var encodedAlbumId = Uri.EscapeDataString(albumId.ToString());
        await PutAsyncRaw($"albums/{encodedAlbumId}/assets", body).ConfigureAwait(false);
    }

    /// <summary>
    /// Get all assets in an album, page by page
    /// </summary>
    public async Task<ImmichAssetResponse[]> GetAllAlbumAssetsAsync(string albumName)
    {
        // Pages through search/metadata filtered to one album name. The first request sends page
        // as null, and each reply's nextPage is sent back as the next page. The loop stops when a
        // reply has no nextPage or no assets object; a null reply ends it after adding nothing.
        var allAssets = new List<ImmichAssetResponse>();
        ImmichMetadataSearchSchema? nextPage = null;

        do
        {
            var searchResponse = await PostJsonAsync<ImmichSearchResponse>("search/metadata", new
            {
                albumNames = new[] { albumName },
                page = nextPage?.nextPage
            }).ConfigureAwait(false);

            if (searchResponse?.assets?.items != null)
            {
                allAssets.AddRange(searchResponse.assets.items);
            }

            // The whole assets object is kept so that both the loop condition and the next request
            // can read its nextPage.
            nextPage = searchResponse?.assets;
        } while (nextPage?.nextPage != null);

        return allAssets.ToArray();
    }

    /// <summary>
    /// One page of the assets, of one album when a name is given, whose file name contains the search text.
    /// </summary>
    public async Task<ImmichMetadataSearchSchema?> SearchAssetsAsync(string? albumName, string? fileName, string? page, int size)
    {
        // A null album name and a blank file name are sent as JSON null rather than as filter
        // values. page and size are passed through as given.
        var response = await PostJsonAsync<ImmichSearchResponse>("search/metadata", new
        {
            albumNames = albumName == null ? null : new[] { albumName },
            originalFileName = string.IsNullOrWhiteSpace(fileName) ? null : fileName,
            page,
            size
        }).ConfigureAwait(false);
        // Returns only the assets part of the reply, which holds the items and the nextPage value
        // for a following call.
        return response?.assets;
    }

    /// <summary>
    /// The body of a GET, such as an asset's thumbnail or original file.
    /// </summary>
    public async Task<byte[]> GetBytesAsync(string path)
    {
        // The path is relative to the /api/ base. A non-2xx reply throws before any bytes are
        // read.
        var response = await SendAsync(CreateRequest(HttpMethod.Get, path)).ConfigureAwait(false);
        return await response.ReadAsByteArrayAsync().ConfigureAwait(false);
    }

    public async Task DeleteAssetsAsync(string[] ids)
    {
        // The IDs are sent in the body of a DELETE request with force set to true.
        await SendAsync(CreateJsonRequest(HttpMethod.Delete, "assets", new { ids, force = true })).ConfigureAwait(false);
    }

    public async Task DeleteAlbumAsync(string id)
    {
        // The album ID is escaped into the path; a non-2xx reply throws ImmichApiException.
        await SendAsync(CreateRequest(HttpMethod.Delete, $"albums/{Uri.EscapeDataString(id)}")).ConfigureAwait(false);
    }

    /// <summary>
    /// Bulk check if asset exists
    /// </summary>
    public async Task<ImmichBulkUploadCheckItemResponse?> CheckBulkUploadAsync(ImmichBulkUploadCheck.ImmichBulkUploadCheckItem key)
    {
        // Checks one item by wrapping it in a one-element assets array for the bulk endpoint, then
        // returns the first result.
        var body = new { assets = new[] { key } };
        var request = CreateJsonRequest(HttpMethod.Post, "assets/bulk-upload-check", body);

        // Any failure is logged and turned into null, including the ImmichApiException that
        // SendAsync throws on a non-2xx reply, so a failed check looks the same as a check with no
        // result. A 2xx reply other than 200 also yields null.
        try
        {
            var response = await SendAsync(request).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var result = await response.ReadAsJsonAsync<ImmichBulkUploadCheckResponse>().ConfigureAwait(false);
                return result?.Results?.FirstOrDefault();
            }
        }
        catch (Exception ex)
        {
            DebugHelper.WriteLine($"Immich CheckBulkUpload Error: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Bulk check assets existence (Bulk Version)
    /// </summary>
    public async Task<ImmichBulkUploadCheckResponse?> BulkUploadCheckAsync(ImmichBulkUploadCheck.ImmichBulkUploadCheckItem[] keys)
    {
        // Sends all items in one request. Unlike CheckBulkUploadAsync, errors propagate as
        // ImmichApiException.
        var body = new { assets = keys };
        return await PostJsonAsync<ImmichBulkUploadCheckResponse>("assets/bulk-upload-check", body).ConfigureAwait(false);
    }

    /// <summary>
    /// Upload asset with multipart form-data
    /// </summary>
    public async Task<ImmichAssetUploadResponse> UploadAssetAsync(Stream fileStream, string fileName, string mimeType,
        string sha1Hash, DateTimeOffset? fileCreatedAt = null, DateTimeOffset? fileModifiedAt = null,
        string? sidecarFileName = null, Stream? sidecarStream = null)
    {
        // Builds the multipart body. The file part is named assetData and carries the given file
        // name and MIME type.
        var content = new UnifiedMultipartFormDataContent();
        // Missing creation and modification times both default to the same current UTC instant.
        var now = DateTimeOffset.UtcNow;
        var createdAt = fileCreatedAt ?? now;
        var modifiedAt = fileModifiedAt ?? now;

        // Rewinds the file so all of it is sent even if it was read before, for example by the
        // SHA-1 hash; this also lets CalculateUploadTimeout measure the full length.
        fileStream.Position = 0;
        // Timestamps are converted to UTC and sent in round-trip ("o") format.
        content.Add(new UnifiedStringContent(createdAt.UtcDateTime.ToString("o"), null), "fileCreatedAt");
        content.Add(new UnifiedStringContent(modifiedAt.UtcDateTime.ToString("o"), null), "fileModifiedAt");
        // The SHA-1 hex string goes into two fields, assetChecksum and checksum; the second is
        // labelled application/json.
        content.Add(new UnifiedStringContent(sha1Hash, null), "assetChecksum");
        content.Add(new UnifiedStringContent(sha1Hash, "application/json"), "checksum");
        // The settings' DeviceId fills both deviceAssetId and deviceId.
        content.Add(new UnifiedStringContent(_settings.DeviceId, null), "deviceAssetId");
        content.Add(new UnifiedStringContent(_settings.DeviceId, null), "deviceId");
        content.Add(new UnifiedStringContent("false", null), "isFavorite");

        content.Add(new UnifiedStreamContent(fileStream, mimeType), "assetData", fileName);

        // The sidecar part is added only when both its stream and its file name are given; it is
        // rewound and sent as application/xml.
        if (sidecarStream != null && sidecarFileName != null)
        {
            sidecarStream.Position = 0;
            content.Add(new UnifiedStreamContent(sidecarStream, "application/xml"), "sidecarData", sidecarFileName);
        }

        var request = CreateRequest(HttpMethod.Post, "assets");
        request.Content = content;
        request.Headers.Accept = new[] { new MediaTypeWithQualityHeaderValue("application/json") };

        // The request's current timeout is kept, and the finally block restores it after the send.
        var originalTimeout = request.Timeout;
        try
        {
            // A null result means the stream can't be measured or the computed value equals the
            // factory default; the request then keeps its original timeout.
            var requestTimeout = CalculateUploadTimeout(fileStream, sidecarStream);
            if (!requestTimeout.HasValue)
            {
                requestTimeout = originalTimeout;
            }
            request.Timeout = requestTimeout;

            return await SendJsonAsync<ImmichAssetUploadResponse>(request).ConfigureAwait(false);
        }
        finally
        {
            request.Timeout = originalTimeout;
        }
    }

    public async Task<ImmichAssetResponse?> GetAssetAsync(string assetId)
    {
        try
        {
            var encodedAssetId = Uri.EscapeDataString(assetId);
            var request = CreateRequest(HttpMethod.Get, $"assets/{encodedAssetId}");
            request.Headers.Accept = new[] { new MediaTypeWithQualityHeaderValue("application/json") };

            var response = await SendAsync(request).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return await response.ReadAsJsonAsync<ImmichAssetResponse>().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            DebugHelper.WriteLine($"Immich GetAsset Error: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Create a shared link
    /// </summary>
    public async Task<ImmichSharedLinkResponse?> CreateSharedLinkAsync(string type, string? description = null,
        string? password = null, bool exposeMetadata = true, string? slug = null,
        DateTimeOffset? expiresAt = null, IEnumerable<string>? assetIds = null,
        Guid? albumId = null, bool allowDownload = true, bool allowUpload = false)
    {
        var normalizedSlug = string.IsNullOrWhiteSpace(slug) ? null : slug.Trim();
        var normalizedPassword = string.IsNullOrWhiteSpace(password) ? null : password.Trim();

        var body = new ImmichCreateSharedLinkBody
        {
            type = type,
            description = description,
            showMetadata = exposeMetadata,
            slug = normalizedSlug,
            expiresAt = expiresAt?.UtcDateTime.ToString("o"),
            assetIds = assetIds?.ToArray(),
            albumId = albumId ?? Guid.Empty,
            allowDownload = allowDownload,
            allowUpload = allowUpload,
            password = normalizedPassword
        };

        return await PostJsonAsync<ImmichSharedLinkResponse>("shared-links", body).ConfigureAwait(false);
    }

    // --- Helpers ---

    private async Task<T?> PostJsonAsync<T>(string path, object body)
    {
        var request = CreateJsonRequest(HttpMethod.Post, path, body);
        request.Headers.Accept = new[] { new MediaTypeWithQualityHeaderValue("application/json") };
        return await SendJsonAsync<T>(request).ConfigureAwait(false);
    }

    private async Task PutAsyncRaw(string path, object? body)
    {
        var request = body == null
            ? CreateRequest(HttpMethod.Put, path)
            : CreateJsonRequest(HttpMethod.Put, path, body);

        await SendAsync(request).ConfigureAwait(false);
    }

    private UnifiedHttpRequest CreateJsonRequest(HttpMethod method, string path, object body)
    {
        var request = CreateRequest(method, path);
        request.Content = new UnifiedStringContent(JsonConvert.SerializeObject(body), "application/json");
        return request;
    }

    /// <summary>
    /// Every settings-based request carries the API key twice, as a bearer Authorization header and
    /// as x-api-key. A null key sends empty values rather than leaving the headers out.
    /// </summary>
    private UnifiedHttpRequest CreateRequest(HttpMethod method, string path)
    {
        var request = new UnifiedHttpRequest(method, GetFullUrl(path));
        request.Headers.Add("Authorization", "Bearer " + (_settings.ApiKey ?? ""));
        request.Headers.Add("x-api-key", _settings.ApiKey ?? "");
        return request;
    }

    /// <summary>
    /// Trims trailing slashes from the base and leading slashes from the path, then joins them with
    /// "/api/"; for example a base ending in "/" and the path "/albums" give the base without its
    /// slash followed by "/api/albums".
    /// </summary>
    private string GetFullUrl(string serverUrl, string path)
    {
        var baseUrl = serverUrl.TrimEnd('/');
        return baseUrl + "/api/" + path.TrimStart('/');
    }

    private string GetFullUrl(string path)
    {
        // A null ServerUrl becomes an empty base, so the URL is then just "/api/" plus the path.
        return GetFullUrl(_settings.ServerUrl ?? "", path);
    }

    /// <summary>
    /// Used where a reply body is required. SendAsync already throws on non-2xx, and a body that
    /// reads as null throws ImmichApiException carrying the status code and the raw text.
    /// </summary>
    private async Task<T> SendJsonAsync<T>(UnifiedHttpRequest request)
    {
        var response = await SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.ReadAsJsonAsync<T>().ConfigureAwait(false)
            ?? throw new ImmichApiException(
                "Immich server returned an empty JSON response.",
                response.StatusCode,
                await response.ReadAsStringAsync().ConfigureAwait(false));
    }

    /// <summary>
    /// Sends the request itself rather than through SendAsync, so 404, 401 and 403 can be mapped to
    /// null before the 2xx check. Every other non-2xx reply still throws ImmichApiException.
    /// </summary>
    private async Task<T?> SendOptionalJsonAsync<T>(UnifiedHttpRequest request)
    {
        var client = UploaderHttpFactory.Instance.CreateClient(Constants.DefaultClientName);
        var response = await client.SendAsync(request).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return default;
        }

        if (!IsSuccessStatusCode(response.StatusCode))
        {
            await ThrowApiExceptionAsync(response).ConfigureAwait(false);
        }

        return await response.ReadAsJsonAsync<T>().ConfigureAwait(false);
    }

    /// <summary>
    /// Central send path. It takes a client from UploaderHttpFactory on each call and throws
    /// ImmichApiException for any status outside 200-299, so callers only ever receive successful
    /// responses.
    /// </summary>
    private async Task<UnifiedHttpResponse> SendAsync(UnifiedHttpRequest request)
    {
        var client = UploaderHttpFactory.Instance.CreateClient(Constants.DefaultClientName);
        var response = await client.SendAsync(request).ConfigureAwait(false);

        if (!IsSuccessStatusCode(response.StatusCode))
        {
            await ThrowApiExceptionAsync(response).ConfigureAwait(false);
        }

        return response;
    }

    /// <summary>
    /// Scales the upload timeout with the bytes still to send: the larger of 15 seconds and 15
    /// seconds per MiB, rounded up to whole seconds, plus one minute. For example, a 10 MiB file
    /// with no sidecar gives 150 + 60 = 210 seconds, and a 200 KiB file gives the 15-second floor
    /// plus 60 = 75 seconds.
    /// </summary>
    private TimeSpan? CalculateUploadTimeout(Stream fileStream, Stream? sidecarStream)
    {
        // A non-seekable stream has no known length, so null tells the caller to keep the
        // request's existing timeout.
        if (!fileStream.CanSeek)
        {
            return null;
        }

        var totalBytes = fileStream.Length - fileStream.Position;
        // A sidecar counts only when it is seekable; otherwise its size is left out of the
        // estimate.
        if (sidecarStream != null && sidecarStream.CanSeek)
        {
            totalBytes += sidecarStream.Length - sidecarStream.Position;
        }

        // When nothing is left to send, the bare 15-second floor is returned without the
        // one-minute buffer.
        if (totalBytes <= 0)
        {
            return MinimumTimeoutPerMegabyte;
        }

        const double oneMegabyte = 1024.0 * 1024.0;
        var estimatedSeconds = Math.Max(
            MinimumTimeoutPerMegabyte.TotalSeconds,
            (totalBytes / oneMegabyte) * MinimumTimeoutPerMegabyte.TotalSeconds);

        var timeout = TimeSpan.FromSeconds(Math.Ceiling(estimatedSeconds)) + RequestTimeoutBuffer;
        // A result equal to the factory default is returned as null, so in that case the request
        // keeps its own timeout.
        return timeout == UploaderHttpFactory.DefaultTimeout
            ? null
            : timeout;
    }

    private async Task ThrowApiExceptionAsync(UnifiedHttpResponse response)
    {
        // Reads the body before throwing so the exception carries the server's error text. The
        // message holds the numeric status and the reason phrase, for example "Immich server
        // returned 413 Payload Too Large.".
        var responseContent = await response.ReadAsStringAsync().ConfigureAwait(false);
        throw new ImmichApiException(
            $"Immich server returned {(int)response.StatusCode} {response.ReasonPhrase}.",
            response.StatusCode,
            responseContent);
    }

    private static bool IsSuccessStatusCode(HttpStatusCode statusCode)
    {
        // Success is the inclusive range 200-299.
        var value = (int)statusCode;
        return value >= 200 && value <= 299;
    }
}
