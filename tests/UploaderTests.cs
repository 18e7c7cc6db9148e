/*
 * Tests the upload service end to end: each test builds a fresh host with LoadHost, which copies
 * the built plugin assembly into a new Plugins folder and loads it, then uploads through
 * UploadService.Instance against the local server that StartStandInAsync starts once. The
 * HttpClient, the lazily started server and the cached API key are static and shared by every test
 * here and by WatchFolderTests, so data on the server, such as albums and assets, carries over
 * from one test to the next. UseStandInDestinationAsync writes the destination's settings JSON,
 * and UploadAsync adds writing the file and uploading it.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelveVik.Immich.Plugin;
using VelveVik.Immich.Plugin.Settings;
using VelveVik.Immich.Plugin.ViewModels;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Core.Uploaders;
using ZalviDex.UI;
using ZalviDex.Uploaders.PluginSdk;
using ZalviDex.Uploaders.PluginSdk.Platform;

namespace ZalviDex.Tests
{
    /// <summary>
    /// The upload service with the Immich plugin loaded from a Plugins folder, against the Immich stand-in.
    /// </summary>
    public class UploaderTests
    {
        private const string Email = "uploader@example.com";
        private const string Password = "secret";
        /// <summary>
        /// Shared with WatchFolderTests, which downloads uploaded URLs through it.
        /// </summary>
        internal static readonly HttpClient Http = new();
        /// <summary>
        /// Lazy, so the server starts on the first await of StandIn.Value and every later await
        /// gets the same task and the same base URL.
        /// </summary>
        internal static readonly Lazy<Task<string>> StandIn = new(StartStandInAsync);
        /// <summary>
        /// Filled on the first GetApiKeyAsync call and reused afterwards, so every test uses one
        /// key made against the shared server.
        /// </summary>
        private static string? _apiKey;

        [AvaloniaFact]
        public async Task Loader_FindsThePluginInThePluginsFolder_AndTheMainWindowOffersItsSettings()
        {
            // Assert.Single inside LoadHost already fails unless exactly one provider was loaded
            // from the Plugins folder.
            var provider = LoadHost();

            Assert.IsType<ImmichUploader>(provider.Uploader);
            Assert.Equal(UploaderCategory.Custom, provider.Attribute.Category);
            Assert.Contains(DebugHelper.Lines, line => line.Contains("Uploader plugins loaded: Immich"));
            var window = new MainWindow();
            window.Show();
            // Single fails if the window offers no button with this label, or more than one.
            var settingsButton = window.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Immich settings...");
            Assert.Contains(window.GetLogicalDescendants().OfType<Button>(), b => b.Content as string == "Upload file...");

            // The destination and its settings window: what the window holds on close goes back into the destination.
            settingsButton.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            // Reading the default Image destination after the click shows that opening the
            // settings created a destination entry.
            var instance = Assert.IsType<DestinationInstance>(UploadService.Instance.GetDefaultInstance(UploaderCategory.Image));
            var configWindow = Assert.Single(window.OwnedWindows);
            // The settings window wraps its view in a ScrollViewer, and the view's DataContext is
            // the settings view model.
            var viewModel = Assert.IsType<ImmichUploaderSettingsViewModel>(((ScrollViewer)configWindow.Content!).Content is Control view ? view.DataContext : null);
            // The "/api" suffix is typed on purpose: the asserts below expect it stripped and a
            // trailing slash added when the window closes.
            viewModel.ServerUrl = await StandIn.Value + "/api";
            configWindow.Close();
            // Checks both the persisted JSON of this destination and the plugin's current
            // settings, so closing the window writes back to both.
            Assert.Contains("\"ServerUrl\": \"" + await StandIn.Value + "/\"", instance.SettingsJson);
            Assert.Equal(await StandIn.Value + "/", ImmichUploaderSettings.Current.ServerUrl);
        }

        [AvaloniaFact]
        public async Task Upload_SendsTheFileToTheStandIn_AddsItToTheAlbum_AndItsUrlReturnsIt()
        {
            var content = NewContent();
            // The album name "Screens" is reused below, so the album is looked up by name on the
            // shared server.
            var result = await UploadAsync(new ImmichUploaderSettingsSnapshot { AddToAlbum = true, AlbumName = "Screens" }, "shot.png", content);

            Assert.True(result.IsSuccess, result.Response);
            Assert.StartsWith(await StandIn.Value + "/photos/", result.URL);
            // Downloading the returned URL must give back the exact bytes sent.
            Assert.Equal(content, await Http.GetByteArrayAsync(result.URL));
            var album = (await GetJsonAsync("albums?albumName=Screens")).Single();
            // The last path segment of the returned URL is the asset id, which must match the
            // album's first asset.
            Assert.Equal(result.URL.Split('/').Last(), (string?)album["assets"]![0]!["id"]);
            // Each successful upload is recorded in History.json under the personal folder set by
            // LoadHost.
            Assert.Contains(result.URL, File.ReadAllText(Path.Combine(SettingsManager.PersonalFolder, "History.json")));

            // Two uploads at once through the one provider each run with their own destination's settings.
            var settings = JObject.Parse(UploadService.Instance.GetDefaultInstance(UploaderCategory.Image)!.SettingsJson!);
            settings["Snapshot"]!["AddToAlbum"] = false;
            // The second destination gets the "jpg" list, so in the expected result the .png goes
            // to the default destination, which adds to the album, and the .jpg to this one, which
            // does not.
            UploadService.Instance.AddInstance("Immich", UploaderCategory.Image, "No album", settings.ToString(), ["jpg"]);
            var paths = new[] { "p.png", "j.jpg" }.Select(name => Path.Combine(SettingsManager.PersonalFolder, name)).ToArray();
            foreach (var path in paths)
            {
                await File.WriteAllBytesAsync(path, NewContent());
            }
            // Task.WhenAll starts both uploads together and returns the results in the order of
            // paths, which the [true, false] check depends on.
            var results = await Task.WhenAll(paths.Select(UploadService.Instance.UploadFileAsync));
            var inAlbum = (await GetJsonAsync("albums?albumName=Screens")).Single()["assets"]!.Select(asset => (string?)asset["id"]).ToList();
            Assert.Equal([true, false], results.Select(item => inAlbum.Contains(item.URL.Split('/').Last())));
        }

        [AvaloniaFact]
        public async Task DuplicateCheck_FindsTheFileAlreadyUploaded()
        {
            // Both uploads send the same bytes, so the second one can be matched as a duplicate of
            // the first.
            var content = NewContent();
            var snapshot = new ImmichUploaderSettingsSnapshot { UseDuplicateCheck = true };
            var first = await UploadAsync(snapshot, "first.png", content);
            var second = await UploadAsync(snapshot, "second.png", content);

            Assert.True(second.IsSuccess, second.Response);
            // The duplicate resolves to the URL of the first upload, not to a new asset.
            Assert.Equal(first.URL, second.URL);
            // The debug log ends with the id of the asset found by the check.
            Assert.Contains(DebugHelper.Lines, line => line.EndsWith("Immich Result: " + first.URL.Split('/').Last()));

            // The check also runs when the album already holds assets.
            var inAlbum = new ImmichUploaderSettingsSnapshot { UseDuplicateCheck = true, AddToAlbum = true, AlbumName = "Checked" };
            // The assignment gives the third upload new bytes and keeps them in content, so the
            // fourth upload repeats exactly the third.
            var third = await UploadAsync(inAlbum, "third.png", content = NewContent());
            await UploadAsync(inAlbum, "fourth.png", content);
            // The fourth upload is reported as the third's asset, showing that the check still
            // matches when the album is not empty.
            Assert.Contains(DebugHelper.Lines, line => line.EndsWith("Immich Result: " + third.URL.Split('/').Last()));
        }

        [AvaloniaFact]
        public async Task TestConnection_FillsTheServerProfile_WithAnApiKeyOrAnAccountLogin()
        {
            LoadHost();
            var viewModel = new ImmichUploaderSettingsViewModel();
            // With no server URL yet, verifying the connection is not allowed.
            Assert.False(viewModel.VerifyConnectionCommand.CanExecute(null));
            var raised = 0;
            // Counts CanExecuteChanged events so the test can check that editing the fields below
            // refreshes the command's state.
            viewModel.VerifyConnectionCommand.CanExecuteChanged += (_, _) => raised++;
            viewModel.ServerUrl = await StandIn.Value;
            // Index 1 selects API key mode; the summary below says "API key", and index 0 later
            // switches to the account login.
            viewModel.SelectedAuthModeIndex = 1;
            viewModel.ApiKey = await GetApiKeyAsync();
            (viewModel.AddToAlbum, viewModel.AutoCreateAlbum, viewModel.AlbumName) = (true, true, "Not created yet");
            Assert.True(raised > 0);
            Assert.True(viewModel.VerifyConnectionCommand.CanExecute(null));

            // The expected name, email and version come from the values StartStandInAsync passes
            // to the server.
            await viewModel.TestConnectionCommand.ExecuteAsync(null);

            Assert.True(viewModel.IsConnected, viewModel.StatusMessage);
            Assert.Equal(("Uploader", Email, "1.132.0"), (viewModel.UserName, viewModel.UserEmail, viewModel.ServerVersion));
            Assert.True(viewModel.SupportsPasswordLogin && viewModel.SupportsDuplicateDetection && !viewModel.SupportsOAuth);
            Assert.Contains(viewModel.Albums, album => album.Name == "Holidays");
            Assert.Contains("API key", viewModel.ConnectionSummary);
            // Testing the connection also saves the settings, so a fresh Load sees the email and
            // the album name.
            var saved = ImmichUploaderSettings.Load();
            Assert.Equal((Email, "Not created yet"), (saved.UserEmail, saved.AlbumName));

            viewModel.SelectedAuthModeIndex = 0;
            viewModel.Email = Email;
            viewModel.Password = Password;
            await viewModel.VerifyConnectionCommand.ExecuteAsync(null);
            Assert.Contains("account login", viewModel.ConnectionSummary);
            // The saved settings record how the last check signed in.
            Assert.Equal("login", ImmichUploaderSettings.Load().LastConnectionCheckedVia);

            viewModel.Password = "wrong";
            await viewModel.VerifyConnectionCommand.ExecuteAsync(null);
            Assert.False(viewModel.IsConnected);
            // A wrong password makes the server answer 401, which reaches the status message and
            // leaves IsConnected false.
            Assert.Contains("401", viewModel.StatusMessage);

            // A key the server does not know finds no user, which is no error.
            (viewModel.SelectedAuthModeIndex, viewModel.ApiKey) = (1, "not-a-key");
            await viewModel.VerifyConnectionCommand.ExecuteAsync(null);
            // An unknown key gives a plain status message saying no user was found, rather than an
            // HTTP error.
            Assert.Equal("The server returned no user for these credentials.", viewModel.StatusMessage);
        }

        [AvaloniaFact]
        public async Task SettingsWindow_CreatesAKey_RefusesAnEmptyUrl_AndClearsCredentials()
        {
            LoadHost();
            var viewModel = new ImmichUploaderSettingsViewModel { Email = Email, Password = Password };
            Assert.True(viewModel.CanCreateApiKey);
            // With no server URL both commands stop early and report the missing URL in the status
            // message.
            await viewModel.CreateApiKeyCommand.ExecuteAsync(null);
            Assert.Contains("server URL", viewModel.StatusMessage);
            await viewModel.OpenServerCommand.ExecuteAsync(null);
            Assert.Contains("server URL", viewModel.StatusMessage);
            Assert.False(viewModel.VerifyConnectionCommand.CanExecute(null));

            viewModel.ServerUrl = await StandIn.Value;
            await viewModel.CreateApiKeyCommand.ExecuteAsync(null);
            // The created key is 48 characters long; creating it also switches to API key mode,
            // clears the password and saves the key.
            Assert.Equal(48, viewModel.ApiKey.Length);
            Assert.True(viewModel.IsApiKeyMode);
            Assert.Null(viewModel.Password);
            Assert.Equal(viewModel.ApiKey, ImmichUploaderSettings.Load().ApiKey);
            // Albums now load with the new key, and "Holidays" comes from the album list passed to
            // the server at startup.
            await viewModel.RefreshAlbumsCommand.ExecuteAsync(null);
            Assert.Contains(viewModel.Albums, album => album.Name == "Holidays");

            viewModel.SharePassword = "share";
            // Clearing sets the key to an empty string and the password and share password to
            // null, in the view model and in the saved settings alike.
            await viewModel.ClearCredentialsCommand.ExecuteAsync(null);
            var saved = ImmichUploaderSettings.Load();
            Assert.Equal((string.Empty, null, null), (viewModel.ApiKey, viewModel.Password, viewModel.SharePassword));
            Assert.Equal((string.Empty, null, null), (saved.ApiKey, saved.BootstrapPassword, saved.SharePassword));
        }

        [Theory]
        [InlineData("https://photos.example.com", "https://photos.example.com/")]
        [InlineData(" https://photos.example.com/api/ ", "https://photos.example.com/")]
        [InlineData("http://127.0.0.1:5080/immich/API", "http://127.0.0.1:5080/immich/")]
        [InlineData("photos.example.com", "")]
        [InlineData("ftp://photos.example.com", "")]
        public void UrlNormalizer_ReturnsTheServerRootOrEmpty(string url, string expected)
        {
            Assert.Equal(expected, ImmichServerUrlNormalizer.Normalize(url));
            // TryNormalize succeeds exactly when Normalize gives a non-empty result.
            Assert.Equal(expected != "", ImmichServerUrlNormalizer.TryNormalize(url, out _));
        }

        [AvaloniaFact]
        public async Task ShareModes_CreateAnAssetLink_AnAlbumLink_AndAnAlbumLinkWithSlug()
        {
            var asset = NewContent();
            // ShareModeIndex 1 returns a share link for the single asset, and that link serves the
            // uploaded bytes.
            var individual = await UploadAsync(new ImmichUploaderSettingsSnapshot { ShareModeIndex = 1 }, "a.png", asset);
            Assert.Contains("/share/", individual.URL);
            Assert.Equal(asset, await Http.GetByteArrayAsync(individual.URL));

            // ShareModeIndex 2 returns a link to the album, whose page lists the file name.
            var album = await UploadAsync(new ImmichUploaderSettingsSnapshot { ShareModeIndex = 2, AddToAlbum = true, AlbumName = "Shared" }, "b.png", NewContent());
            Assert.Contains("b.png", await Http.GetStringAsync(album.URL));

            // The slug gets a new GUID each run because the server keeps its data across tests and
            // runs within the same data folder.
            var slug = "slug-" + Guid.NewGuid().ToString("N");
            var withSlug = await UploadAsync(new ImmichUploaderSettingsSnapshot { ShareModeIndex = 3, AddToAlbum = true, AlbumName = "Shared", ShareSlug = slug }, "c.png", NewContent());
            Assert.True(withSlug.IsSuccess, withSlug.Response);
            var page = await Http.GetStringAsync(await StandIn.Value + "/s/" + slug);
            // The slug page is an album link, so it lists b.png, uploaded earlier into the same
            // "Shared" album, as well as c.png.
            Assert.Contains("b.png", page);
            Assert.Contains("c.png", page);
        }

        [AvaloniaFact]
        public async Task Upload_ReportsAnApiErrorOrAMissingDestinationAsAFailedResult()
        {
            // A non-empty ApiKey in the snapshot is kept by UseStandInDestinationAsync, so this
            // upload goes out with a key the server rejects.
            var rejected = await UploadAsync(new ImmichUploaderSettingsSnapshot { ApiKey = "not-a-key" }, "x.png", NewContent());
            Assert.False(rejected.IsSuccess);
            Assert.Contains("401", rejected.Response);

            // After reloading, no default Image destination is set, and the upload ends as a
            // failed result with a message rather than an exception.
            LoadHost();
            var none = await UploadService.Instance.UploadFileAsync(Path.Combine(SettingsManager.PersonalFolder, "y.png"));
            Assert.False(none.IsSuccess);
            Assert.Equal("No upload destination is set for Image files.", none.Response);
        }

        /// <summary>
        /// A new personal folder and a Plugins folder holding the built plugin, loaded as at startup.
        /// </summary>
        internal static UploaderProviderInfo LoadHost()
        {
            // A new temporary root for each call keeps the settings, history and plugin copies of
            // one test apart from the others.
            var root = Directory.CreateTempSubdirectory("zalvidex-uploads-").FullName;
            SettingsManager.PersonalFolder = Path.Combine(root, "Personal");
            // Proxying is switched off and applied before loading, so requests to the local server
            // go out directly.
            SettingsManager.Settings.ProxyMethod = ProxyMethod.None;
            SettingsManager.ApplyProxySettings();
            var pluginFolder = Directory.CreateDirectory(Path.Combine(root, "Plugins", "Immich")).FullName;
            File.Copy(typeof(ImmichUploader).Assembly.Location, Path.Combine(pluginFolder, "VelveVik.Immich.Plugin.dll"));
            UploadService.Instance.Load(Path.Combine(root, "Plugins"));
            return Assert.Single(UploadService.Instance.Providers);
        }

        /// <summary>
        /// A new host whose default destination is the Immich plugin with the snapshot's settings, pointed at the stand-in.
        /// </summary>
        internal static async Task UseStandInDestinationAsync(ImmichUploaderSettingsSnapshot snapshot)
        {
            // GetOrAddInstance registers the loaded provider as a destination before its settings
            // are set.
            var instance = UploadService.Instance.GetOrAddInstance(LoadHost());
            snapshot.ServerUrl = await StandIn.Value;
            snapshot.AuthUsesApiKey = true;
            // Keeps a key given in the snapshot, otherwise uses the shared key from
            // GetApiKeyAsync.
            snapshot.ApiKey = snapshot.ApiKey.Length > 0 ? snapshot.ApiKey : await GetApiKeyAsync();
            // The settings JSON holds a SettingsType name and the snapshot itself;
            // Upload_SendsTheFileToTheStandIn edits this same shape.
            instance.SettingsJson = JsonConvert.SerializeObject(new { SettingsType = nameof(ImmichUploaderSettingsSnapshot), Snapshot = snapshot });
        }

        private static async Task<UploadResult> UploadAsync(ImmichUploaderSettingsSnapshot snapshot, string fileName, byte[] content)
        {
            await UseStandInDestinationAsync(snapshot);
            // The file goes into the personal folder that UseStandInDestinationAsync has just set
            // up through LoadHost.
            var path = Path.Combine(SettingsManager.PersonalFolder, fileName);
            await File.WriteAllBytesAsync(path, content);
            return await UploadService.Instance.UploadFileAsync(path);
        }

        /// <summary>
        /// A key made the way the settings window makes one, with the uploader's permissions.
        /// </summary>
        private static async Task<string> GetApiKeyAsync()
        {
            if (_apiKey == null)
            {
                // Signs in with the account the server is started with, as the settings window
                // does.
                var viewModel = new ImmichUploaderSettingsViewModel { ServerUrl = await StandIn.Value, Email = Email, Password = Password };
                await viewModel.CreateApiKeyCommand.ExecuteAsync(null);
                _apiKey = viewModel.ApiKey;
            }

            return _apiKey;
        }

        private static async Task<JArray> GetJsonAsync(string path)
        {
            // The query goes straight to the server's API, not through the plugin, so the test
            // checks what the server really holds.
            using var request = new HttpRequestMessage(HttpMethod.Get, await StandIn.Value + "/api/" + path);
            request.Headers.Add("x-api-key", await GetApiKeyAsync());
            using var response = await Http.SendAsync(request);
            return JArray.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Sixteen random bytes, so each upload differs from every earlier one unless the test
        /// reuses the array, as the duplicate tests do.
        /// </summary>
        private static byte[] NewContent() => Guid.NewGuid().ToByteArray();

        private static async Task<string> StartStandInAsync()
        {
            // The account, display name and "Holidays" album given here are what the connection
            // tests expect back.
            var app = Stubs.Program.Create(new[]
            {
                "--urls", "http://127.0.0.1:0", "--data", Path.Combine(TestApp.TempRoot, "Stubs"),
                "--immich:email", Email, "--immich:password", Password, "--immich:name", "Uploader", "--immich:albums", "Holidays"
            });
            await app.StartAsync();
            // Port 0 leaves the choice of port to the operating system, so the base URL is read
            // back from the started app and the Immich routes live under "/immich".
            return app.Urls.First() + "/immich";
        }
    }
}
