using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalviDex.Stubs
{
    /// <summary>
    /// Stand-in for Dropbox under /dropbox: OAuth 2 with PKCE (the authorize page approves at once and redirects to the
    /// redirect URI, or shows the code when there is none), access tokens that expire and are refreshed, revocation,
    /// the account, file upload (kept under the data folder, renamed when the name is taken) and shared links served
    /// at /dropbox/s/{id}/{name}. The account comes from the "dropbox" settings: name, email, expiresIn (seconds).
    /// </summary>
    public sealed class DropboxStub(string dataFolder, IConfiguration settings)
    {
        private const string Prefix = "/dropbox";
        private readonly object _lock = new();
        private readonly string _files = Path.GetFullPath(Path.Combine(dataFolder, "files"));
        private readonly Dictionary<string, (string ClientId, string? RedirectUri, string Challenge)> _codes = new();
        private readonly Dictionary<string, (DateTimeOffset Expires, string Refresh)> _tokens = new();
        private readonly Dictionary<string, string> _refreshTokens = new();
        private readonly Dictionary<string, string> _links = new();

        public void Map(WebApplication app)
        {
            app.MapGet(Prefix + "/developers/apps", () => "Dropbox stand-in: every app key is accepted, with any loopback redirect URI.");

            app.MapGet(Prefix + "/oauth2/authorize", (string client_id, string code_challenge, string? redirect_uri, string? state) =>
            {
                var code = NewSecret();
                lock (_lock) _codes[code] = (client_id, redirect_uri, code_challenge);
                return redirect_uri == null
                    ? Results.Text($"Dropbox stand-in: enter this code in the app: {code}")
                    : Results.Redirect($"{redirect_uri}?code={code}&state={Uri.EscapeDataString(state ?? string.Empty)}");
            });

            app.MapPost(Prefix + "/oauth2/token", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                // Only the client ID is compared; a client_secret sent with the form is ignored,
                // where Dropbox rejects a wrong one.
                string clientId = form["client_id"].ToString();
                lock (_lock)
                {
                    if (form["grant_type"] == "refresh_token")
                    {
                        return _refreshTokens.TryGetValue(form["refresh_token"].ToString(), out var owner) && owner == clientId
                            ? Results.Json(new { access_token = NewToken(form["refresh_token"]!), token_type = "bearer", expires_in = ExpiresIn })
                            : TokenError("refresh token is invalid or revoked");
                    }

                    if (!_codes.Remove(form["code"].ToString(), out var grant) || grant.ClientId != clientId || grant.RedirectUri != (string?)form["redirect_uri"])
                    {
                        return TokenError("code doesn't exist or has expired");
                    }
                    // The verifier is always hashed as S256, whatever code_challenge_method was
                    // given; Dropbox also allows the plain method, whose challenge never matches
                    // here.
                    if (Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))) != grant.Challenge)
                    {
                        return TokenError("invalid code verifier");
                    }

                    var refresh = NewSecret();
                    _refreshTokens[refresh] = clientId;
                    return Results.Json(new { access_token = NewToken(refresh), token_type = "bearer", expires_in = ExpiresIn, refresh_token = refresh, account_id = "dbid:standin" });
                }
            });

            app.MapPost(Prefix + "/2/users/get_current_account", (HttpRequest request) => Authorized(request) == null ? Unauthorized()
                : Results.Json(new { account_id = "dbid:standin", name = new { display_name = settings["name"] ?? "Dropbox User" }, email = settings["email"] ?? "user@example.com" }));

            app.MapPost(Prefix + "/2/auth/token/revoke", (HttpRequest request) =>
            {
                if (Authorized(request) is not { } token) return Unauthorized();
                lock (_lock)
                {
                    var refresh = _tokens[token].Refresh;
                    _refreshTokens.Remove(refresh);
                    foreach (var key in _tokens.Where(pair => pair.Value.Refresh == refresh).Select(pair => pair.Key).ToList()) _tokens.Remove(key);
                }
                return Results.Text("null", "application/json");
            });

            app.MapPost(Prefix + "/2/files/upload", async (HttpRequest request) =>
            {
                if (Authorized(request) == null) return Unauthorized();
                var path = JsonDocument.Parse(request.Headers["Dropbox-API-Arg"].ToString()).RootElement.GetProperty("path").GetString()!;
                lock (_lock)
                {
                    var (folder, name, extension) = (Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path), Path.GetExtension(path));
                    // Dropbox's upload by default fails with a conflict on a taken path; here the
                    // file is always renamed as name (1).ext, name (2).ext and so on, whatever
                    // mode or autorename the argument holds.
                    for (var n = 1; File.Exists(Local(path)); n++) path = Path.Combine(folder, $"{name} ({n}){extension}");
                    Directory.CreateDirectory(Path.GetDirectoryName(Local(path))!);
                    File.Create(Local(path)).Dispose();
                }
                await using (var file = File.Create(Local(path))) await request.Body.CopyToAsync(file);
                return Results.Json(new { name = Path.GetFileName(path), path_display = path, size = new FileInfo(Local(path)).Length });
            });

            app.MapPost(Prefix + "/2/sharing/create_shared_link_with_settings", (HttpRequest request, PathArg body) =>
            {
                if (Authorized(request) == null) return Unauthorized();
                if (!File.Exists(Local(body.Path))) return Results.Json(new { error_summary = "path/not_found/" }, statusCode: 409);
                // A new link is made on every call; Dropbox instead answers
                // shared_link_already_exists when the path already has one.
                var id = NewSecret()[..12];
                lock (_lock) _links[id] = body.Path;
                var name = Uri.EscapeDataString(Path.GetFileName(body.Path));
                return Results.Json(new { url = $"{request.Scheme}://{request.Host}{Prefix}/s/{id}/{name}?dl=0", name = Path.GetFileName(body.Path) });
            });

            app.MapGet(Prefix + "/s/{id}/{name}", (string id) =>
            {
                // The file is sent for download whatever dl is, where Dropbox with dl=0 shows a
                // preview page.
                lock (_lock) return _links.TryGetValue(id, out var path) ? Results.File(Local(path), "application/octet-stream") : Results.NotFound();
            });
        }

        private int ExpiresIn => int.Parse(settings["expiresIn"] ?? "14400");

        private string Local(string path) => Path.Combine(_files, path.TrimStart('/'));

        private string NewToken(string refresh)
        {
            var token = NewSecret();
            _tokens[token] = (DateTimeOffset.UtcNow.AddSeconds(ExpiresIn), refresh);
            return token;
        }

        /// <summary>
        /// The bearer token when it is known and not expired, else null.
        /// </summary>
        private string? Authorized(HttpRequest request)
        {
            var token = request.Headers.Authorization.ToString().Replace("Bearer ", string.Empty);
            lock (_lock) return _tokens.TryGetValue(token, out var entry) && entry.Expires > DateTimeOffset.UtcNow ? token : null;
        }

        private static IResult Unauthorized() => Results.Json(new { error_summary = "invalid_access_token/", error = new { tag = "invalid_access_token" } }, statusCode: 401);

        private static IResult TokenError(string description) => Results.Json(new { error = "invalid_grant", error_description = description }, statusCode: 400);

        private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

        public sealed record PathArg(string Path);
    }
}
