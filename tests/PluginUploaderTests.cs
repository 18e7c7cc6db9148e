/*
 * Loads each of the GitHub Gist, Pastebin and Bitly plugins alone into a fresh host through
 * OpenSettingsAsync. That method copies the plugin assembly into a new Plugins folder, points the
 * destination at a shared stub web app when a service path is given, and opens the settings window
 * through the main window's command. Tests set values on the view model behind that window and
 * upload through UploadService, so a passing upload shows the window's values reached the
 * destination. The Pastebin and Bitly tests also check that duplicated destinations keep separate
 * settings while the open window stays bound to its own.
 */
using System.Net;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using VelveVik.Bitly.Plugin;
using VelveVik.Bitly.Plugin.ViewModels;
using VelveVik.GitHubGist.Plugin;
using VelveVik.GitHubGist.Plugin.ViewModels;
using VelveVik.Pastebin.Plugin;
using VelveVik.Pastebin.Plugin.ViewModels;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Core.Uploaders;
using ZalviDex.UI;
using ZalviDex.UI.Services;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views;
using ZalviDex.Uploaders.PluginSdk;

namespace ZalviDex.Tests
{
    /// <summary>
    /// The GitHub Gist, Pastebin and Bitly plugins loaded from a Plugins folder, set through their settings views,
    /// against their stand-ins.
    /// </summary>
    public class PluginUploaderTests
    {
        /// <summary>
        /// Started once and shared by every test in the class.
        /// </summary>
        private static readonly Lazy<Task<string>> StandIn = new(async () =>
        {
            var app = Stubs.Program.Create(new[] { "--urls", "http://127.0.0.1:0", "--data", Path.Combine(TestApp.TempRoot, "PluginStubs") });
            await app.StartAsync();
            return app.Urls.First();
        });

        [AvaloniaFact]
        public async Task GitHubGist_LogsInInTwoSteps_UploadsPublicAndSecretGists_AndForgetsTheLogin()
        {
            // No service path; the Gist plugin gets its address from CustomApiUrl, set on the next
            // line.
            var (vm, _) = await OpenSettingsAsync<GitHubGistConfigViewModel>(typeof(GitHubGistUploader), null);
            (vm.ClientId, vm.ClientSecret, vm.CustomApiUrl) = ("zalvidex-client", "zalvidex-secret", await StandIn.Value + "/github/api/v3");
            await vm.OpenLoginUrlCommand.ExecuteAsync(null);
            // The status message ends with the login URL after ": ". The regex takes the non-space
            // text after "Callback: " on that page as the code to paste back.
            var page = await UploaderTests.Http.GetStringAsync(vm.StatusMessage!.Split(": ")[1]);
            vm.AuthCode = Regex.Match(page, @"Callback: (\S+)</p>").Groups[1].Value;
            await vm.CompleteLoginCommand.ExecuteAsync(null);
            Assert.True(vm.IsLoggedIn, vm.StatusMessage);

            vm.IsPublic = true;
            var (text, result) = await UploadAsync();
            Assert.Contains("Public gist", await UploaderTests.Http.GetStringAsync(result.URL));
            (vm.IsPublic, vm.UseRawUrl) = (false, true);
            (text, result) = await UploadAsync();
            // The raw URL returns the text unchanged, and cutting it at "/raw/" gives the gist
            // page, which marks the gist secret.
            Assert.Equal(text, await UploaderTests.Http.GetStringAsync(result.URL));
            Assert.Contains("Secret gist", await UploaderTests.Http.GetStringAsync(result.URL[..result.URL.IndexOf("/raw/")]));

            vm.ClearLoginCommand.Execute(null);
            Assert.False(vm.IsLoggedIn);
            // Once the login is cleared, the service refuses the upload with 401.
            Assert.Contains("401", (await UploadAsync()).Result.Response);
        }

