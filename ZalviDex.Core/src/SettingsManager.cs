using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalviDex.Common;
using ZalviDex.Common.UnifiedHttp;

namespace ZalviDex.Core
{
    /// <summary>
    /// Owns the personal folder, where settings, destinations, workflows, history, plugin settings and logs live.
    /// </summary>
    public static class SettingsManager
    {
        public static string PersonalFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), AppResources.AppName);

        public static string ApplicationConfigFilePath => Path.Combine(PersonalFolder, "ApplicationConfig.json");

        /// <summary>
        /// Settings that are kept outside ApplicationConfig (UseModernCapture).
        /// </summary>
        public static string FlagsFilePath => Path.Combine(PersonalFolder, "Flags.json");

        /// <summary>
        /// Options of every settings file: indented, enums by name.
        /// </summary>
        public static JsonSerializerOptions JsonOptions { get; } = new()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// The one settings instance of the process; LoadSettings fills it in place.
        /// </summary>
        public static ApplicationConfig Settings { get; } = new();

        public static bool UseModernCapture { get; set; }

        /// <summary>
        /// Modern capture (Windows.Graphics.Capture) needs Windows 10 1903 or later.
        /// </summary>
        public static bool ShowUseModernCaptureSetting => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 18362);

        /// <summary>
        /// Reads the settings files of the personal folder; a missing or broken file gives the defaults.
        /// </summary>
        public static void LoadSettings()
        {
            Settings.CopyFrom(ReadApplicationConfig(ApplicationConfigFilePath) ?? new ApplicationConfig());
            UseModernCapture = ReadJson<SettingsFlags>(FlagsFilePath)?.UseModernCapture ?? false;
            ApplyProxySettings();
        }

        public static void SaveSettings()
        {
            WriteApplicationConfig(ApplicationConfigFilePath, Settings);
            WriteJson(FlagsFilePath, new SettingsFlags { UseModernCapture = UseModernCapture });
            DebugHelper.WriteLine($"Settings saved to {PersonalFolder}");
            ApplyProxySettings();
        }

        /// <summary>
        /// Points the uploaders' HTTP clients at the proxy the settings choose.
        /// </summary>
        public static void ApplyProxySettings()
        {
            UploaderHttpFactory.Instance.Proxy = Settings.ProxyMethod switch
            {
                ProxyMethod.Manual => new WebProxy(Settings.ProxyServer, Settings.ProxyPort)
                {
                    Credentials = string.IsNullOrEmpty(Settings.ProxyUsername) ? null : new NetworkCredential(Settings.ProxyUsername, Settings.ProxyPassword)
                },
                ProxyMethod.Automatic => HttpClient.DefaultProxy,
                _ => null
            };
        }

        /// <summary>
        /// Null when the file is missing or is not a settings file.
        /// </summary>
        public static ApplicationConfig? ReadApplicationConfig(string filePath) => ReadJson<ApplicationConfig>(filePath);

        public static void WriteApplicationConfig(string filePath, ApplicationConfig config) => WriteJson(filePath, config);

        internal static T? ReadJson<T>(string filePath) where T : class
        {
            if (!File.Exists(filePath)) return null;
            try
            {
                return JsonSerializer.Deserialize<T>(File.ReadAllText(filePath), JsonOptions);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                DebugHelper.WriteException(ex, $"Could not read {filePath}");
                return null;
            }
        }

        internal static void WriteJson<T>(string filePath, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            File.WriteAllText(filePath, JsonSerializer.Serialize(value, JsonOptions));
        }

        private sealed class SettingsFlags
        {
            public bool UseModernCapture { get; set; }
        }
    }
}
