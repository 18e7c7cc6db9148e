/*
 * Answers the Pastebin login and paste calls and keeps every paste in memory, guarded by one lock,
 * until the server stops.
 */
using System.Net;
using System.Security.Cryptography;

namespace ZalviDex.Stubs
{
    /// <summary>
    /// Stand-in for Pastebin under /pastebin: one developer key and one account (key, user and password from the
    /// "pastebin" settings), the login and paste API (errors are "Bad API request, ..." texts with status 200, as the
    /// real API answers them), and pastes kept in memory, served at /pastebin/{key} (page) and /pastebin/raw/{key}.
    /// </summary>
    public sealed class PastebinStub
    {
        private const string Prefix = "/pastebin";

        private readonly object _lock = new();
        private readonly IConfiguration _settings;
        private readonly HashSet<string> _userKeys = new();
        private readonly Dictionary<string, Paste> _pastes = new();

        public PastebinStub(IConfiguration settings)
        {
            _settings = settings;
        }

        private string DevKey => _settings["key"] ?? "zalvidex-dev-key";

        public void Map(WebApplication app)
        {
            app.MapPost(Prefix + "/api/api_login.php", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                if (form["api_dev_key"] != DevKey)
                {
                    return Results.Text("Bad API request, invalid api_dev_key");
                }

                if (form["api_user_name"] != (_settings["user"] ?? "zalvidex") || form["api_user_password"] != (_settings["password"] ?? "password"))
                {
                    return Results.Text("Bad API request, invalid login");
                }

                var userKey = NewKey(32);
                lock (_lock) _userKeys.Add(userKey);
                return Results.Text(userKey);
            });

            app.MapPost(Prefix + "/api/api_post.php", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                string userKey = form["api_user_key"].ToString(), exposure = form["api_paste_private"].ToString();
                lock (_lock)
                {
                    var error = form["api_dev_key"] != DevKey ? "invalid api_dev_key"
                        : form["api_option"] != "paste" ? "invalid api_option"
                        : string.IsNullOrEmpty(form["api_paste_code"]) ? "api_paste_code was empty"
                        : userKey.Length > 0 && !_userKeys.Contains(userKey) ? "invalid api_user_key"
                        : exposure is not ("" or "0" or "1" or "2") || exposure == "2" && userKey.Length == 0 ? "invalid api_paste_private"
                        : null;
                    if (error != null)
                    {
                        return Results.Text("Bad API request, " + error);
                    }

                    // The privacy level is checked but never stored, and the expiry and format
                    // fields are never read. Unlike Pastebin, every paste stays readable by anyone
                    // at both addresses and never expires.
                    var paste = new Paste(NewKey(8), form["api_paste_name"].ToString(), form["api_paste_code"].ToString());
                    _pastes[paste.Key] = paste;
                    return Results.Text($"{request.Scheme}://{request.Host}{Prefix}/{paste.Key}");
                }
            });

            app.MapGet(Prefix + "/{key}", (string key) =>
            {
                lock (_lock)
                {
                    return _pastes.TryGetValue(key, out var paste)
                        ? Results.Content($"<html><body><h1>{WebUtility.HtmlEncode(paste.Title)}</h1><pre>{WebUtility.HtmlEncode(paste.Text)}</pre></body></html>", "text/html")
                        : Results.NotFound();
                }
            });

            app.MapGet(Prefix + "/raw/{key}", (string key) =>
            {
                lock (_lock) return _pastes.TryGetValue(key, out var paste) ? Results.Text(paste.Text) : Results.NotFound();
            });
        }

        private static string NewKey(int length) => RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", length);

        private sealed record Paste(string Key, string Title, string Text);
    }
}
