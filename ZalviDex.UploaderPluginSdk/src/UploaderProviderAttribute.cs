namespace ZalviDex.Uploaders.PluginSdk
{
    /// <summary>
    /// Marks an <see cref="Uploader"/> class as a provider the host's plugin loader picks up.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class UploaderProviderAttribute : Attribute
    {
        public UploaderProviderAttribute(string name, UploaderCategory category)
        {
            Name = name;
            Category = category;
        }

        public string Name { get; }
        public UploaderCategory Category { get; }
        public FileFormat[] FileFormats { get; set; } = Array.Empty<FileFormat>();
        public string PluginName { get; set; } = string.Empty;
        public string AuthType { get; set; } = string.Empty;
        public string AuthInfoUrl { get; set; } = string.Empty;
        public string VersionInfoUrl { get; set; } = string.Empty;
        public string ImageResource { get; set; } = string.Empty;
    }

    /// <summary>
    /// What kind of destination a provider is; the host keeps a default destination per file category.
    /// </summary>
    public enum UploaderCategory
    {
        Image,
        Text,
        File,
        UrlShortener,
        Custom
    }

    /// <summary>
    /// The kinds of file a provider accepts.
    /// </summary>
    public enum FileFormat
    {
        Image,
        Text,
        Archive,
        Binary
    }

    /// <summary>
    /// Names of the authentication schemes a provider declares.
    /// </summary>
    public static class OAuthInfo
    {
        public const string AuthTypeAPIKey = "APIKey";
    }
}
