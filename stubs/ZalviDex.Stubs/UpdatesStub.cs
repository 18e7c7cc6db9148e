using System.Text.RegularExpressions;

namespace ZalviDex.Stubs;

/// <summary>
/// Stand-in for the update server under /updates: /updates/feed.json names the newest file of the data folder
/// (its version read from its name, "ZalviDex-1.2.0.tar.gz"), and /updates/files/{name} serves it.
/// </summary>
public sealed class UpdatesStub
{
    private readonly string _folder;

    public UpdatesStub(string dataFolder)
    {
        _folder = dataFolder;
        Directory.CreateDirectory(_folder);
    }

    public void Map(WebApplication app)
    {
        app.MapGet("/updates/feed.json", () =>
        {
            var newest = Directory.GetFiles(_folder)
                .Select(path => (Name: Path.GetFileName(path), Version: Regex.Match(Path.GetFileName(path), @"\d+(\.\d+)+")))
                .Where(file => file.Version.Success)
                .MaxBy(file => Version.Parse(file.Version.Value));
            return newest.Name == null
                ? Results.NotFound(new { error = "No update files" })
                : Results.Json(new { version = newest.Version.Value, url = "files/" + Uri.EscapeDataString(newest.Name), fileName = newest.Name });
        });

        app.MapGet("/updates/files/{name}", (string name) =>
        {
            var path = Path.Combine(_folder, Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, "application/octet-stream", name) : Results.NotFound();
        });
    }
}
