using System.Security.Cryptography;

namespace ZalviDex.Stubs
{
    /// <summary>
    /// Stand-in for the Bitly API under /bitly: POST /bitly/v4/shorten with the access token from the "bitly" settings
    /// keeps the long URL in memory and returns the short link /bitly/{hash}, which redirects (301) to it.
    /// </summary>
    public sealed class BitlyStub
    {
        private const string Prefix = "/bitly";

        private readonly object _lock = new();
        private readonly IConfiguration _settings;
        private readonly Dictionary<string, string> _links = new();

        public BitlyStub(IConfiguration settings)
        {
            _settings = settings;
        }

        public void Map(WebApplication app)
        {
            app.MapPost(Prefix + "/v4/shorten", (HttpRequest request, ShortenBody body) =>
            {
                if (request.Headers.Authorization != "Bearer " + (_settings["token"] ?? "zalvidex-token"))
                {
                    return Results.Json(new { message = "FORBIDDEN", description = "The access token is missing or invalid." }, statusCode: 403);
                }

                if (!Uri.TryCreate(body.long_url, UriKind.Absolute, out _))
                {
                    return Results.Json(new { message = "INVALID_ARG_LONG_URL" }, statusCode: 400);
                }

                var hash = RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 7);
                lock (_lock) _links[hash] = body.long_url!;
                // Unlike Bitly, whose links are on bit.ly or the domain asked for, the link here
                // points at this host; the domain only appears in the id.
                return Results.Json(new { link = $"{request.Scheme}://{request.Host}{Prefix}/{hash}", id = $"{body.domain ?? "bit.ly"}/{hash}", long_url = body.long_url });
            });

            app.MapMethods(Prefix + "/{hash}", new[] { "GET", "HEAD" }, (string hash) =>
            {
                lock (_lock) return _links.TryGetValue(hash, out var url) ? Results.Redirect(url, permanent: true) : Results.NotFound();
            });
        }

        public sealed record ShortenBody(string? long_url, string? domain);
    }
}
