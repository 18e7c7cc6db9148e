namespace ZalviDex.Uploaders.PluginSystem
{
    /// <summary>
    /// The plugin API version this host offers. A package's manifest names the version it needs: it runs on
    /// the same major version with an equal or lower minor version.
    /// </summary>
    public static class PluginApi
    {
        public static readonly Version Version = new(1, 0);

        public static bool IsCompatible(string? apiVersion) =>
            Version.TryParse(apiVersion, out var needed) && needed.Major == Version.Major && needed.Minor <= Version.Minor;
    }

    /// <summary>
    /// A plugin as a registry's index lists it; a package's manifest.json holds the same fields without the download address.
    /// </summary>
    public sealed class CommunityPluginIndexEntry
    {
        public string PluginId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string ApiVersion { get; set; } = string.Empty;
        public string[] Dependencies { get; set; } = Array.Empty<string>();
        public string? DownloadUrl { get; set; }
    }
}
