using System.IO.Compression;
using System.Text.Json;
using ZalviDex.Common;
using ZalviDex.Uploaders.PluginSystem;

namespace ZalviDex.Core.Uploaders
{
    /// <summary>
    /// A <c>.xsdp</c> plugin package: a zip with <c>manifest.json</c> and the plugin's assemblies, installed by
    /// unpacking it into <c>Plugins/&lt;id&gt;/</c>.
    /// </summary>
    public static class PluginPackage
    {
        public const string ManifestFileName = "manifest.json";

        public static CommunityPluginIndexEntry ReadManifest(string packagePath)
        {
            using var zip = ZipFile.OpenRead(packagePath);
            var entry = zip.GetEntry(ManifestFileName) ?? throw new InvalidDataException($"{Path.GetFileName(packagePath)} has no {ManifestFileName}.");
            using var stream = entry.Open();
            var manifest = JsonSerializer.Deserialize<CommunityPluginIndexEntry>(stream, JsonSerializerOptions.Web)
                ?? throw new InvalidDataException($"{ManifestFileName} is empty.");
            if (manifest.PluginId.Length == 0 || manifest.PluginId != Path.GetFileName(manifest.PluginId) || manifest.PluginId.Trim('.').Length == 0)
            {
                throw new InvalidDataException($"'{manifest.PluginId}' is not a valid plugin id.");
            }

            return manifest;
        }

        /// <summary>
        /// The manifest of the installed plugin with that id, or null.
        /// </summary>
        public static CommunityPluginIndexEntry? GetInstalled(string pluginsFolder, string pluginId)
        {
            var path = Path.Combine(pluginsFolder, pluginId, ManifestFileName);
            return File.Exists(path) ? JsonSerializer.Deserialize<CommunityPluginIndexEntry>(File.ReadAllText(path), JsonSerializerOptions.Web) : null;
        }

        /// <summary>
        /// Unpacks a package whose API version the host offers into its plugin folder, replacing an older copy.
        /// </summary>
        public static CommunityPluginIndexEntry Install(string packagePath, string pluginsFolder)
        {
            var manifest = ReadManifest(packagePath);
            if (!PluginApi.IsCompatible(manifest.ApiVersion))
            {
                throw new InvalidDataException($"{manifest.Name} needs plugin API {manifest.ApiVersion}; this program offers {PluginApi.Version}.");
            }

            var folder = Path.Combine(pluginsFolder, manifest.PluginId);
            Directory.CreateDirectory(folder);
            ZipFile.ExtractToDirectory(packagePath, folder, overwriteFiles: true);
            DebugHelper.WriteLine($"Plugin {manifest.PluginId} {manifest.Version} installed into {folder}");
            return manifest;
        }
    }
}
