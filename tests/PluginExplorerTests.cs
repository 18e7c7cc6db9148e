/*
 * Checks the plugin installer and the provider explorer against one local stub web app, started
 * lazily on a free loopback port and shared by both tests. The installer test builds zip packages
 * with WritePackage and puts two in the stub's data folder, expecting the registry listing to
 * offer both; it installs a third from disk. The explorer test uploads two files through the
 * Immich plugin and then drives ProviderExplorerViewModel, with downloads saved through
 * SaveDialogs.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using VelveVik.Immich.Plugin;
using VelveVik.Immich.Plugin.Settings;
using ZalviDex.Core;
using ZalviDex.Core.Uploaders;
using ZalviDex.UI.Services;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views;

namespace ZalviDex.Tests
{
    /// <summary>
    /// The plugin installer against the registry stand-in, and the media explorer over the Immich stand-in.
    /// </summary>
    public class PluginExplorerTests
    {
        /// <summary>
        /// Data folder handed to the stub app; the installer test writes registry packages under it
        /// before the listing is read.
        /// </summary>
        private static readonly string Data = Path.Combine(TestApp.TempRoot, "Stubs12");
        /// <summary>
        /// Lazy, so the stub app starts once, on first use by either test, and its address is
        /// reused afterwards.
        /// </summary>
        private static readonly Lazy<Task<string>> StandIn = new(async () =>
        {
            // Port 0 lets the OS pick a free port, and app.Urls reports the address actually
            // bound. The albums option names Holidays, the album the explorer test's uploads
            // target.
            var app = Stubs.Program.Create(new[] { "--urls", "http://127.0.0.1:0", "--data", Data, "--immich:albums", "Holidays" });
            await app.StartAsync();
            return app.Urls.First();
        });

        [AvaloniaFact]
        public async Task Installer_InstallsFromTheRegistryAndALocalPackage_RefusingOtherApiVersions()
        {
            var registry = Path.Combine(Data, "plugins");
            Directory.CreateDirectory(registry);
            // Both packages hold the same assembly and differ only in id and apiVersion; "2.0" is
            // the version the installer must refuse.
            WritePackage(Path.Combine(registry, "a.xsdp"), "immich", "1.0");
            WritePackage(Path.Combine(registry, "b.xsdp"), "future", "2.0");
            var local = WritePackage(Path.Combine(TestApp.TempRoot, "local.xsdp"), "immich-local", "1.0");
            var plugins = Path.Combine(TestApp.TempRoot, "Plugins");
            // Load points the upload service at the folder the installer writes into, so
            // FindProvider below can see an installed plugin.
            UploadService.Instance.Load(plugins);
            // Set before InitializeAsync, which is what fills CommunityPlugins below.
            SettingsManager.Settings.PluginRegistryUrl = await StandIn.Value + "/plugins/index.json";
            var vm = new PluginInstallerViewModel(new DialogService(), plugins);

            await vm.InitializeAsync();
            vm.SelectedCommunityPlugin = vm.CommunityPlugins.Single(plugin => plugin.PluginId == "future");
            // A package with another API version cannot be installed, and the compatibility text
            // says why.
            Assert.False(vm.CanInstallCommunityPlugin);
            Assert.StartsWith("Not compatible", vm.SelectedCommunityPluginCompatibilityText);
            vm.SelectedCommunityPlugin = vm.CommunityPlugins.Single(plugin => plugin.PluginId == "immich");
            await vm.InstallCommunityPluginCommand.ExecuteAsync(null);

            // The package is unpacked into a folder named by its plugin id, and the provider is
            // usable at once.
            Assert.True(File.Exists(Path.Combine(plugins, "immich", "VelveVik.Immich.Plugin.dll")));
            Assert.NotNull(UploadService.Instance.FindProvider("Immich"));
            Assert.Contains("ready to use: Immich", vm.SuccessMessage);
            Assert.StartsWith("Installed", vm.SelectedCommunityPluginStatusText);

            // Setting a local path is enough to read its manifest into a preview before
            // installing.
            vm.PackageFilePath = local;
            Assert.Equal("immich-local", vm.PackagePreview?.PluginId);
            vm.InstallCommand.Execute(null);
            // Unlike the registry install, this one is expected to ask for a restart.
            Assert.Contains("Restart", vm.SuccessMessage);

            // A bare assembly is not a zip package, so it is refused with an error.
            vm.PackageFilePath = typeof(ImmichUploader).Assembly.Location;
            Assert.False(vm.CanInstall);
            Assert.Contains("not a plugin package", vm.ErrorMessage);
        }

        [AvaloniaFact]
        public async Task Explorer_BrowsesAlbumsSearchesDownloadsAndDeletes()
        {
            var http = new HttpClient();
            // Logs in at the stub's auth endpoint; the returned accessToken becomes the plugin's
            // API key.
            var login = await (await http.PostAsJsonAsync(await StandIn.Value + "/immich/api/auth/login", new { email = "admin@example.com", password = "admin" }))
                .Content.ReadFromJsonAsync<Dictionary<string, object>>();
            var uploader = new ImmichUploader();
            // The uploader was created before these values are set, so the uploads below show it
            // reads the settings at upload time.
            var settings = ImmichUploaderSettings.Current;
            (settings.ServerUrl, settings.ApiKey, settings.AddToAlbum, settings.AlbumName) = (await StandIn.Value + "/immich/", login!["accessToken"].ToString(), true, "Holidays");
            // Uploaded with AddToAlbum on, this file lands in Holidays, while notes.txt, uploaded
            // with it off, stays outside, as the navigation below shows.
            var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");
            await Task.Run(() => uploader.Upload(new MemoryStream(png), "dot.png"));
            settings.AddToAlbum = false;
            await Task.Run(() => uploader.Upload(new MemoryStream("hello"u8.ToArray()), "notes.txt"));
            var dialogs = new SaveDialogs();
            var vm = new ProviderExplorerViewModel(uploader, "Immich", dialogs);

            await vm.RefreshCommand.ExecuteAsync(null);
            // The album is listed as a folder ahead of the two files, and the image at index 2 is
            // expected to have a thumbnail.
            Assert.Equal(new[] { "Holidays", "notes.txt", "dot.png" }, vm.Items.Select(item => item.Item.Name));
            Assert.True(vm.Items[2].HasThumbnail);
            var window = new ProviderExplorerWindow { DataContext = vm };
            window.Show();
            // The search bar's sort direction button turns the order of the files and keeps the view.
            window.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == "Toggle Sort Direction").Command!.Execute(null);
            // Only the files swap; the folder stays first and the grid view stays on.
            Assert.Equal(new[] { "Holidays", "dot.png", "notes.txt" }, vm.Items.Select(item => item.Item.Name));
            Assert.True(vm.IsGridView);
            await vm.NavigateToFolderCommand.ExecuteAsync("/Holidays");
            // Inside the album only the file uploaded with AddToAlbum shows, and the breadcrumbs
            // list the root then the album.
            Assert.Equal("dot.png", Assert.Single(vm.Items).Item.Name);
            Assert.Equal(new[] { "/", "/Holidays" }, vm.Breadcrumbs.Select(part => part.Path));
            // Going back to the root leaves the album as a forward step.
            await vm.GoBackCommand.ExecuteAsync(null);
            Assert.True(vm.CanGoForward);
            // The search matches notes.txt in spite of the different case.
            vm.SearchText = "NOTES";
            await vm.ApplySearchCommand.ExecuteAsync(null);
            var notes = Assert.Single(vm.Items);

            await vm.DownloadItemCommand.ExecuteAsync(notes);
            // The download goes to the path SaveDialogs hands back, so its contents can be
            // compared with what was uploaded.
            Assert.Equal("hello", File.ReadAllText(dialogs.Path));
            await vm.DeleteItemCommand.ExecuteAsync(notes);
            Assert.Empty(vm.Items);
            // Deleting removes the file on the server too, not just from the list.
            Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync(notes.Item.Url)).StatusCode);

            vm.SearchText = string.Empty;
            await vm.RefreshCommand.ExecuteAsync(null);
            // Deleting the album after a refresh with no search leaves its image in place.
            await vm.DeleteItemCommand.ExecuteAsync(vm.Items.Single(item => item.Item.IsFolder));
            await vm.RefreshCommand.ExecuteAsync(null);
            Assert.Equal("dot.png", Assert.Single(vm.Items).Item.Name);
        }

        /// <summary>
        /// Builds a plugin package: a zip holding the plugin assembly and a manifest.json with the
        /// given id and API version. It returns the path so a call can be used inline.
        /// </summary>
        private static string WritePackage(string path, string id, string apiVersion)
        {
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            zip.CreateEntryFromFile(typeof(ImmichUploader).Assembly.Location, "VelveVik.Immich.Plugin.dll");
            using var manifest = new StreamWriter(zip.CreateEntry("manifest.json").Open());
            // With $$ the single braces are literal JSON, and only the doubled ones interpolate.
            manifest.Write($$"""{"pluginId":"{{id}}","name":"Immich {{id}}","version":"1.0.0","apiVersion":"{{apiVersion}}"}""");
            return path;
        }

        /// <summary>
        /// Only the save picker answers, always with Path, so a download lands in a known file.
        /// </summary>
        private sealed class SaveDialogs : IDialogService
        {
            public string Path { get; } = System.IO.Path.Combine(TestApp.TempRoot, "download.bin");
            public Task<string?> SaveFilePickerAsync(string title, string suggestedFileName, IReadOnlyList<FilePickerFileType> fileTypes) => Task.FromResult<string?>(Path);
            public Task<string?> OpenFolderPickerAsync(string title) => null!;
            public Task<string?> OpenFilePickerAsync(string title, IReadOnlyList<FilePickerFileType> fileTypes) => null!;
            public Task<string?> GetClipboardTextAsync() => null!;
            public Task SetClipboardTextAsync(string text) => null!;
            public Task SetClipboardImageAsync(Bitmap bitmap) => null!;
            public Task<bool> LaunchFileAsync(string path) => null!;
        }
    }
}
