using System.Security.Cryptography;
using Microsoft.AspNetCore.StaticFiles;

namespace ZalviDex.Stubs
{
    /// <summary>
    /// Stand-in for Imgur under /imgur: the authorize page signs the "imgur" settings' user in at once and redirects
    /// to the callback URL with the tokens after #; the user's albums ("albums" setting, made at the first sign-in);
    /// image upload, anonymous with a Client-ID or as the user into one of their albums. Images are served at
    /// /imgur/i/{id}.{ext} (with a thumbnail letter after the id, or as .gifv), their pages at /imgur/{id}.
    /// </summary>
    public sealed class ImgurStub(string dataFolder, IConfiguration settings)
    {
        private const string Prefix = "/imgur";
        private readonly object _lock = new();
        private readonly string _files = Directory.CreateDirectory(Path.GetFullPath(dataFolder)).FullName;
        private readonly Dictionary<string, string> _tokens = new();
        private readonly List<Album> _albums = new();
        private readonly Dictionary<string, string> _images = new();

        public void Map(WebApplication app)
        {
            // client_id and response_type must be present but are not checked; the tokens always
            // come back in the fragment, whatever response_type asks for.
            app.MapGet(Prefix + "/oauth2/authorize", (HttpRequest request, string client_id, string response_type) =>
            {
                var user = settings["user"] ?? "imgur-user";
                var token = NewSecret();
                lock (_lock)
                {
                    _tokens[token] = user;
                    if (!_albums.Any(album => album.Owner == user))
                    {
                        foreach (var title in (settings["albums"] ?? "Screenshots").Split(',', StringSplitOptions.TrimEntries))
                            _albums.Add(new Album(NewSecret()[..7], user, title, new List<string>()));
                    }
                }
                var callback = settings["callback"] ?? $"{request.Scheme}://{request.Host}{Prefix}/callback";
                return Results.Redirect($"{callback}#access_token={token}&expires_in=315360000&token_type=bearer&refresh_token={NewSecret()}&account_username={user}");
            });

            app.MapGet(Prefix + "/callback", () => "Imgur stand-in: signed in. Copy this page's full address (with the part after #) into ZalviDex.");

            app.MapGet(Prefix + "/3/account/me/albums", (HttpRequest request) =>
            {
                if (User(request) is not { } user) return Error(401, "Authentication required");
                lock (_lock) return Results.Json(new
                {
                    data = _albums.Where(album => album.Owner == user).Select(album => new { id = album.Id, title = album.Title, description = (string?)null, images_count = album.Images.Count }),
                    success = true, status = 200
                });
            });

            app.MapPost(Prefix + "/3/image", async (HttpRequest request) =>
            {
                var authorization = request.Headers.Authorization.ToString();
                var user = User(request);
                // Any non-empty Client-ID is accepted, where Imgur requires a registered one.
                if (user == null && !(authorization.StartsWith("Client-ID ") && authorization.Length > 10)) return Error(401, "Authentication required");
                var form = await request.ReadFormAsync();
                // Only a file part is taken; Imgur also accepts the image field as base64 text or
                // a URL.
                if (form.Files["image"] is not { } image) return Error(400, "No image data was sent to the upload api");
                Album? album;
                lock (_lock) album = _albums.FirstOrDefault(item => item.Id == form["album"]);
                // An album is matched only by id and owner, so anonymous uploads into an album
                // always fail here; Imgur takes an anonymous album's deletehash instead.
                if (form["album"].Count > 0 && (album == null || album.Owner != user)) return Error(403, "You are not the owner of album " + form["album"]);

                var id = NewSecret()[..7];
                var file = id + Path.GetExtension(image.FileName).ToLowerInvariant();
                await using (var stream = File.Create(Path.Combine(_files, file))) await image.CopyToAsync(stream);
                var deletehash = NewSecret()[..15];
                lock (_lock)
                {
                    _images[id] = file;
                    album?.Images.Add(id);
                }
                return Results.Json(new
                {
                    data = new { id, type = ContentType(file), deletehash, link = $"{request.Scheme}://{request.Host}{Prefix}/i/{file}" },
                    success = true, status = 200
                });
            });

            // Any name with a suffix after the seven-character id serves the original file;
            // Imgur's thumbnail suffixes give resized images.
            app.MapGet(Prefix + "/i/{name}", (string name) =>
            {
                lock (_lock) return name.Length > 7 && _images.TryGetValue(name[..7], out var file)
                    ? Results.File(Path.Combine(_files, file), ContentType(file)) : Results.NotFound();
            });

            app.MapGet(Prefix + "/{id}", (string id) =>
            {
                lock (_lock) return _images.TryGetValue(id, out var file)
                    ? Results.Content($"<html><body><img src=\"{Prefix}/i/{file}\"></body></html>", "text/html") : Results.NotFound();
            });
        }

        private string? User(HttpRequest request)
        {
            var token = request.Headers.Authorization.ToString().Replace("Bearer ", string.Empty);
            lock (_lock) return _tokens.GetValueOrDefault(token);
        }

        private static string ContentType(string file) =>
            new FileExtensionContentTypeProvider().TryGetContentType(file, out var type) ? type : "application/octet-stream";

        private static IResult Error(int status, string message) =>
            Results.Json(new { data = new { error = message }, success = false, status }, statusCode: status);

        private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

        private sealed record Album(string Id, string Owner, string Title, List<string> Images);
    }
}
