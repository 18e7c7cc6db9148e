// ZalviDex stand-in servers: local replacements, bound to 127.0.0.1, for the outside services the
// uploader plugins talk to. Each service lives under its own path prefix (Immich: /immich). They
// store what is uploaded under the data folder and serve it back at the URLs they return.
//
//   dotnet run --project stubs/ZalviDex.Stubs -- --urls http://127.0.0.1:5080 --data /tmp/zalvidex-stubs
namespace ZalviDex.Stubs
{
    public static class Program
    {
        public static void Main(string[] args) => Create(args).Run();

        /// <summary>
        /// Builds the server; without --urls it listens on http://127.0.0.1:5080.
        /// </summary>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            {
                builder.WebHost.UseUrls("http://127.0.0.1:5080");
            }

            var app = builder.Build();
            var dataFolder = app.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), "zalvidex-stubs");
            new ImmichStub(Path.Combine(dataFolder, "immich"), app.Configuration.GetSection("immich")).Map(app);
            new DropboxStub(Path.Combine(dataFolder, "dropbox"), app.Configuration.GetSection("dropbox")).Map(app);
            new ImgurStub(Path.Combine(dataFolder, "imgur"), app.Configuration.GetSection("imgur")).Map(app);
            new UpdatesStub(Path.Combine(dataFolder, "updates")).Map(app);
            new GitHubStub(app.Configuration.GetSection("github")).Map(app);
            new PastebinStub(app.Configuration.GetSection("pastebin")).Map(app);
            new BitlyStub(app.Configuration.GetSection("bitly")).Map(app);
            new PluginRegistryStub(Path.Combine(dataFolder, "plugins")).Map(app);
            new NextcloudStub(Path.Combine(dataFolder, "nextcloud"), app.Configuration.GetSection("nextcloud")).Map(app);
            new TessdataStub(Path.Combine(dataFolder, "tessdata")).Map(app);
            return app;
        }
    }
}