        [AvaloniaFact]
        public async Task Pastebin_UploadsWithAndWithoutAUser_AndReportsAnErrorAnsweredWith200()
        {
            // The Pastebin plugin reads its address from ServiceUrl, set to the stub's /pastebin
            // path.
            var (vm, _) = await OpenSettingsAsync<PastebinConfigViewModel>(typeof(PastebinUploader), "/pastebin");
            (vm.ApiKey, vm.Title) = ("zalvidex-dev-key", "Notes");
            var (text, result) = await UploadAsync();
            // The note holds angle brackets, so the page shows it HTML-encoded.
            Assert.Contains(WebUtility.HtmlEncode(text), await UploaderTests.Http.GetStringAsync(result.URL));

            (vm.Username, vm.Password, vm.Exposure, vm.RawUrl) = ("zalvidex", "password", vm.ExposureOptions[2], true);
            (text, result) = await UploadAsync();
            // With a user and raw output, the URL returns the text itself.
            Assert.Equal(text, await UploaderTests.Http.GetStringAsync(result.URL));

            vm.ApiKey = "wrong";
            (_, result) = await UploadAsync();
            Assert.False(result.IsSuccess);
            // Runs queued UI-thread work so the status message from the failed upload is in place
            // before it is checked.
            Dispatcher.UIThread.RunJobs();
            // The service answers a bad key with status 200 and an error body; the plugin still
            // treats the upload as failed and shows that body.
            Assert.Equal("Pastebin upload failed: 200 Bad API request, invalid api_dev_key", vm.StatusMessage);
        }

        [AvaloniaFact]
        public async Task Pastebin_AWindowEditAfterTheDestinationsPageShowedAndLeftThePlugin_IsUploadedAndExported()
        {
            var (vm, window) = await OpenSettingsAsync<PastebinConfigViewModel>(typeof(PastebinUploader), "/pastebin");
            vm.ApiKey = "zalvidex-dev-key";
            // Shows the destinations page for the Text category, then hides it, so the window's
            // next edits happen while the page is away.
            var page = new DestinationSettingsViewModel(new ToolsTests.FakeDialogService());
            page.SelectedCategory = page.RootCategories.Single(category => category.Category == UploaderCategory.Text);
            new Window { Content = new DestinationSettingsView { DataContext = page } }.Show();
            page.SetPageShown(false);

            vm.RawUrl = true;
            var (text, result) = await UploadAsync();
            Assert.Equal(text, await UploaderTests.Http.GetStringAsync(result.URL));
            var original = UploadService.Instance.GetDefaultInstance(UploaderCategory.Text)!;
            // The window's edit is already stored in the default destination's settings before the
            // window closes.
            Assert.Contains("\"RawUrl\":true", original.SettingsJson);

            // The window and the page's pane show one set of values: a field typed in each is shown, uploaded and stored.
            vm.Title = "From the window";
            page.SetPageShown(true);
            var category = page.SelectedCategory;
            // Reads the pane's view model afresh each time, since the selected destination changes
            // below.
            PastebinConfigViewModel Pane() => (PastebinConfigViewModel)category.SelectedInstance!.ConfigView!.DataContext!;
            Assert.Equal("From the window", Pane().Title);
            Pane().RawUrl = false;
            // A change in the pane shows in the window at once, because both are bound to one view
            // model.
            Assert.False(vm.RawUrl);
            (_, result) = await UploadAsync();
            Assert.Contains("<h1>From the window</h1>", await UploaderTests.Http.GetStringAsync(result.URL));
            window.Close();
            // Closing the window keeps what was typed in both views.
            Assert.Contains("\"Title\":\"From the window\"", original.SettingsJson);
            Assert.Contains("\"RawUrl\":false", original.SettingsJson);

            // Two destinations of the plugin each show and upload with their own settings.
            page.DuplicateInstanceCommand.Execute(category.SelectedInstance!);
            Pane().Title = "From the copy";
            var copy = category.SelectedInstance!;
            category.SelectedInstance = category.Instances.Single(item => item.Instance == original);
            // Back on the original, its pane still shows its own title.
            Assert.Equal("From the window", Pane().Title);
            // Making the copy the default sends the next upload through it, while the original
            // keeps its values.
            page.SetDefaultCommand.Execute(copy);
            (_, result) = await UploadAsync();
            Assert.Contains("<h1>From the copy</h1>", await UploaderTests.Http.GetStringAsync(result.URL));
            Assert.Equal("From the window", Pane().Title);
            Assert.Contains("\"Title\":\"From the copy\"", copy.Instance.SettingsJson);
        }

