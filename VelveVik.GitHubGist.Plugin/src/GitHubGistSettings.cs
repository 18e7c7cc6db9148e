using ZalviDex.UploaderPluginSdk;

namespace VelveVik.GitHubGist.Plugin;

/// <summary>
/// The plugin's stored settings (GitHubGist.json); the client secret and the access token are in the secret store.
/// </summary>
public sealed class GitHubGistSettings
{
    public const string Name = "GitHubGist";
    public const string ClientSecretKey = "GitHubGist.ClientSecret";
    public const string AccessTokenKey = "GitHubGist.AccessToken";

    public string ClientId { get; set; } = string.Empty;
    public bool IsPublic { get; set; }
    public bool UseRawUrl { get; set; }

    /// <summary>
    /// The API address; empty is the public GitHub API.
    /// </summary>
    public string CustomApiUrl { get; set; } = string.Empty;

    public string GetApiUrl() => string.IsNullOrWhiteSpace(CustomApiUrl) ? "https://api.github.com" : CustomApiUrl.Trim().TrimEnd('/');

    /// <summary>
    /// The web address of the login pages: github.com, or the API address without its "/api/v3" (GitHub Enterprise).
    /// </summary>
    public string GetWebUrl() => string.IsNullOrWhiteSpace(CustomApiUrl) ? "https://github.com" : GetApiUrl().Replace("/api/v3", string.Empty);

    public static GitHubGistSettings Load() => PluginSettingsManager.Load<GitHubGistSettings>(Name);

    public Task SaveAsync() => PluginSettingsManager.SaveAsync(Name, this);
}
