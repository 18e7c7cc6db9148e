/*
 * Makes the Nextcloud HTTP calls through one named client from the host's factory. SendAsync is
 * the base: it adds the OCS header and, when given settings, Basic authentication from the login
 * name and the app password in the secret store. GetJsonAsync adds a status check and JSON
 * parsing. RefreshProfileAsync fills the profile and capability flags that UploadAsync later reads
 * to choose a chunked upload; UploadAsync creates the folders, sends the file and can post a
 * public share.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using ZalviDex.Common;
using ZalviDex.Common.UnifiedHttp;

namespace VelveVik.Nextcloud.Plugin;

/// <summary>
/// The Nextcloud calls: login flow v2, status and OCS profile, WebDAV upload (chunked v2) and public shares.
/// </summary>
internal static class NextcloudApi
{
    /// <summary>
    /// WebDAV's create-collection method, which HttpMethod has no static member for.
    /// </summary>
    private static readonly HttpMethod Mkcol = new("MKCOL");

    /// <summary>
    /// Adds https:// when the address has no scheme and drops trailing slashes.
    /// </summary>
    public static string NormalizeServerUrl(string url)
    {
        url = url.Trim().TrimEnd('/');
        return url.Length == 0 || url.Contains("://") ? url : "https://" + url;
    }

    /// <summary>
    /// Null values are left out and only values are escaped, so ("token","a b") and ("x",null) give
    /// "token=a%20b".
    /// </summary>
    public static UnifiedStringContent Form(params (string Name, string? Value)[] fields) => new(
        string.Join("&", fields.Where(field => field.Value != null).Select(field => field.Name + "=" + Uri.EscapeDataString(field.Value!))),
        "application/x-www-form-urlencoded");

    public static Task<UnifiedHttpResponse> SendAsync(HttpMethod method, string url, NextcloudSettings? account = null, UnifiedHttpContent? content = null, params (string, string)[] headers)
    {
        var request = new UnifiedHttpRequest(method, url) { Content = content };
        request.Headers.Add("User-Agent", "ZalviDex");
        request.Headers.Add("OCS-APIRequest", "true");
        if (account != null)
        {
            // The app password is read on each request; a missing secret interpolates as empty,
            // giving "login:".
            var credentials = $"{account.LoginName}:{SecretStore.Get(NextcloudSettings.AppPasswordKey)}";
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
        }

        foreach (var (name, value) in headers) request.Headers.Add(name, value);
        return UploaderHttpFactory.Instance.CreateClient("Nextcloud").SendAsync(request);
    }

    public static async Task<JObject> GetJsonAsync(HttpMethod method, string url, NextcloudSettings? account = null, UnifiedHttpContent? content = null)
    {
        var response = await SendAsync(method, url, account, content);
        // A failed status throws before the body is parsed.
        response.EnsureSuccessStatusCode();
        return JObject.Parse(await response.ReadAsStringAsync());
    }

    /// <summary>
    /// Fills the server profile, the account and the capability flags.
    /// </summary>
    public static async Task RefreshProfileAsync(NextcloudSettings s)
    {
        // Sent without credentials.
        var status = await GetJsonAsync(HttpMethod.Get, s.ServerUrl + "/status.php");
        s.ServerProductName = (string?)status["productname"];
        s.ServerVersion = (string?)status["versionstring"];
        var user = (await GetJsonAsync(HttpMethod.Get, s.ServerUrl + "/ocs/v2.php/cloud/user?format=json", s)).SelectToken("ocs.data")!;
        s.UserId = (string?)user["id"];
        s.DisplayName = (string?)user["displayname"];
        var capabilities = (await GetJsonAsync(HttpMethod.Get, s.ServerUrl + "/ocs/v2.php/cloud/capabilities?format=json", s)).SelectToken("ocs.data.capabilities")!;
        var publicLinks = capabilities.SelectToken("files_sharing.public");
        s.ThemeName = (string?)capabilities.SelectToken("theming.name");
        // Public links count only when enabled is true; for passwords and expiry, the key merely
        // has to be there.
        s.SupportsPublicLinks = (bool?)publicLinks?["enabled"] == true;
        s.SupportsSharePasswords = publicLinks?["password"] != null;
        s.SupportsShareExpiry = publicLinks?["expire_date"] != null;
        s.SupportsChunkedUpload = capabilities.SelectToken("dav.chunking") != null;
        // Any property under dav whose name starts with "search" sets the flag.
        s.SupportsSearch = capabilities["dav"]?.Children<JProperty>().Any(property => property.Name.StartsWith("search")) == true;
    }

    /// <summary>
    /// Creates the folders of the remote path, uploads the file (in chunks when set, supported and larger than a
    /// chunk) and returns its public share URL, or its WebDAV URL when no share is made.
    /// </summary>
    public static async Task<string> UploadAsync(NextcloudSettings s, Stream stream, string fileName)
    {
        // The user id is preferred over the login name in WebDAV paths.
        var user = Uri.EscapeDataString(s.UserId ?? s.LoginName);
        var path = string.Empty;
        // Each segment gets its own MKCOL, so "A/B" creates /A and then /A/B.
        foreach (var part in NamePattern.Expand(s.RemotePath, fileName).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            path += "/" + part;
            var folder = await SendAsync(Mkcol, $"{s.ServerUrl}/remote.php/dav/files/{user}{Escape(path)}", s);
            // WebDAV answers 405 for a folder that already exists, so that status is let through;
            // any other failure throws.
            if (folder.StatusCode != HttpStatusCode.MethodNotAllowed) folder.EnsureSuccessStatusCode();
        }

        path += "/" + fileName;
        var target = $"{s.ServerUrl}/remote.php/dav/files/{user}{Escape(path)}";
        // 10 MiB gives 10485760 bytes; the cast drops fractions of a byte.
        var chunkSize = (long)(s.ChunkSizeMiB * 1024 * 1024);
        // Needs a stream with a known Length; a file of exactly one chunk size still goes as a
        // single PUT, because the test is greater-than.
        if (s.UseChunkedUpload && s.SupportsChunkedUpload && stream.Length > chunkSize)
        {
            // A new GUID keeps each upload's staging folder apart.
            var upload = $"{s.ServerUrl}/remote.php/dav/uploads/{user}/zalvidex-{Guid.NewGuid():N}";
            // The total length goes with every chunk and with the final MOVE.
            var length = ("OC-Total-Length", stream.Length.ToString());
            (await SendAsync(Mkcol, upload, s, null, ("Destination", target))).EnsureSuccessStatusCode();
            // One buffer is reused; each chunk wraps only the bytes read into it.
            var buffer = new byte[chunkSize];
            for (var number = 1; stream.Position < stream.Length; number++)
            {
                // The buffer is filled unless the stream ends, so 25 MiB in 10 MiB chunks sends
                // parts 1 and 2 of 10 MiB and part 3 of 5 MiB.
                var read = await stream.ReadAtLeastAsync(buffer, buffer.Length, false);
                var chunk = new UnifiedStreamContent(new MemoryStream(buffer, 0, read), "application/octet-stream");
                (await SendAsync(HttpMethod.Put, $"{upload}/{number}", s, chunk, ("Destination", target), length)).EnsureSuccessStatusCode();
            }

            (await SendAsync(new HttpMethod("MOVE"), upload + "/.file", s, null, ("Destination", target), length)).EnsureSuccessStatusCode();
        }
        else
        {
            (await SendAsync(HttpMethod.Put, target, s, new UnifiedStreamContent(stream, "application/octet-stream"))).EnsureSuccessStatusCode();
        }

        // Without a share, the WebDAV URL is the result.
        if (!s.CreateShare)
        {
            return target;
        }

        // The share takes the user-relative path, not the WebDAV URL; the password goes only when
        // a non-empty one is stored, and the expiry is today plus the days, as yyyy-MM-dd.
        var share = await GetJsonAsync(HttpMethod.Post, s.ServerUrl + "/ocs/v2.php/apps/files_sharing/api/v1/shares?format=json", s, Form(
            ("path", path),
            ("shareType", "3"),
            ("password", SecretStore.Get(NextcloudSettings.SharePasswordKey) is { Length: > 0 } password ? password : null),
            ("expireDate", s.AutoExpireShare ? DateTime.Today.AddDays((double)s.ShareExpireDays).ToString("yyyy-MM-dd") : null)));
        return (string)share.SelectToken("ocs.data.url")!;
    }

    /// <summary>
    /// Escapes each segment but keeps the slashes, so "/My Pics/a#b.png" becomes
    /// "/My%20Pics/a%23b.png".
    /// </summary>
    private static string Escape(string path) => string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
}
