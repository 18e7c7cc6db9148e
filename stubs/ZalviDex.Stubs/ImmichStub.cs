/*
 * Serves an in-memory imitation of the Immich HTTP API for one account. Map registers the routes,
 * and the protected handlers run through Authorized, which accepts either a login session token or
 * an API key checked against the named permission. The shared dictionaries and lists are read and
 * written under one lock. Uploaded bytes are written to the assets folder and read back from there
 * when served.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ZalviDex.Stubs
{
    /// <summary>
    /// Stand-in for an Immich server under /immich: one account (e-mail and password from the
    /// "immich" settings), sessions, API keys with permissions, assets stored on disk, albums,
    /// the bulk upload check, metadata search by album and file name, thumbnails, originals, deletion
    /// and shared links. Uploaded files are served
    /// at /immich/photos/{id}, shared links at /immich/share/{key} and /immich/s/{slug}.
    /// </summary>
    public sealed class ImmichStub
    {
        private const string Prefix = "/immich";
        private const int PageSize = 250;

        private readonly object _lock = new();
        private readonly string _assetFolder;
        private readonly IConfiguration _settings;
        private readonly string _userId = Guid.NewGuid().ToString();
        /// <summary>
        /// Sessions, keys, assets, albums and links live only in memory, so a restart forgets them
        /// while the files in the assets folder remain; Immich keeps them in its database.
        /// </summary>
        private readonly HashSet<string> _sessions = new();
        private readonly Dictionary<string, ApiKey> _apiKeys = new();
        private readonly Dictionary<string, Asset> _assets = new();
        private readonly Dictionary<Guid, Album> _albums = new();
        private readonly List<SharedLink> _links = new();

        public ImmichStub(string dataFolder, IConfiguration settings)
        {
            _assetFolder = Path.Combine(dataFolder, "assets");
            _settings = settings;
            Directory.CreateDirectory(_assetFolder);
            foreach (var name in (settings["albums"] ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var album = new Album(Guid.NewGuid(), name);
                _albums[album.Id] = album;
            }
        }

        private string Email => _settings["email"] ?? "admin@example.com";
        private string Password => _settings["password"] ?? "admin";
        private string UserName => _settings["name"] ?? "Admin";

        public void Map(WebApplication app)
        {
            var api = app.MapGroup(Prefix + "/api");

            api.MapPost("/auth/login", (LoginBody body) =>
            {
                if (body.Email != Email || body.Password != Password)
                {
                    return Error(HttpStatusCode.Unauthorized, "Incorrect email or password");
                }

                var token = NewSecret();
                lock (_lock) _sessions.Add(token);
                return Results.Json(new { accessToken = token, userId = _userId, userEmail = Email, name = UserName }, statusCode: 201);
            });

            api.MapPost("/api-keys", (HttpRequest request, ApiKeyBody body) => Authorized(request, "apiKey.create", _ =>
            {
                var key = new ApiKey(Guid.NewGuid(), body.Name ?? "API Key", body.Permissions ?? Array.Empty<string>(), DateTimeOffset.UtcNow);
                var secret = NewSecret();
                lock (_lock) _apiKeys[secret] = key;
                return Results.Json(new { apiKey = ToJson(key), secret }, statusCode: 201);
            }));

            api.MapGet("/api-keys/me", (HttpRequest request) => Authorized(request, "apiKey.read", key =>
                key == null ? Error(HttpStatusCode.Forbidden, "Not authenticated with an API key") : Results.Json(ToJson(key))));

            api.MapGet("/server/config", () => Results.Json(new { externalDomain = _settings["externalDomain"] ?? string.Empty, isInitialized = true }));

            // What this stand-in itself supports: password login, metadata search and checksum duplicates.
            api.MapGet("/server/features", () => Results.Json(new { passwordLogin = true, oauth = false, search = true, duplicateDetection = true, sidecar = false }));

            api.MapGet("/server/version", () =>
            {
                var parts = (_settings["version"] ?? "1.132.0").Split('.').Select(int.Parse).ToArray();
                return Results.Json(new { major = parts[0], minor = parts[1], patch = parts[2] });
            });

            api.MapGet("/users/me", (HttpRequest request) => Authorized(request, "user.read", _ =>
                Results.Json(new { id = _userId, name = UserName, email = Email })));

            api.MapGet("/albums", (HttpRequest request, string? albumName) => Authorized(request, "album.read", _ =>
            {
                lock (_lock)
                {
                    return Results.Json(_albums.Values
                        .Where(album => albumName == null || album.Name == albumName)
                        .Select(ToJson).ToList());
                }
            }));

            api.MapGet("/albums/{id:guid}", (HttpRequest request, Guid id) => Authorized(request, "album.read", _ =>
            {
                lock (_lock) return _albums.TryGetValue(id, out var album) ? Results.Json(ToJson(album)) : Error(HttpStatusCode.BadRequest, "Album not found");
            }));

            api.MapPost("/albums", (HttpRequest request, AlbumBody body) => Authorized(request, "album.create", _ =>
            {
                if (string.IsNullOrWhiteSpace(body.AlbumName))
                {
                    return Error(HttpStatusCode.BadRequest, "albumName must not be empty");
                }

                lock (_lock)
                {
                    var album = new Album(Guid.NewGuid(), body.AlbumName);
                    album.AssetIds.AddRange((body.AssetIds ?? Array.Empty<string>()).Where(_assets.ContainsKey).Distinct());
                    _albums[album.Id] = album;
                    return Results.Json(ToJson(album), statusCode: 201);
                }
            }));

            api.MapDelete("/albums/{id:guid}", (HttpRequest request, Guid id) => Authorized(request, "album.delete", _ =>
            {
                lock (_lock) return _albums.Remove(id) ? Results.NoContent() : Error(HttpStatusCode.BadRequest, "Album not found");
            }));

            api.MapPut("/albums/{id:guid}/assets", (HttpRequest request, Guid id, IdsBody body) => Authorized(request, "albumAsset.create", _ =>
            {
                lock (_lock)
                {
                    if (!_albums.TryGetValue(id, out var album))
                    {
                        return Error(HttpStatusCode.BadRequest, "Album not found");
                    }

                    var results = new List<object>();
                    foreach (var assetId in body.Ids ?? Array.Empty<string>())
                    {
                        var error = !_assets.ContainsKey(assetId) ? "not_found" : album.AssetIds.Contains(assetId) ? "duplicate" : null;
                        if (error == null) album.AssetIds.Add(assetId);
                        results.Add(new { id = assetId, success = error == null, error });
                    }

                    return Results.Json(results);
                }
            }));

            api.MapPut("/albums/{id:guid}/assets/{assetId}/thumbnail", (HttpRequest request, Guid id, string assetId) => Authorized(request, "album.update", _ =>
            {
                lock (_lock)
                {
                    if (!_albums.TryGetValue(id, out var album) || !album.AssetIds.Contains(assetId))
                    {
                        return Error(HttpStatusCode.BadRequest, "Album or asset not found");
                    }

                    album.ThumbnailAssetId = assetId;
                    return Results.Json(ToJson(album));
                }
            }));

            api.MapPost("/search/metadata", (HttpRequest request, SearchBody body) => Authorized(request, "asset.read", _ =>
            {
                lock (_lock)
                {
                    var names = body.AlbumNames ?? Array.Empty<string>();
                    var matches = _assets.Values
                        .Where(asset => names.Length == 0 || _albums.Values.Any(album => names.Contains(album.Name) && album.AssetIds.Contains(asset.Id)))
                        .Where(asset => body.OriginalFileName == null || asset.FileName.Contains(body.OriginalFileName, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(asset => asset.CreatedAt).ToList();
                    var page = int.TryParse(body.Page, out var number) && number > 0 ? number : 1;
                    var size = body.Size is > 0 ? body.Size.Value : PageSize;
                    var items = matches.Skip((page - 1) * size).Take(size).Select(ToJson).ToList();
                    var nextPage = page * size < matches.Count ? (page + 1).ToString() : null;
                    return Results.Json(new { assets = new { total = matches.Count, count = items.Count, items, nextPage } });
                }
            }));

            api.MapPost("/assets/bulk-upload-check", (HttpRequest request, BulkCheckBody body) => Authorized(request, "asset.upload", _ =>
            {
                lock (_lock)
                {
                    var results = (body.Assets ?? Array.Empty<BulkCheckItem>()).Select(item =>
                    {
                        var existing = _assets.Values.FirstOrDefault(asset => asset.Checksum == ToHexChecksum(item.Checksum));
                        return existing == null
                            ? (object)new { id = item.Id, action = "accept" }
                            : new { id = item.Id, action = "reject", reason = "duplicate", assetId = existing.Id };
                    }).ToList();
                    return Results.Json(new { results });
                }
            }));

            api.MapPost("/assets", (HttpRequest request) => Authorized(request, "asset.upload", async _ =>
            {
                // Only assetData and fileCreatedAt are read from the form; other fields that
                // Immich requires on upload, such as deviceAssetId, are ignored here.
                var form = await request.ReadFormAsync();
                var file = form.Files["assetData"];
                if (file == null)
                {
                    return Error(HttpStatusCode.BadRequest, "assetData is required");
                }

                using var buffer = new MemoryStream();
                await file.CopyToAsync(buffer);
                var bytes = buffer.ToArray();
                var checksum = Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant();
                lock (_lock)
                {
                    var existing = _assets.Values.FirstOrDefault(asset => asset.Checksum == checksum);
                    if (existing != null)
                    {
                        return Results.Json(new { id = existing.Id, status = "duplicate" });
                    }
                }

                var id = Guid.NewGuid().ToString();
                var path = Path.Combine(_assetFolder, id + Path.GetExtension(file.FileName));
                await File.WriteAllBytesAsync(path, bytes);
                var created = DateTimeOffset.TryParse(form["fileCreatedAt"], out var fileCreatedAt) ? fileCreatedAt : DateTimeOffset.UtcNow;
                lock (_lock) _assets[id] = new Asset(id, file.FileName, file.ContentType, checksum, path, created, DateTimeOffset.UtcNow);
                return Results.Json(new { id, status = "created" }, statusCode: 201);
            }));

            api.MapGet("/assets/{id}", (HttpRequest request, string id) => Authorized(request, "asset.read", _ =>
            {
                lock (_lock) return _assets.TryGetValue(id, out var asset) ? Results.Json(ToJson(asset)) : Error(HttpStatusCode.BadRequest, "Asset not found");
            }));

            // The stand-in keeps no smaller rendition: the thumbnail is the stored file.
            api.MapGet("/assets/{id}/thumbnail", (HttpRequest request, string id) => Authorized(request, "asset.view", _ => ServeAsset(id)));
            api.MapGet("/assets/{id}/original", (HttpRequest request, string id) => Authorized(request, "asset.download", _ => ServeAsset(id)));

            // Assets are removed for good at once, and the body has no force flag; Immich by
            // default moves deleted assets to the trash unless force is set.
            api.MapDelete("/assets", (HttpRequest request, [Microsoft.AspNetCore.Mvc.FromBody] IdsBody body) => Authorized(request, "asset.delete", _ =>
            {
                lock (_lock)
                {
                    foreach (var id in body.Ids ?? Array.Empty<string>())
                    {
                        if (_assets.Remove(id, out var asset))
                        {
                            File.Delete(asset.Path);
                            foreach (var album in _albums.Values) album.AssetIds.Remove(id);
                        }
                    }
                }

                return Results.NoContent();
            }));

            api.MapPost("/shared-links", (HttpRequest request, SharedLinkBody body) => Authorized(request, "sharedLink.create", _ =>
            {
                lock (_lock)
                {
                    var assetIds = body.AssetIds ?? Array.Empty<string>();
                    Album? album = null;
                    if (body.Type == "INDIVIDUAL" && (assetIds.Length == 0 || !assetIds.All(_assets.ContainsKey)))
                    {
                        return Error(HttpStatusCode.BadRequest, "Invalid assetIds");
                    }

                    if (body.Type == "ALBUM" && (body.AlbumId == null || !_albums.TryGetValue(body.AlbumId.Value, out album)))
                    {
                        return Error(HttpStatusCode.BadRequest, "Invalid albumId");
                    }

                    if (body.Type is not ("INDIVIDUAL" or "ALBUM"))
                    {
                        return Error(HttpStatusCode.BadRequest, "type must be INDIVIDUAL or ALBUM");
                    }

                    if (body.Slug != null && _links.Any(link => link.Slug == body.Slug))
                    {
                        return Error(HttpStatusCode.BadRequest, "Shared link with this slug already exists");
                    }

                    var expiresAt = DateTimeOffset.TryParse(body.ExpiresAt, out var expiry) ? expiry : (DateTimeOffset?)null;
                    var link = new SharedLink(Guid.NewGuid(), NewSecret(), body.Slug, body.Type, album == null ? assetIds : Array.Empty<string>(),
                        album?.Id, expiresAt, body.Password, body.Description, body.AllowDownload, body.AllowUpload, body.ShowMetadata);
                    _links.Add(link);
                    return Results.Json(new
                    {
                        id = link.Id, key = link.Key, slug = link.Slug, type = link.Type, description = link.Description,
                        createdAt = DateTimeOffset.UtcNow, expiresAt = link.ExpiresAt, allowDownload = link.AllowDownload,
                        allowUpload = link.AllowUpload, showMetadata = link.ShowMetadata,
                        assets = link.AssetIds.Select(assetId => ToJson(_assets[assetId])).ToList(),
                        album = album == null ? null : ToJson(album)
                    }, statusCode: 201);
                }
            }));

            app.MapGet(Prefix + "/photos/{id}", (string id) => ServeAsset(id));
            app.MapGet(Prefix + "/share/{key}", (string key, string? password) => ServeLink(link => link.Key == key, password));
            app.MapGet(Prefix + "/s/{slug}", (string slug, string? password) => ServeLink(link => link.Slug == slug, password));
        }

        private IResult ServeAsset(string id)
        {
            lock (_lock) return _assets.TryGetValue(id, out var asset) ? Results.File(asset.Path, asset.MimeType, asset.FileName) : Results.NotFound();
        }

        /// <summary>
        /// A link to one asset serves the file; an album link serves a page listing the album's files.
        /// </summary>
        private IResult ServeLink(Func<SharedLink, bool> match, string? password)
        {
            lock (_lock)
            {
                var link = _links.FirstOrDefault(match);
                if (link == null) return Results.NotFound();
                if (link.ExpiresAt < DateTimeOffset.UtcNow) return Results.StatusCode(410);
                if (!string.IsNullOrEmpty(link.Password) && link.Password != password) return Error(HttpStatusCode.Unauthorized, "Invalid password");

                var assetIds = link.AlbumId is { } albumId ? _albums[albumId].AssetIds : link.AssetIds.ToList();
                if (link.AlbumId == null && assetIds.Count == 1)
                {
                    var asset = _assets[assetIds[0]];
                    return Results.File(asset.Path, asset.MimeType, asset.FileName);
                }

                var html = new StringBuilder("<html><body><ul>");
                foreach (var asset in assetIds.Select(id => _assets[id]))
                {
                    html.Append($"<li><a href=\"{Prefix}/photos/{asset.Id}\">{WebUtility.HtmlEncode(asset.FileName)}</a></li>");
                }

                return Results.Content(html.Append("</ul></body></html>").ToString(), "text/html");
            }
        }

        /// <summary>
        /// A session token (bearer) may do everything; an API key (bearer or x-api-key) only what its
        /// permissions allow. The handler gets the API key, or null for a session.
        /// </summary>
        private Task<IResult> Authorized(HttpRequest request, string permission, Func<ApiKey?, IResult> handler) =>
            Authorized(request, permission, key => Task.FromResult(handler(key)));

        private async Task<IResult> Authorized(HttpRequest request, string permission, Func<ApiKey?, Task<IResult>> handler)
        {
            var bearer = request.Headers.Authorization.ToString();
            var tokens = new[] { bearer.StartsWith("Bearer ") ? bearer[7..] : string.Empty, request.Headers["x-api-key"].ToString() };
            ApiKey? key = null;
            bool isSession;
            lock (_lock)
            {
                isSession = _sessions.Contains(tokens[0]);
                foreach (var token in tokens)
                {
                    key ??= _apiKeys.GetValueOrDefault(token);
                }
            }

            if (isSession) return await handler(null);
            if (key == null) return Error(HttpStatusCode.Unauthorized, "Invalid user token or API key");
            if (!key.Permissions.Contains("all") && !key.Permissions.Contains(permission))
            {
                return Error(HttpStatusCode.Forbidden, $"Missing required permission: {permission}");
            }

            return await handler(key);
        }

        private static IResult Error(HttpStatusCode status, string message) =>
            Results.Json(new { message, statusCode = (int)status }, statusCode: (int)status);

        private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

        /// <summary>
        /// Clients send SHA-1 checksums as hex or base64; both are compared as lowercase hex.
        /// </summary>
        private static string? ToHexChecksum(string? checksum)
        {
            if (checksum is { Length: 40 } && checksum.All(Uri.IsHexDigit)) return checksum.ToLowerInvariant();
            var bytes = new byte[20];
            return Convert.TryFromBase64String(checksum ?? string.Empty, bytes, out var written) && written == 20
                ? Convert.ToHexString(bytes).ToLowerInvariant()
                : null;
        }

        private static object ToJson(ApiKey key) => new { id = key.Id, name = key.Name, permissions = key.Permissions, createdAt = key.CreatedAt };

        /// <summary>
        /// Returns only a small subset of Immich's asset fields, and exifInfo carries just the file
        /// size.
        /// </summary>
        private object ToJson(Asset asset) => new
        {
            id = asset.Id, type = asset.MimeType.StartsWith("video/") ? "VIDEO" : "IMAGE", originalFileName = asset.FileName,
            originalMimeType = asset.MimeType, checksum = Convert.ToBase64String(Convert.FromHexString(asset.Checksum)),
            createdAt = asset.UploadedAt, fileCreatedAt = asset.CreatedAt, updatedAt = asset.UploadedAt, ownerId = _userId,
            exifInfo = new { fileSizeInByte = new FileInfo(asset.Path).Length }
        };

        private object ToJson(Album album) => new
        {
            id = album.Id, albumName = album.Name, ownerId = _userId, assetCount = album.AssetIds.Count,
            albumThumbnailAssetId = album.ThumbnailAssetId, assets = album.AssetIds.Select(id => ToJson(_assets[id])).ToList()
        };

        private sealed record ApiKey(Guid Id, string Name, string[] Permissions, DateTimeOffset CreatedAt);

        private sealed record Asset(string Id, string FileName, string MimeType, string Checksum, string Path, DateTimeOffset CreatedAt, DateTimeOffset UploadedAt);

        private sealed record Album(Guid Id, string Name)
        {
            public List<string> AssetIds { get; } = new();
            public string? ThumbnailAssetId { get; set; }
        }

        private sealed record SharedLink(Guid Id, string Key, string? Slug, string Type, string[] AssetIds, Guid? AlbumId, DateTimeOffset? ExpiresAt,
            string? Password, string? Description, bool AllowDownload, bool AllowUpload, bool ShowMetadata);

        public sealed record LoginBody(string? Email, string? Password);

        public sealed record ApiKeyBody(string? Name, string[]? Permissions);

        public sealed record AlbumBody(string? AlbumName, string[]? AssetIds);

        public sealed record IdsBody(string[]? Ids);

        public sealed record SearchBody(string[]? AlbumNames, string? Page, string? OriginalFileName, int? Size);

        public sealed record BulkCheckItem(string? Id, string? Checksum);

        public sealed record BulkCheckBody(BulkCheckItem[]? Assets);

        public sealed record SharedLinkBody(string? Type, string[]? AssetIds, Guid? AlbumId, string? Slug, string? ExpiresAt, string? Password,
            string? Description, bool AllowDownload, bool AllowUpload, bool ShowMetadata);
    }
}
