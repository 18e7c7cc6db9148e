using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using VelveVik.Dropbox.Plugin;
using VelveVik.Dropbox.Plugin.ViewModels;
using VelveVik.Imgur.Plugin;
using VelveVik.Imgur.Plugin.ViewModels;
using ZalviDex.Common;
using ZalviDex.UploaderPluginSdk;
using ZalviDex.Uploaders.PluginSdk;

namespace ZalviDex.Tests
{
    /// <summary>
    /// The Dropbox and Imgur plugins signed in through their settings views and uploading against their stand-ins.
    /// </summary>
    public class CloudPluginTests
    {
        /// <summary>
        /// Lazy starts the server only on first use and hands every test the same task. The plugin
        /// settings folder is set inside it, so it is in place before any plugin in these tests
        /// reads settings.
        /// </summary>
        private static readonly Lazy<Task<string>> StandIn = new(async () =>
        {
            PluginSettingsManager.SettingsFolder = Path.Combine(TestApp.TempRoot, "PluginSettings");
            // Port 0 lets the system pick a free port. The arguments fill the stubs' dropbox and
            // imgur settings sections: the account name, a token lifetime of 30, and the two
            // albums listed for the Imgur stub.
            var app = Stubs.Program.Create(new[]
            {
                "--urls", "http://127.0.0.1:0", "--data", Path.Combine(TestApp.TempRoot, "CloudStubs"), "--dropbox:name", "Dana", "--dropbox:expiresIn", "30", "--imgur:albums", "Screens,Trips"
            });
            await app.StartAsync();
            // After StartAsync, Urls holds the address actually bound, including the chosen port.
            return app.Urls.First();
        });

        [AvaloniaFact]
        public async Task Dropbox_RefusesAWrongCode_CancelsAndSignsInThroughTheBrowser_AndUploadsUnderThePath()
        {
            // Tokens that live 30 s are refreshed before each call.
            var server = await StandIn.Value + "/dropbox";
            // The "browser" fetches the authorize page, which redirects to the plugin's loopback listener.
            var browser = Path.Combine(TestApp.TempRoot, "browser.sh");
            // This script plays the browser: it fetches the URL it is given with python3,
            // following the authorize page's redirect back to the plugin's listener.
            File.WriteAllText(browser, "#!/bin/sh\npython3 -c 'import sys, urllib.request; urllib.request.urlopen(sys.argv[1])' \"$1\"\n");
            File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Binds port 0 only to learn a free loopback port, then releases it so the plugin's
            // listener can take it for the redirect URI.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var redirect = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/cb";
            port.Stop();
            var uploader = new DropboxUploader();
            // All three Dropbox addresses point at the stub. UploadPath "Shots/%y" is expected to
            // land under Shots/<four-digit year>, as the file check after the upload asserts.
            uploader.SetConfigSettingsJson(JsonSerializer.Serialize(new DropboxSettings
            {
                ClientId = "app", RedirectUri = redirect, UploadPath = "Shots/%y", UseDirectLink = true, WebUrl = server, ApiUrl = server, ContentUrl = server
            }));
            var viewModel = (DropboxConfigViewModel)uploader.CreateConfigView().DataContext!;

            // The test expects the sign-in to open the command named by BROWSER. Here that is
            // true, which does nothing, so no code reaches the plugin. The wrong pasted code then
            // fails with a 400, and the browser sign-in waits until cancelled.
            Environment.SetEnvironmentVariable("BROWSER", "true");
            viewModel.OpenLoginUrlCommand.Execute(null);
            viewModel.AuthorizationCode = "wrong";
            await viewModel.ExchangeCodeCommand.ExecuteAsync(null);
            Assert.Contains("400", viewModel.ErrorMessage);
            var pending = viewModel.LoginWithBrowserCommand.ExecuteAsync(null);
            viewModel.CancelLoginCommand.Execute(null);
            await pending;
            Assert.Equal("Sign-in canceled or timed out.", viewModel.ErrorMessage);

            Environment.SetEnvironmentVariable("BROWSER", browser);
            // With the script as browser, the redirect reaches the listener; ErrorMessage is
            // passed so a failure shows why.
            await viewModel.LoginWithBrowserCommand.ExecuteAsync(null);
            Assert.True(viewModel.IsConnected, viewModel.ErrorMessage);
            Assert.Equal("Signed in as Dana (user@example.com).", viewModel.StatusMessage);
            var content = Guid.NewGuid().ToByteArray();
            var result = await Task.Run(() => uploader.Upload(new MemoryStream(content), "a.png"));
            // UseDirectLink is expected to give a link ending in ?raw=1, which must return the
            // uploaded bytes.
            Assert.EndsWith("/a.png?raw=1", result.URL);
            Assert.Equal(content, await UploaderTests.Http.GetByteArrayAsync(result.URL));
            Assert.True(File.Exists(Path.Combine(TestApp.TempRoot, "CloudStubs", "dropbox", "files", "Shots", DateTime.Now.ToString("yyyy"), "a.png")));

            // Once signed out, an upload is expected to fail with a response asking to sign in.
            await viewModel.ClearLoginCommand.ExecuteAsync(null);
            Assert.Contains("Sign in", (await Task.Run(() => uploader.Upload(new MemoryStream(content), "b.png"))).Response);
        }