        [AvaloniaFact]
        public async Task Bitly_ShortensAUrlThatRedirectsToIt_AndReportsAMissingToken()
        {
            var (vm, window) = await OpenSettingsAsync<BitlyConfigViewModel>(typeof(BitlyUploader), "/bitly");
            vm.AccessToken = "zalvidex-token";
            var result = await UploadService.Instance.ShortenUrlAsync("https://example.com/a/long/path?x=1");
            // Redirects are off so the 301 and its Location header can be checked directly.
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using var response = await client.GetAsync(result.URL);
            Assert.Equal(HttpStatusCode.MovedPermanently, response.StatusCode);
            Assert.Equal("https://example.com/a/long/path?x=1", response.Headers.Location!.ToString());
            var dialogs = new ToolsTests.FakeDialogService();
            // Runs the after-upload steps on a finished upload: shorten its URL, then copy the
            // result to the fake clipboard, which ends up holding the stub's short link.
            await AfterUploadTasksRunner.RunAsync([new() { IsSuccess = true, URL = "https://example.com/b" }], AfterUploadTasks.UseURLShortener | AfterUploadTasks.CopyURLToClipboard, dialogs);
            Assert.StartsWith(await StandIn.Value + "/bitly/", dialogs.ClipboardText);

            // A shortening through the default destination, another one, leaves the open window on its own destination.
            var original = UploadService.Instance.GetDefaultInstance(UploaderCategory.UrlShortener)!;
            vm.Domain = "win.example";
            // The copy starts from the original's stored settings, so win.example is replaced to
            // tell the two apart.
            var copy = UploadService.Instance.DuplicateInstance(original, UploaderCategory.UrlShortener);
            copy.SettingsJson = copy.SettingsJson!.Replace("win.example", "copy.example");
            UploadService.Instance.SetDefault(UploaderCategory.UrlShortener, copy);
            // Shortening goes through the default, now the copy, while the open window keeps the
            // original's domain.
            Assert.Contains("\"copy.example/", (await UploadService.Instance.ShortenUrlAsync("https://example.com/c")).Response);
            Assert.Equal("win.example", vm.Domain);
            vm.Domain = "typed.example";
            // Closing the window stores the last typed domain into the original only.
            window.Close();
            Assert.Contains("typed.example", original.SettingsJson);
            Assert.Contains("copy.example", copy.SettingsJson);

            vm.AccessToken = string.Empty;
            // An empty token gets a 403 from the service.
            Assert.Contains("403", (await UploadService.Instance.ShortenUrlAsync("https://example.com/")).Response);
        }

        /// <summary>
        /// A new host with only this plugin, its destination the default, its service address the stand-in, and its
        /// settings view open in a window as the main window opens it.
        /// </summary>
        private static async Task<(T ViewModel, Window Window)> OpenSettingsAsync<T>(Type uploaderType, string? servicePath)
        {
            // Each call gets its own root, so plugins and personal files from earlier tests are
            // not seen.
            var root = Directory.CreateTempSubdirectory("zalvidex-plugins-").FullName;
            // Secrets and personal files share one folder under the new root.
            SecretStore.Folder = SettingsManager.PersonalFolder = Path.Combine(root, "Personal");
            SettingsManager.Settings.ProxyMethod = ProxyMethod.None;
            // No proxy, so requests go straight to the loopback stub.
            SettingsManager.ApplyProxySettings();
            var folder = Directory.CreateDirectory(Path.Combine(root, "Plugins", uploaderType.Name)).FullName;
            // Copies the plugin assembly into Plugins/<type name>; Assert.Single then holds
            // because it is the only plugin loaded.
            File.Copy(uploaderType.Assembly.Location, Path.Combine(folder, Path.GetFileName(uploaderType.Assembly.Location)));
            UploadService.Instance.Load(Path.Combine(root, "Plugins"));
            var provider = Assert.Single(UploadService.Instance.Providers);
            // A null service path leaves the settings empty; otherwise the JSON points ServiceUrl
            // at the stub plus that path.
            UploadService.Instance.GetOrAddInstance(provider).SettingsJson = servicePath == null ? null : $"{{\"ServiceUrl\":\"{await StandIn.Value}{servicePath}\"}}";
            var main = new MainWindow();
            main.Show();
            // Opens the settings window through the main window's command named after the
            // provider.
            await main.RunCommand(provider.Name + " settings...");
            var window = Assert.Single(main.OwnedWindows);
            // The window's content is a ScrollViewer around the plugin's settings control, whose
            // DataContext is the view model.
            return ((T)((Control)((ScrollViewer)window.Content!).Content!).DataContext!, window);
        }

        private static async Task<(string Text, Uploaders.PluginSdk.UploadResult Result)> UploadAsync()
        {
            // A fresh GUID keeps each upload's text unique, and the angle brackets make HTML
            // encoding visible on page views.
            var text = "note <" + Guid.NewGuid() + ">";
            var path = Path.Combine(SettingsManager.PersonalFolder, "note.txt");
            await File.WriteAllTextAsync(path, text);
            // Uploaded by path through UploadService, and the tests read the result back from
            // whichever destination is the default.
            return (text, await UploadService.Instance.UploadFileAsync(path));
        }
    }
}
