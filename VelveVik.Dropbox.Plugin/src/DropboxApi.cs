/*
 * Wraps Dropbox's OAuth 2 routes and API calls for one settings object. Sign-in goes AuthorizeUrl,
 * then ExchangeAsync, which hands the code to RequestTokenAsync; that stores the access token, the
 * refresh token and an absolute expiry time in the secret store. Each API call passes through
 * CallAsync, which takes a token from GetAccessTokenAsync (refreshing it first when it expires
 * within a minute) and sends through SendAsync, which throws on a non-2xx status and parses the
 * JSON answer. Instances share state only through the secret store, so separate instances see the
 * same sign-in.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalviDex.Common;
using ZalviDex.Common.UnifiedHttp;

namespace VelveVik.Dropbox.Plugin;

/// <summary>
/// Dropbox's OAuth 2 token route and API calls; the tokens live in the secret store and are refreshed when they expire.
/// </summary>
internal sealed class DropboxApi(DropboxSettings settings)
{
    internal const string SecretKey = "Dropbox.ClientSecret";
    private const string AccessKey = "Dropbox.AccessToken";
    private const string RefreshKey = "Dropbox.RefreshToken";
    private const string ExpiresKey = "Dropbox.ExpiresAt";

    /// <summary>
    /// Counts as signed in whenever an access token is stored, whether or not it has expired.
    /// </summary>
    public static bool IsSignedIn => SecretStore.Get(AccessKey) != null;

    /// <summary>
    /// The challenge and state go in unescaped, so callers must pass URL-safe text such as
    /// Base64Url. The redirect_uri parameter is left out when redirectUri is null.
    /// </summary>
    public string AuthorizeUrl(string challenge, string state, string? redirectUri) =>
        $"{settings.WebUrl}/oauth2/authorize?client_id={Uri.EscapeDataString(settings.ClientId)}&response_type=code&code_challenge={challenge}"
        + $"&code_challenge_method=S256&token_access_type=offline&state={state}"
        + (redirectUri == null ? string.Empty : "&redirect_uri=" + Uri.EscapeDataString(redirectUri));

    public Task ExchangeAsync(string code, string verifier, string? redirectUri)
    {
        // The code is trimmed because it may be pasted with surrounding whitespace; redirect_uri
        // must be sent only if the authorize URL carried one.
        var form = new Dictionary<string, string> { ["grant_type"] = "authorization_code", ["code"] = code.Trim(), ["code_verifier"] = verifier };
        if (redirectUri != null) form["redirect_uri"] = redirectUri;
        return RequestTokenAsync(form);
    }

    /// <summary>
    /// With no body the request is sent without content; otherwise the body is serialized to JSON
    /// with System.Text.Json.
    /// </summary>
    public Task<JsonNode?> PostAsync(string path, object? body = null) =>
        CallAsync(settings.ApiUrl + path, body == null ? null : new UnifiedStringContent(JsonSerializer.Serialize(body), "application/json"));

    public async Task<JsonNode?> CallAsync(string url, UnifiedHttpContent? content, string? apiArg = null)
    {
        var request = new UnifiedHttpRequest(HttpMethod.Post, url) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetAccessTokenAsync());
        // Content routes receive their JSON argument in this header because the request body
        // carries the file.
        if (apiArg != null) request.Headers.Add("Dropbox-API-Arg", apiArg);
        return await SendAsync(request);
    }

    public async Task SignOutAsync()
    {
        try
        {
            // Revoking goes through GetAccessTokenAsync too, so it can throw when nothing is
            // stored; every failure is only logged so the local tokens are removed regardless.
            await PostAsync("/2/auth/token/revoke");
        }
        catch (Exception ex)
        {
            DebugHelper.WriteLine($"Dropbox: token not revoked: {ex.Message}");
        }
        SecretStore.Remove(AccessKey);
        SecretStore.Remove(RefreshKey);
        SecretStore.Remove(ExpiresKey);
    }

    private async Task<string> GetAccessTokenAsync()
    {
        // Refreshes only when a refresh token is stored and the expiry is missing (read as 0) or
        // falls within the next 60 seconds. With an expiry of 1000 and a current time of 950, 950
        // + 60 = 1010 exceeds 1000, so the token is refreshed.
        if (SecretStore.Get(RefreshKey) is { } refresh && long.Parse(SecretStore.Get(ExpiresKey) ?? "0") < DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeSeconds())
        {
            await RequestTokenAsync(new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = refresh });
        }
        // Throws when no access token is stored, so no API call is sent without sign-in.
        return SecretStore.Get(AccessKey) ?? throw new InvalidOperationException("Sign in to Dropbox first.");
    }

    private async Task RequestTokenAsync(Dictionary<string, string> form)
    {
        // The client ID is always sent; the client secret only when a non-empty one is stored.
        form["client_id"] = settings.ClientId;
        if (SecretStore.Get(SecretKey) is { Length: > 0 } secret) form["client_secret"] = secret;
        // Only values are escaped, since the keys are fixed ASCII names.
        var body = string.Join("&", form.Select(pair => pair.Key + "=" + Uri.EscapeDataString(pair.Value)));
        var token = (await SendAsync(new UnifiedHttpRequest(HttpMethod.Post, settings.ApiUrl + "/oauth2/token")
        {
            Content = new UnifiedStringContent(body, "application/x-www-form-urlencoded")
        }))!;
        SecretStore.Set(AccessKey, (string)token["access_token"]!);
        // The stored refresh token is overwritten only when the answer has one, so a refresh
        // answer without one keeps the old token.
        if (token["refresh_token"] is { } refresh) SecretStore.Set(RefreshKey, (string)refresh!);
        // A missing expires_in counts as 14400 seconds; at a current Unix time of 1000 the stored
        // expiry is then 15400.
        SecretStore.Set(ExpiresKey, DateTimeOffset.UtcNow.AddSeconds((double?)token["expires_in"] ?? 14400).ToUnixTimeSeconds().ToString());
    }

    private static async Task<JsonNode?> SendAsync(UnifiedHttpRequest request)
    {
        var response = await UploaderHttpFactory.Instance.CreateClient("Dropbox").SendAsync(request);
        var body = await response.ReadAsStringAsync();
        if ((int)response.StatusCode is < 200 or > 299)
        {
            throw new HttpRequestException($"Dropbox answered {(int)response.StatusCode}: {body}");
        }
        // An empty body returns null instead of being parsed.
        return body.Length == 0 ? null : JsonNode.Parse(body);
    }
}