        [AvaloniaFact]
        public async Task Imgur_SignsInByTheCallbackUrl_UploadsIntoTheChosenAlbum_AndAnonymously()
        {
            var server = await StandIn.Value + "/imgur";
            var uploader = new ImgurUploader();
            uploader.SetConfigSettingsJson(JsonSerializer.Serialize(new ImgurSettings
            {
                ClientId = "cid", AccountType = 1, UploadToSelectedAlbum = true, UseGifv = true, ThumbnailType = 3, ApiUrl = server, WebUrl = server
            }));
            var viewModel = (ImgurConfigViewModel)uploader.CreateConfigView().DataContext!;
            // A callback carrying error=access_denied must be refused, with the error shown in
            // AccountInfo.
            viewModel.CallbackUrl = "https://example.com/cb#error=access_denied";
            viewModel.CompleteLoginCommand.Execute(null);
            Assert.Contains("access_denied", viewModel.AccountInfo);
            // Redirects are not followed, so the Location header of the authorize answer, which
            // carries the token, can be pasted as the callback URL.
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            viewModel.CallbackUrl = (await browser.GetAsync(server + "/oauth2/authorize?client_id=cid&response_type=token")).Headers.Location!.ToString();
            viewModel.CompleteLoginCommand.Execute(null);
            Assert.True(viewModel.IsLoggedIn, viewModel.AccountInfo);

            await viewModel.LoadAlbumsCommand.ExecuteAsync(null);
            viewModel.SelectedAlbum = viewModel.Albums.Single(album => album.Title == "Trips");
            // Loading the albums again must keep the selected album, matched here by title.
            await viewModel.LoadAlbumsCommand.ExecuteAsync(null);
            Assert.Equal("Trips", viewModel.SelectedAlbum?.Title);
            // Reapplies the uploader's own saved settings, so the upload below runs with the album
            // chosen in the view model.
            uploader.SetConfigSettingsJson(uploader.GetConfigSettingsJson());
            // The content is just the GIF header bytes. With UseGifv set the link is expected to
            // end in .gifv, yet fetching it must still return these bytes.
            var gif = "GIF89a"u8.ToArray();
            var result = await Task.Run(() => uploader.Upload(new MemoryStream(gif), "anim.gif"));
            Assert.EndsWith(".gifv", result.URL);
            Assert.Contains("m.gif", result.Response);
            Assert.Equal(gif, await UploaderTests.Http.GetByteArrayAsync(result.URL));
            var albums = new HttpRequestMessage(HttpMethod.Get, server + "/3/account/me/albums");
            // The access token saved by the sign-in is read back to list the albums. images_count
            // 1 shows the upload went into Trips.
            albums.Headers.Add("Authorization", "Bearer " + SecretStore.Get("Imgur.AccessToken"));
            Assert.Contains("\"title\":\"Trips\",\"description\":null,\"images_count\":1", await (await browser.SendAsync(albums)).Content.ReadAsStringAsync());

            // Account type 0 with direct links off is expected to upload anonymously and return a
            // page URL of 7 hex characters that embeds the image.
            viewModel.AccountType = 0;
            viewModel.UseDirectLink = false;
            uploader.SetConfigSettingsJson(uploader.GetConfigSettingsJson());
            var page = await Task.Run(() => uploader.Upload(new MemoryStream(gif), "b.gif"));
            Assert.Matches("/imgur/[0-9a-f]{7}$", page.URL);
            Assert.Contains("<img src=", await UploaderTests.Http.GetStringAsync(page.URL));
        }
    }
}
