namespace ZalviDex.Stubs;

/// <summary>
/// Stand-in for the OCR language-data server under /tessdata: /tessdata/{name} serves that file of the data folder
/// ("deu.traineddata").
/// </summary>
public sealed class TessdataStub(string dataFolder)
{
    public void Map(WebApplication app)
    {
        Directory.CreateDirectory(dataFolder);
        app.MapGet("/tessdata/{name}", (string name) =>
        {
            var path = Path.Combine(dataFolder, Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        });
    }
}
