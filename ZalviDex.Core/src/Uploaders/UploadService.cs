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
    /// The host's one way to upload: a destination of the file's category runs the upload off the UI thread.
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

        private static readonly HashSet<string> FileExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".zip", ".7z", ".rar", ".tar", ".gz", ".pdf", ".doc", ".docx", ".mp4", ".webm", ".mkv", ".mov", ".mp3", ".wav", ".exe", ".deb"
        };

        private DestinationsConfig _config = new();

        // Per provider, the instance whose settings its one uploader object holds now.
        private readonly Dictionary<string, DestinationInstance> _held = new();

        // Per provider, taken while an upload or shortening loads and uses its settings.
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> _busy = new();

        public static UploadService Instance { get; } = new();

        public IReadOnlyList<UploaderProviderInfo> Providers { get; private set; } = Array.Empty<UploaderProviderInfo>();

        public string PluginsFolder { get; private set; } = string.Empty;

        private static string DestinationsFilePath => Path.Combine(SettingsManager.PersonalFolder, "Destinations.json");

        public static string LegacyConfigPath => Path.Combine(SettingsManager.PersonalFolder, "UploadersConfig.json");

        /// <summary>
        /// Points the plugins' settings into the personal folder, loads the plugins and reads the destinations.
        /// </summary>
        public void Load(string pluginsFolder)
        {
            PluginSettingsManager.SettingsFolder = Path.Combine(SettingsManager.PersonalFolder, "PluginSettings");
            PluginsFolder = pluginsFolder;
            _held.Clear();
            Providers = PluginLoader.Load(pluginsFolder).Concat(CustomUploader.LoadAll(pluginsFolder)).ToList();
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

        /// <summary>
        /// Adds a provider, in place of a loaded one of the same name.
        /// </summary>
        public void AddProvider(UploaderProviderInfo provider) =>
            Providers = Providers.Where(item => item.Name != provider.Name).Append(provider).ToList();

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
            foreach (var category in provider.Attribute.FileFormats.Select(GetCategory).DefaultIfEmpty(provider.Attribute.Category).Distinct())
            {
                _config.Defaults.TryAdd(category, instance.Id);
            }

            Save();
            return instance;
        }

        public DestinationInstance? GetDefaultInstance(UploaderCategory category) =>
            _config.Defaults.TryGetValue(category, out var id) ? _config.Instances.FirstOrDefault(item => item.Id == id) : null;

        /// <summary>
        /// The instances added to the category, and those kept without a category whose provider supports it or
        /// that are its default.
        /// </summary>
        public IEnumerable<DestinationInstance> GetInstances(UploaderCategory category) =>
            _config.Instances.Where(item => item.Category == category || item.Category == null
                && (GetDefaultInstance(category) == item || FindProvider(item.ProviderName) is { } provider && GetCategories(provider).Contains(category)));

        public void SetDefault(UploaderCategory category, DestinationInstance instance)
        {
            _config.Defaults[category] = instance.Id;
            Save();
        }

        /// <summary>
        /// A new instance in the category, which becomes its default when it has none.
        /// </summary>
        public DestinationInstance AddInstance(string providerName, UploaderCategory category, string name, string? settingsJson = null, IEnumerable<string>? fileTypes = null)
        {
            var instance = new DestinationInstance { Name = name, ProviderName = providerName, Category = category, SettingsJson = settingsJson, FileTypes = new(fileTypes ?? []) };
            _config.Instances.Add(instance);
            _config.Defaults.TryAdd(category, instance.Id);
            Save();
            return instance;
        }

        public DestinationInstance DuplicateInstance(DestinationInstance instance, UploaderCategory category)
        {
            ExportInstanceSettings(instance);
            return AddInstance(instance.ProviderName, category, instance.Name + " (copy)", instance.SettingsJson, instance.FileTypes);
        }

        /// <summary>
        /// Removes the instance; a category it was the default of takes its first remaining instance.
        /// </summary>
        public void RemoveInstance(DestinationInstance instance)
        {
            _config.Instances.Remove(instance);
            if (_held.GetValueOrDefault(instance.ProviderName) == instance)
            {
                _held.Remove(instance.ProviderName);
            }

            foreach (var category in _config.Defaults.Where(pair => pair.Value == instance.Id).Select(pair => pair.Key).ToList())
            {
                _config.Defaults.Remove(category);
                if (GetInstances(category).FirstOrDefault() is { } next)
                {
                    _config.Defaults[category] = next.Id;
                }
            }

            Save();
        }

        /// <summary>
        /// Writes the definition to a .sxcu file in the plugins folder, loads it as a provider and adds a destination
        /// for each of its categories, whose ids the file keeps.
        /// </summary>
        public IReadOnlyList<DestinationInstance> AddCustomUploader(CustomUploaderDefinition definition)
        {
            Directory.CreateDirectory(PluginsFolder);
            var path = Path.Combine(PluginsFolder, string.Concat(definition.Name.Split(Path.GetInvalidFileNameChars())) + ".sxcu");
            var provider = CustomUploader.CreateProvider(definition, path);
            AddProvider(provider);
            var instances = definition.Categories.DefaultIfEmpty(provider.Attribute.Category)
                .Select(category => AddInstance(definition.Name, category, definition.Name)).ToList();
            definition.Binding = new CustomUploaderBinding { InstanceIds = instances.Select(instance => instance.Id).ToList() };
            ((CustomUploader)provider.Uploader).Save(path);
            DebugHelper.WriteLine($"Custom uploader {definition.Name} saved to {path}");
            return instances;
        }

        /// <summary>
        /// Adds the custom uploaders of a legacy UploadersConfig.json; returns how many.
        /// </summary>
        public int ImportLegacyConfig(string path)
        {
            var list = JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("CustomUploadersList").Deserialize<List<CustomUploaderDefinition>>(CustomUploader.JsonOptions) ?? [];
            foreach (var definition in list)
            {
                AddCustomUploader(definition);
            }

            return list.Count;
        }

        /// <summary>
        /// Writes the instance, with its provider's settings JSON, to a .xsdc file.
        /// </summary>
        public void ExportDestination(DestinationInstance instance, string path)
        {
            ExportInstanceSettings(instance);
            File.WriteAllText(path, JsonSerializer.Serialize(instance, JsonOptions));
        }

        /// <summary>
        /// Further copies of the provider's assembly in the Plugins folder, after the one the loader took.
        /// </summary>
        public IReadOnlyList<string> FindDuplicatePluginFiles(UploaderProviderInfo provider)
        {
            var fileName = Path.GetFileName(provider.Uploader.GetType().Assembly.Location);
            return Directory.Exists(PluginsFolder)
                ? Directory.GetDirectories(PluginsFolder).SelectMany(folder => Directory.GetFiles(folder, fileName)).Skip(1).ToList()
                : [];
        }

        /// <summary>
        /// Stores the provider's current settings (those of its open settings view) in the instance whose settings it holds.
        /// </summary>
        public void ExportInstanceSettings(DestinationInstance instance)
        {
            if (_held.GetValueOrDefault(instance.ProviderName) != instance)
            {
                return;
            }

            var json = (FindProvider(instance.ProviderName)?.Uploader as IUploaderConfigSettings)?.GetConfigSettingsJson();
            if (json != null)
            {
                instance.SettingsJson = json;
                Save();
            }
        }

        /// <summary>
        /// Gives the instance's settings to its provider, after the values of its open settings views went into the
        /// instance it held.
        /// </summary>
        public void ImportInstanceSettings(DestinationInstance instance)
        {
            if (_held.GetValueOrDefault(instance.ProviderName) is { } held)
            {
                ExportInstanceSettings(held);
            }

            _held[instance.ProviderName] = instance;
            (FindProvider(instance.ProviderName)?.Uploader as IUploaderConfigSettings)?.SetConfigSettingsJson(instance.SettingsJson);
        }

        /// <summary>
        /// Uploads through the instance of the file's category that names its extension, else the category default.
        /// </summary>
        public async Task<UploadResult> UploadFileAsync(string filePath)
        {
            var category = GetCategory(filePath);
            var extension = Path.GetExtension(filePath).TrimStart('.');
            var instance = GetInstances(category).FirstOrDefault(item => item.FileTypes.Contains(extension, StringComparer.OrdinalIgnoreCase))
                ?? GetDefaultInstance(category);
            if (instance == null)
            {
                return new UploadResult { IsSuccess = false, Response = $"No upload destination is set for {category} files." };
            }

            var provider = FindProvider(instance.ProviderName);
            if (provider == null)
            {
                return new UploadResult { IsSuccess = false, Response = $"The uploader '{instance.ProviderName}' of the destination '{instance.Name}' is not loaded." };
            }

            DebugHelper.WriteLine($"Uploading {filePath} to {instance.Name}.");
            return await RunWithSettingsAsync(instance, () =>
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

        /// <summary>
        /// Shortens the URL through the default URL shortener destination.
        /// </summary>
        public Task<UploadResult> ShortenUrlAsync(string url)
        {
            var instance = GetDefaultInstance(UploaderCategory.UrlShortener);
            if (instance == null || FindProvider(instance.ProviderName)?.Uploader is not URLShortener shortener)
            {
                return Task.FromResult(new UploadResult { IsSuccess = false, Response = "No URL shortener destination is set." });
            }

            return RunWithSettingsAsync(instance, () =>
            {
                var result = shortener.ShortenURL(url);
                DebugHelper.WriteLine(result.IsSuccess ? $"URL shortened: {result.URL}" : $"URL shortening failed: {result.Response}");
                return result;
            });
        }

        /// <summary>
        /// Runs an upload or shortening off the UI thread with the instance's settings in its provider; one at a time
        /// per provider, so none runs with another's settings. An open settings view keeps its values: they are
        /// exported into its instance when this instance's settings go in, and that instance's settings go back in after.
        /// </summary>
        private async Task<UploadResult> RunWithSettingsAsync(DestinationInstance instance, Func<UploadResult> run)
        {
            var gate = _busy.GetOrAdd(instance.ProviderName, _ => new SemaphoreSlim(1));
            await gate.WaitAsync();
            var held = _held.GetValueOrDefault(instance.ProviderName);
            try
            {
                ImportInstanceSettings(instance);
                return await Task.Run(run);
            }
            finally
            {
                if (held != null && held != instance)
                {
                    ImportInstanceSettings(held);
                }
                gate.Release();
            }
        }

        public static UploaderCategory GetCategory(string filePath)
        {
            var extension = Path.GetExtension(filePath);
            return ImageExtensions.Contains(extension) ? UploaderCategory.Image
                : TextExtensions.Contains(extension) ? UploaderCategory.Text
                : UploaderCategory.File;
        }

        /// <summary>
        /// The extensions (without dot) a category's instances can be narrowed to.
        /// </summary>
        public static IReadOnlyList<string> GetFileTypes(UploaderCategory category) => (category switch
        {
            UploaderCategory.Image => ImageExtensions,
            UploaderCategory.Text => TextExtensions,
            UploaderCategory.File => FileExtensions,
            _ => new HashSet<string>()
        }).Select(extension => extension.TrimStart('.')).ToList();

        /// <summary>
        /// The provider's own category and those of the file formats it accepts.
        /// </summary>
        public static IReadOnlyList<UploaderCategory> GetCategories(UploaderProviderInfo provider) =>
            provider.Attribute.FileFormats.Select(GetCategory).Append(provider.Attribute.Category).Distinct().Order().ToList();

        private static UploaderCategory GetCategory(FileFormat format) => format switch
        {
            FileFormat.Image => UploaderCategory.Image,
            FileFormat.Text => UploaderCategory.Text,
            _ => UploaderCategory.File,
        };

        public void Save()
        {
            Directory.CreateDirectory(SettingsManager.PersonalFolder);
            File.WriteAllText(DestinationsFilePath, JsonSerializer.Serialize(_config, JsonOptions));
        }
    }
}
