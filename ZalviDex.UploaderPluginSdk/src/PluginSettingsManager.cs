using System.Text.Json;
using ZalviDex.Common;

namespace ZalviDex.UploaderPluginSdk
{
    /// <summary>
    /// Loads and saves each plugin's settings as a JSON file in the folder the host sets at startup
    /// (beside the host's own settings in the personal folder).
    /// </summary>
    public static class PluginSettingsManager
    {
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
        private static readonly SemaphoreSlim SaveLock = new(1, 1);

        public static string SettingsFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "ZalviDex", "PluginSettings");

        private static string GetSettingsPath(string pluginName) => Path.Combine(SettingsFolder, pluginName + ".json");

        /// <summary>
        /// Returns the stored settings, or new defaults when the file is missing or unreadable.
        /// </summary>
        public static T Load<T>(string pluginName) where T : new()
        {
            var path = GetSettingsPath(pluginName);
            try
            {
                return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? new T() : new T();
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                DebugHelper.WriteLine($"Plugin settings {path} could not be read, defaults used: {ex.Message}");
                return new T();
            }
        }

        public static async Task SaveAsync<T>(string pluginName, T settings)
        {
            await SaveLock.WaitAsync().ConfigureAwait(false);
            try
            {
                Directory.CreateDirectory(SettingsFolder);
                await File.WriteAllTextAsync(GetSettingsPath(pluginName), JsonSerializer.Serialize(settings, Options)).ConfigureAwait(false);
            }
            finally
            {
                SaveLock.Release();
            }
        }
    }
}
