using System.Net;
using System.Security.Cryptography;

namespace ZalviDex.Stubs
{
    /// <summary>
    /// Stand-in for GitHub under /github, laid out as GitHub Enterprise (API under /github/api/v3): one OAuth app
    /// (clientId and clientSecret from the "github" settings), the authorize page that hands out a code, the token route
    /// that exchanges it once, and gists kept in memory, served at /github/gist/{id} (page) and /github/gist/{id}/raw/{file}.
    /// </summary>
    public sealed class GitHubStub
    {
        private const string Prefix = "/github";

        private readonly object _lock = new();
        private readonly IConfiguration _settings;
        private readonly HashSet<string> _codes = new();
        private readonly HashSet<string> _tokens = new();
        private readonly Dictionary<string, Gist> _gists = new();

        public GitHubStub(IConfiguration settings)
        {
            _settings = settings;
        }

        private string ClientId => _settings["clientId"] ?? "zalvidex-client";
        private string ClientSecret => _settings["clientSecret"] ?? "zalvidex-secret";

        public void Map(WebApplication app)
        {
            // GitHub redirects to the app's callback URL with the code and state; here
            // redirect_uri and state are not read and the code is only shown on a page.
            app.MapGet(Prefix + "/login/oauth/authorize", (string? client_id) =>
            {
                if (client_id != ClientId)
                {
                    return Results.NotFound();
                }

                var code = NewSecret();
                lock (_lock) _codes.Add(code);
                return Results.Content($"<html><body><h1>Authorized</h1><p>Callback: http://127.0.0.1/callback?code={code}</p><p>Code: {code}</p></body></html>", "text/html");
            });

            // The body binds only as JSON and the answer is always JSON, where GitHub also takes
            // form fields and answers form-encoded unless JSON is asked for.
            app.MapPost(Prefix + "/login/oauth/access_token", (TokenBody body) =>
            {
                lock (_lock)
                {
                    if (body.client_id != ClientId || body.client_secret != ClientSecret)
                    {
                        return Results.Json(new { error = "incorrect_client_credentials", error_description = "The client_id and/or client_secret passed are incorrect." });
                    }

                    if (body.code == null || !_codes.Remove(body.code))
                    {
                        return Results.Json(new { error = "bad_verification_code", error_description = "The code passed is incorrect or expired." });
                    }

                    var token = "gho_" + NewSecret();
                    _tokens.Add(token);
                    return Results.Json(new { access_token = token, token_type = "bearer", scope = "gist" });
                }
            });

            app.MapPost(Prefix + "/api/v3/gists", (HttpRequest request, GistBody body) =>
            {
                // Only the Bearer scheme works; GitHub also accepts "token" followed by the value,
                // which here ends in 401.
                var token = request.Headers.Authorization.ToString().Replace("Bearer ", string.Empty);
                lock (_lock)
                {
                    if (!_tokens.Contains(token))
                    {
                        return Results.Json(new { message = "Bad credentials" }, statusCode: 401);
                    }

                    if (body.files is not { Count: > 0 })
                    {
                        return Results.Json(new { message = "Validation Failed" }, statusCode: 422);
                    }

                    // The description is dropped and never returned, unlike GitHub, which keeps
                    // and returns it.
                    var gist = new Gist(NewSecret()[..20], body.@public, body.files.ToDictionary(file => file.Key, file => file.Value.content ?? string.Empty));
                    _gists[gist.Id] = gist;
                    var url = $"{request.Scheme}://{request.Host}{Prefix}/gist/{gist.Id}";
                    var files = gist.Files.Keys.ToDictionary(name => name, name => new { filename = name, raw_url = $"{url}/raw/{Uri.EscapeDataString(name)}" });
                    return Results.Json(new { id = gist.Id, html_url = url, @public = gist.Public, files }, statusCode: 201);
                }
            });

            app.MapGet(Prefix + "/gist/{id}", (string id) =>
            {
                lock (_lock)
                {
                    return _gists.TryGetValue(id, out var gist)
                        ? Results.Content($"<html><body><h1>{(gist.Public ? "Public" : "Secret")} gist {id}</h1>"
                            + string.Concat(gist.Files.Select(file => $"<h2>{WebUtility.HtmlEncode(file.Key)}</h2><pre>{WebUtility.HtmlEncode(file.Value)}</pre>")) + "</body></html>", "text/html")
                        : Results.NotFound();
                }
            });

            app.MapGet(Prefix + "/gist/{id}/raw/{file}", (string id, string file) =>
            {
                lock (_lock) return _gists.TryGetValue(id, out var gist) && gist.Files.TryGetValue(file, out var content) ? Results.Text(content) : Results.NotFound();
            });
        }

        private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();

        private sealed record Gist(string Id, bool Public, Dictionary<string, string> Files);

        public sealed record TokenBody(string? client_id, string? client_secret, string? code);

        public sealed record GistFile(string? content);

        public sealed record GistBody(string? description, bool @public, Dictionary<string, GistFile>? files);
    }
}
