/*
 * Builds the index afresh on each request from the .xsdp zip packages in the data folder, in name
 * order, leaving out any package without a manifest.json object, and serves those packages as
 * downloads.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalviDex.Stubs
{
    /// <summary>
    /// Stand-in for the plugin registry under /plugins: /plugins/index.json lists the .xsdp packages in the data
    /// folder (each package's manifest.json plus its download address), /plugins/packages/{file} serves them.
    /// </summary>
    public sealed class PluginRegistryStub
    {
        private const string Prefix = "/plugins";
        private readonly string _packageFolder;

        public PluginRegistryStub(string dataFolder)
        {
            _packageFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
        }

        public void Map(WebApplication app)
        {
            app.MapGet(Prefix + "/index.json", (HttpRequest request) =>
            {
                var index = new JsonArray();
                foreach (var path in Directory.GetFiles(_packageFolder, "*.xsdp").Order())
                {
                    using var zip = ZipFile.OpenRead(path);
                    using var manifest = zip.GetEntry("manifest.json")?.Open();
                    if (manifest != null && JsonNode.Parse(manifest) is JsonObject entry)
                    {
                        entry["downloadUrl"] = $"{request.Scheme}://{request.Host}{Prefix}/packages/{Uri.EscapeDataString(Path.GetFileName(path))}";
                        index.Add(entry);
                    }
                }

                return Results.Text(index.ToJsonString(), "application/json");
            });

            app.MapGet(Prefix + "/packages/{file}", (string file) =>
            {
                var path = Path.Combine(_packageFolder, Path.GetFileName(file));
                return File.Exists(path) ? Results.File(path, "application/zip", Path.GetFileName(path)) : Results.NotFound();
            });
        }
    }
}
