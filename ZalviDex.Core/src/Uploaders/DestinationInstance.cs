using ZalviDex.Uploaders.PluginSdk;

namespace ZalviDex.Core.Uploaders
{
    /// <summary>
    /// A configured upload destination: a provider plus the settings it was given.
    /// </summary>
    public sealed class DestinationInstance
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string ProviderName { get; set; } = string.Empty;

        /// <summary>
        /// The provider's settings as exported by it; null uses the provider's stored settings.
        /// </summary>
        public string? SettingsJson { get; set; }

        /// <summary>
        /// The category the instance was added to; null (as written before categories were kept) puts it in every
        /// category its provider supports.
        /// </summary>
        public UploaderCategory? Category { get; set; }

        /// <summary>
        /// The file extensions (without dot) the instance handles; empty handles all of its category.
        /// </summary>
        public List<string> FileTypes { get; set; } = new();
    }

    /// <summary>
    /// The contents of Destinations.json: every instance and the default one per file category.
    /// </summary>
    public sealed class DestinationsConfig
    {
        public List<DestinationInstance> Instances { get; set; } = new();
        public Dictionary<UploaderCategory, Guid> Defaults { get; set; } = new();
    }
}
