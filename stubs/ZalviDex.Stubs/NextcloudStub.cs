/*
 * Imitates Nextcloud endpoints for one account. A login flow hands out an app password, and the
 * WebDAV and OCS routes check it through Basic authentication. Files live under the account's
 * folder in files, while chunked uploads collect in uploads until a MOVE joins them. Flows, app
 * passwords and shares are kept in memory under one lock.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ZalviDex.Stubs
{
    /// <summary>
    /// Stand-in for a Nextcloud server under /nextcloud: login flow v2 with an approve page
    /// (/nextcloud/login/v2/flow/{id}), status.php, the OCS user and capabilities, WebDAV MKCOL/PUT of the one
    /// account's files, chunked upload v2 (MKCOL, PUT chunks, MOVE .file) and public link shares served at
    /// /nextcloud/s/{token} (with password and expiry). The account is "admin" ("nextcloud" settings: user, name).
    /// </summary>
    public sealed class NextcloudStub
    {
        private const string Prefix = "/nextcloud";

        private readonly object _lock = new();
        private readonly string _files;
        private readonly string _uploads;
        private readonly IConfiguration _settings;
        private readonly Dictionary<string, Flow> _flows = new();
        private readonly HashSet<string> _appPasswords = new();
        private readonly Dictionary<string, Share> _shares = new();

        public NextcloudStub(string dataFolder, IConfiguration settings)
        {
            _files = Path.Combine(dataFolder, "files");
            _uploads = Path.Combine(dataFolder, "uploads");
            _settings = settings;
            Directory.CreateDirectory(_uploads);
            Directory.CreateDirectory(Path.Combine(_files, User));
        }

        private string User => _settings["user"] ?? "admin";

        public void Map(WebApplication app)
        {
            var api = app.MapGroup(Prefix);

            api.MapPost("/index.php/login/v2", (HttpRequest request) =>
            {
                var flow = new Flow(NewSecret(), NewSecret());
                lock (_lock) _flows[flow.Id] = flow;
                return Results.Json(new { poll = new { token = flow.Token, endpoint = Base(request) + "/index.php/login/v2/poll" }, login = Base(request) + "/login/v2/flow/" + flow.Id });
            });

            api.MapGet("/login/v2/flow/{id}", (string id) => FindFlow(id) == null ? Results.NotFound() : Results.Content(
                $"<html><body><h1>Connect to your account</h1><p>ZalviDex wants to sign in as {User}.</p><form method=\"post\" action=\"{Prefix}/login/v2/grant/{id}\"><button>Grant access</button></form></body></html>", "text/html"));

            // Granting asks for no login here; Nextcloud makes the user sign in before approving a
            // flow.
            api.MapPost("/login/v2/grant/{id}", (string id) =>
            {
                var flow = FindFlow(id);
                if (flow == null) return Results.NotFound();
                lock (_lock) _appPasswords.Add(flow.AppPassword = NewSecret());
                return Results.Content("<html><body><h1>Account connected</h1><p>You may close this window.</p></body></html>", "text/html");
            });

            api.MapPost("/index.php/login/v2/poll", async (HttpRequest request) =>
            {
                var token = (await request.ReadFormAsync())["token"].ToString();
                lock (_lock)
                {
                    var flow = _flows.Values.FirstOrDefault(item => item.Token == token && item.AppPassword != null);
                    if (flow == null) return Results.NotFound();
                    _flows.Remove(flow.Id);
                    return Results.Json(new { server = Base(request), loginName = User, appPassword = flow.AppPassword });
                }
            });

            api.MapGet("/status.php", () => Results.Json(new { installed = true, maintenance = false, versionstring = _settings["version"] ?? "30.0.4", productname = "Nextcloud" }));

            api.MapGet("/ocs/v2.php/cloud/user", (HttpRequest request) => Authorized(request, () => Ocs(new { id = User, displayname = _settings["name"] ?? "Admin" })));

            // What this stand-in itself supports: public links with password and expiry, chunked upload v2; no search.
            api.MapGet("/ocs/v2.php/cloud/capabilities", (HttpRequest request) => Authorized(request, () => Ocs(new
            {
                capabilities = new
                {
                    theming = new { name = "Nextcloud Stand-in" },
                    files_sharing = new { @public = new { enabled = true, password = new { enforced = false }, expire_date = new { enabled = false } } },
                    dav = new { chunking = "1.0" }
                }
            })));

            api.MapMethods("/remote.php/dav/files/{user}/{**path}", new[] { "MKCOL" }, (HttpRequest request, string user, string path) => Authorized(request, user, () =>
            {
                var folder = FilePath(path);
                if (Directory.Exists(folder) || File.Exists(folder)) return Results.StatusCode(405);
                if (!Directory.Exists(Path.GetDirectoryName(folder))) return Results.Conflict();
                Directory.CreateDirectory(folder);
                return Results.StatusCode(201);
            }));

            api.MapPut("/remote.php/dav/files/{user}/{**path}", (HttpRequest request, string user, string path) => Authorized(request, user, async () =>
            {
                var file = FilePath(path);
                if (!Directory.Exists(Path.GetDirectoryName(file))) return Results.Conflict();
                // Always answers 201, even when an existing file is overwritten, where Nextcloud
                // answers 204.
                await using (var stream = File.Create(file)) await request.Body.CopyToAsync(stream);
                return Results.StatusCode(201);
            }));

            api.MapMethods("/remote.php/dav/uploads/{user}/{id}", new[] { "MKCOL" }, (HttpRequest request, string user, string id) => Authorized(request, user, () =>
            {
                Directory.CreateDirectory(UploadPath(id));
                return Results.StatusCode(201);
            }));

            api.MapPut("/remote.php/dav/uploads/{user}/{id}/{number:int}", (HttpRequest request, string user, string id, int number) => Authorized(request, user, async () =>
            {
                if (!Directory.Exists(UploadPath(id))) return Results.NotFound();
                await using (var stream = File.Create(Path.Combine(UploadPath(id), number.ToString()))) await request.Body.CopyToAsync(stream);
                return Results.StatusCode(201);
            }));

            // Joins the chunks in the order of their numbers into the Destination file.
            api.MapMethods("/remote.php/dav/uploads/{user}/{id}/.file", new[] { "MOVE" }, (HttpRequest request, string user, string id) => Authorized(request, user, async () =>
            {
                var marker = $"{Prefix}/remote.php/dav/files/{user}/";
                var destination = Uri.UnescapeDataString(new Uri(request.Headers["Destination"].ToString()).AbsolutePath);
                if (!Directory.Exists(UploadPath(id)) || !destination.StartsWith(marker)) return Results.BadRequest();
                var file = FilePath(destination[marker.Length..]);
                if (!Directory.Exists(Path.GetDirectoryName(file))) return Results.Conflict();
                await using (var stream = File.Create(file))
                {
                    foreach (var chunk in Directory.GetFiles(UploadPath(id)).OrderBy(name => int.Parse(Path.GetFileName(name))))
                    {
                        await using var part = File.OpenRead(chunk);
                        await part.CopyToAsync(stream);
                    }
                }

                Directory.Delete(UploadPath(id), true);
                return new FileInfo(file).Length.ToString() == request.Headers["OC-Total-Length"].ToString() ? Results.StatusCode(201) : Results.BadRequest("OC-Total-Length does not match");
            }));

            api.MapPost("/ocs/v2.php/apps/files_sharing/api/v1/shares", (HttpRequest request) => Authorized(request, async () =>
            {
                var form = await request.ReadFormAsync();
                var path = form["path"].ToString();
                // Only existing files can be shared, and shareType is never read, so every share
                // is a public link (type 3); Nextcloud also shares folders and has other share
                // types.
                if (!File.Exists(FilePath(path))) return Results.Json(new { ocs = new { meta = new { status = "failure", statuscode = 404, message = "Wrong path, file/folder does not exist" } } }, statusCode: 404);
                var expireDate = form["expireDate"].ToString();
                var share = new Share(NewSecret()[..15], path, form["password"].ToString(), expireDate.Length > 0 ? DateTime.Parse(expireDate) : null);
                lock (_lock) _shares[share.Token] = share;
                return Ocs(new { id = share.Token, share_type = 3, token = share.Token, path, url = Base(request) + "/s/" + share.Token, expiration = share.Expiration?.ToString("yyyy-MM-dd 00:00:00") });
            }));

            // A share with a password asks for it; the form posts it back to the same address.
            api.MapMethods("/s/{token}", new[] { "GET", "POST" }, async (HttpRequest request, string token) =>
            {
                Share? share;
                lock (_lock) share = _shares.GetValueOrDefault(token);
                if (share == null || share.Expiration < DateTime.Today || !File.Exists(FilePath(share.Path))) return Results.NotFound();
                if (share.Password.Length > 0)
                {
                    var password = request.HasFormContentType ? (await request.ReadFormAsync())["password"].ToString() : null;
                    if (password != share.Password)
                    {
                        return Results.Content("<html><body><form method=\"post\"><p>This share is password-protected</p><input type=\"password\" name=\"password\"/><button>Open</button></form></body></html>",
                            "text/html", statusCode: password == null ? 401 : 403);
                    }
                }

                // The file itself is sent, where Nextcloud serves a share page with a download
                // link.
                return Results.File(FilePath(share.Path), "application/octet-stream", Path.GetFileName(share.Path));
            });
        }

        private Flow? FindFlow(string id)
        {
            lock (_lock) return _flows.GetValueOrDefault(id);
        }

        private Task<IResult> Authorized(HttpRequest request, string user, Func<Task<IResult>> handler) =>
            user != User ? Task.FromResult(Results.StatusCode(403)) : Authorized(request, handler);

        private Task<IResult> Authorized(HttpRequest request, string user, Func<IResult> handler) => Authorized(request, user, () => Task.FromResult(handler()));

        private Task<IResult> Authorized(HttpRequest request, Func<IResult> handler) => Authorized(request, () => Task.FromResult(handler()));

        private async Task<IResult> Authorized(HttpRequest request, Func<Task<IResult>> handler)
        {
            var header = request.Headers.Authorization.ToString();
            var credentials = header.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])).Split(':', 2) : Array.Empty<string>();
            bool valid;
            // Only app passwords from a granted flow are accepted; Nextcloud also accepts the
            // account password.
            lock (_lock) valid = credentials.Length == 2 && credentials[0] == User && _appPasswords.Contains(credentials[1]);
            return valid ? await handler() : Results.StatusCode(401);
        }

        /// <summary>
        /// The account's file at a WebDAV path; paths that leave the account's folder are refused.
        /// </summary>
        private string FilePath(string path)
        {
            var root = Path.GetFullPath(Path.Combine(_files, User));
            var full = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
            return full.StartsWith(root) ? full.TrimEnd('/') : throw new BadHttpRequestException("Path outside the account");
        }

        private string UploadPath(string id) => Path.Combine(_uploads, Path.GetFileName(id));

        private static string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}{Prefix}";

        private static IResult Ocs(object data) => Results.Json(new { ocs = new { meta = new { status = "ok", statuscode = 200, message = "OK" }, data } });

        private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

        private sealed record Flow(string Id, string Token)
        {
            public string? AppPassword { get; set; }
        }

        private sealed record Share(string Token, string Path, string Password, DateTime? Expiration);
    }
}
