using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalviDex.Common;
using ZalviDex.History;
using ZalviDex.UploaderPluginSdk;
using ZalviDex.Uploaders.PluginSdk;
using ZalviDex.Uploaders.PluginSdk.Platform;

namespace ZalviDex.Core.Uploaders
{
    /// <summary>
    /// The host's one way to upload: the default destination of the file's category runs the upload off the UI thread.
    /// </summary>
    public sealed class UploadService
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter() }
        };

        private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".tif", ".tiff", ".ico", ".heic", ".avif"
        };

        private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".txt", ".log", ".md", ".json", ".xml", ".csv", ".html", ".htm", ".css", ".js", ".cs", ".ini", ".yaml", ".yml"
        };

        private DestinationsConfig _config = new();

        public static UploadService Instance { get; } = new();

        public IReadOnlyList<UploaderProviderInfo> Providers { get; private set; } = Array.Empty<UploaderProviderInfo>();

        private static string DestinationsFilePath => Path.Combine(SettingsManager.PersonalFolder, "Destinations.json");

        /// <summary>
        /// Points the plugins' settings into the personal folder, loads the plugins and reads the destinations.
        /// </summary>
        public void Load(string pluginsFolder)
        {
            PluginSettingsManager.SettingsFolder = Path.Combine(SettingsManager.PersonalFolder, "PluginSettings");
            Providers = PluginLoader.Load(pluginsFolder);
            DebugHelper.WriteLine(Providers.Count == 0
                ? "No uploader plugins loaded."
                : $"Uploader plugins loaded: {string.Join(", ", Providers.Select(provider => provider.Name))}");
            _config = new DestinationsConfig();
            try
            {
                if (File.Exists(DestinationsFilePath))
                {
                    _config = JsonSerializer.Deserialize<DestinationsConfig>(File.ReadAllText(DestinationsFilePath), JsonOptions) ?? new DestinationsConfig();
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                DebugHelper.WriteException(ex, $"{DestinationsFilePath} could not be read; no destinations are set");
            }
        }

        /// <summary>
        /// Adds the providers of plugins installed since start; the ones already loaded are kept.
        /// </summary>
        public IReadOnlyList<UploaderProviderInfo> LoadInstalledPlugins(string pluginsFolder)
        {
            var added = PluginLoader.Load(pluginsFolder).Where(provider => FindProvider(provider.Name) == null).ToList();
            Providers = Providers.Concat(added).ToList();
            return added;
        }

        public UploaderProviderInfo? FindProvider(string providerName) =>
            Providers.FirstOrDefault(provider => provider.Name == providerName);

        /// <summary>
        /// The provider's first destination, or a new one that becomes the default of each category
        /// the provider's file formats serve and that has no default yet.
        /// </summary>
        public DestinationInstance GetOrAddInstance(UploaderProviderInfo provider)
        {
            var instance = _config.Instances.FirstOrDefault(item => item.ProviderName == provider.Name);
            if (instance != null)
            {
                return instance;
            }

            instance = new DestinationInstance { Name = provider.Name, ProviderName = provider.Name };
            _config.Instances.Add(instance);
            foreach (var category in provider.Attribute.FileFormats.Select(GetCategory).Distinct())
            {
                _config.Defaults.TryAdd(category, instance.Id);
            }

            Save();
            return instance;
        }

        public DestinationInstance? GetDefaultInstance(UploaderCategory category) =>
            _config.Defaults.TryGetValue(category, out var id) ? _config.Instances.FirstOrDefault(item => item.Id == id) : null;

        /// <summary>
        /// Stores the provider's current settings (those of its open settings window) in the instance.
        /// </summary>
        public void ExportInstanceSettings(DestinationInstance instance)
        {
            var json = (FindProvider(instance.ProviderName)?.Uploader as IUploaderConfigSettings)?.GetConfigSettingsJson();
            if (json != null)
            {
                instance.SettingsJson = json;
                Save();
            }
        }

        /// <summary>
        /// Gives the instance's settings to its provider.
        /// </summary>
        public void ImportInstanceSettings(DestinationInstance instance)
        {
            (FindProvider(instance.ProviderName)?.Uploader as IUploaderConfigSettings)?.SetConfigSettingsJson(instance.SettingsJson);
        }

        public Task<UploadResult> UploadFileAsync(string filePath)
        {
            var category = GetCategory(filePath);
            var instance = GetDefaultInstance(category);
            if (instance == null)
            {
                return Task.FromResult(new UploadResult { IsSuccess = false, Response = $"No upload destination is set for {category} files." });
            }

            var provider = FindProvider(instance.ProviderName);
            if (provider == null)
            {
                return Task.FromResult(new UploadResult { IsSuccess = false, Response = $"The uploader '{instance.ProviderName}' of the destination '{instance.Name}' is not loaded." });
            }

            // An open settings window keeps its values: they are exported before the instance's settings go back in.
            ExportInstanceSettings(instance);
            ImportInstanceSettings(instance);
            DebugHelper.WriteLine($"Uploading {filePath} to {instance.Name}.");
            return Task.Run(() =>
            {
                UploadResult result;
                try
                {
                    using var stream = File.OpenRead(filePath);
                    result = provider.Uploader.Upload(stream, Path.GetFileName(filePath));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    result = new UploadResult { IsSuccess = false, Response = $"{filePath} could not be read: {ex.Message}" };
                }

                DebugHelper.WriteLine(result.IsSuccess ? $"Upload finished: {result.URL}" : $"Upload failed: {result.Response}");
                if (result.IsSuccess)
                {
                    HistoryManager.Instance.AddHistoryItem(new HistoryItem { FilePath = filePath, URL = result.URL, DateTime = DateTime.Now });
                }
                return result;
            });
        }

        public static UploaderCategory GetCategory(string filePath)
        {
            var extension = Path.GetExtension(filePath);
            return ImageExtensions.Contains(extension) ? UploaderCategory.Image
                : TextExtensions.Contains(extension) ? UploaderCategory.Text
                : UploaderCategory.File;
        }

        private static UploaderCategory GetCategory(FileFormat format) => format switch
        {
            FileFormat.Image => UploaderCategory.Image,
            FileFormat.Text => UploaderCategory.Text,
            _ => UploaderCategory.File,
        };

        private void Save()
        {
            Directory.CreateDirectory(SettingsManager.PersonalFolder);
            File.WriteAllText(DestinationsFilePath, JsonSerializer.Serialize(_config, JsonOptions));
        }
    }
}
