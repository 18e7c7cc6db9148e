/*
 * Runs the Nextcloud plugin against a stub web app of its own, and the FTP plugin against FTP,
 * FTPS and SFTP servers started once by a Python script. Both tests point PluginSettingsManager at
 * a fresh folder so plugin settings do not carry over, and both check that a plugin's two config
 * views share one view model. The Nextcloud test goes through a browser-style login that must be
 * approved before it completes, then uploads a small and a chunked file behind a share password.
 * The FTP test walks one uploader through a list of settings changes, each applied on top of the
 * last.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using VelveVik.Ftp.Plugin;
using VelveVik.Nextcloud.Plugin;
using VelveVik.Nextcloud.Plugin.ViewModels;
using ZalviDex.Common;
using ZalviDex.UploaderPluginSdk;

namespace ZalviDex.Tests
{
    /// <summary>
    /// The Nextcloud plugin against its stand-in, the FTP plugin against real FTP, FTPS and SFTP servers on loopback.
    /// </summary>
    public class PluginServerTests
    {
        /// <summary>
        /// Lazy, so the servers start once per run, when the FTP test first needs them.
        /// </summary>
        private static readonly Lazy<(string Folder, int[] Ports)> Servers = new(StartServers);

        [AvaloniaFact]
        public async Task Nextcloud_BrowserLogin_ThenSmallAndChunkedUploads_WithPasswordShares()
        {
            var data = Path.Combine(TestApp.TempRoot, "Nextcloud");
            // A separate data folder keeps this stub's files apart and lets the test inspect its
            // uploads folder afterwards.
            var app = Stubs.Program.Create(new[] { "--urls", "http://127.0.0.1:0", "--data", data });
            await app.StartAsync();
            PluginSettingsManager.SettingsFolder = SettingsTests.NewTempFolder();
            var uploader = new NextcloudUploader();
            var viewModel = (NextcloudConfigViewModel)uploader.CreateConfigView().DataContext!;
            Assert.Same(viewModel, uploader.CreateConfigView().DataContext); // the settings window and the Destinations pane
            viewModel.ServerUrl = app.Urls.First() + "/nextcloud/";
            await viewModel.StartBrowserLoginCommand.ExecuteAsync(null);
            // The status message carries the login URL in parentheses, and splitting on both
            // characters leaves it at index 1.
            var loginUrl = viewModel.StatusMessage!.Split('(', ')')[1];
            await viewModel.FinishBrowserLoginCommand.ExecuteAsync(null);
            // Finishing before the grant must report that the login is still pending.
            Assert.Contains("not approved yet", viewModel.StatusMessage);
            // The login page offers the grant, and posting to the same path with /grant/ in place
            // of /flow/ approves it.
            Assert.Contains("Grant access", await UploaderTests.Http.GetStringAsync(loginUrl));
            (await UploaderTests.Http.PostAsync(loginUrl.Replace("/flow/", "/grant/"), null)).EnsureSuccessStatusCode();
            await viewModel.FinishBrowserLoginCommand.ExecuteAsync(null);
            Assert.Equal(("admin", "Admin", "Nextcloud"), (viewModel.UserId, viewModel.DisplayName, viewModel.ServerProductName));
            Assert.True(viewModel.SupportsChunkedUpload && viewModel.SupportsSharePasswords && !viewModel.SupportsSearch);

            // With 5 MiB chunks the 100-byte file fits in one piece, while 11 << 20, which is 11
            // MiB, spans three: 5, 5 and 1 MiB.
            viewModel.ChunkSizeMiB = 5;
            viewModel.SharePassword = "share";
            viewModel.AutoExpireShare = true;
            foreach (var size in new[] { 100, 11 << 20 })
            {
                var content = new byte[size];
                Random.Shared.NextBytes(content);
                var result = await Task.Run(() => uploader.Upload(new MemoryStream(content), "file.bin"));
                Assert.True(result.IsSuccess, result.Response);
                // The share link alone is refused, and the content comes back only when the share
                // password is posted.
                Assert.Equal(HttpStatusCode.Unauthorized, (await UploaderTests.Http.GetAsync(result.URL)).StatusCode);
                var shared = await UploaderTests.Http.PostAsync(result.URL, new FormUrlEncodedContent(new Dictionary<string, string> { ["password"] = "share" }));
                Assert.Equal(content, await shared.Content.ReadAsByteArrayAsync());
            }

            // No chunk upload folder is left on the server once both uploads finish.
            Assert.Empty(Directory.GetDirectories(Path.Combine(data, "nextcloud", "uploads")));
            await viewModel.ClearCredentialsCommand.ExecuteAsync(null);
            // With the credentials cleared, an upload fails.
            Assert.False((await Task.Run(() => uploader.Upload(new MemoryStream(new byte[1]), "x.bin"))).IsSuccess);
        }

        [AvaloniaFact]
        public void Ftp_UploadsOverFtpFtpsAndSftp_IntoTheSubFolder_AndReportsAWrongPassword()
        {
            var (folder, ports) = Servers.Value;
            PluginSettingsManager.SettingsFolder = SettingsTests.NewTempFolder();
            var uploader = new FtpUploader();
            Assert.Same(uploader.CreateConfigView().DataContext, uploader.CreateConfigView().DataContext); // window and pane
            // Each case's JSON changes only the fields it names and keeps the rest. The second
            // case has no port, so it reuses the first one, the plain and explicit FTPS server.
            // The last case only adds a key path to the SFTP settings above it. Root is the
            // subfolder where that server stores files.
            var cases = new (string Json, string Root)[]
            {
                ($"{{'Protocol':0,'Port':{ports[0]},'Username':'zalvidex','IsActive':true}}", "ftp"),
                ($"{{'Protocol':1,'FtpsEncryption':0,'IsActive':false}}", "ftp"),
                ($"{{'Protocol':1,'FtpsEncryption':1,'Port':{ports[1]}}}", "ftp"),
                ($"{{'Protocol':2,'Port':{ports[2]},'Username':'zalvidex-sftp'}}", "sftp"),
                ($"{{'Keypath':'{folder}/id_ed25519'}}", "sftp"),
            };
            // The key's passphrase, needed once the last case switches to key login.
            SecretStore.Set(FtpSettings.PassphraseKey, "key-secret");
            // Shared by all cases. %y puts uploads under the current year, %host fills in the host
            // in the public URL, and HttpHomePathNoExtension drops the extension, so "a b.txt"
            // becomes "a%20b".
            uploader.SetConfigSettingsJson("{'Host':'127.0.0.1','SubFolderPath':'up/%y','HttpHomePath':'%host/files','HttpHomePathNoExtension':true}");
            foreach (var (json, root) in cases)
            {
                // Reset each round because the end of the previous round stored a wrong password.
                SecretStore.Set(FtpSettings.PasswordKey, "zalvidex-secret");
                uploader.SetConfigSettingsJson(json);
                var content = Guid.NewGuid().ToByteArray();
                var result = uploader.Upload(new MemoryStream(content), "a b.txt");
                Assert.True(result.IsSuccess, json + result.Response);
                Assert.Equal("http://127.0.0.1/files/up/" + DateTime.Now.Year + "/a%20b", result.URL);
                Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, root, "up", DateTime.Now.Year.ToString(), "a b.txt")));
                SecretStore.Set(FtpSettings.PasswordKey, "wrong");
                // A wrong password must fail each password login. Only the key case, whose JSON
                // holds an absolute key path starting with "/", still succeeds.
                Assert.Equal(json.Contains("Keypath':'/"), uploader.Upload(new MemoryStream(content), "c.txt").IsSuccess);
            }
        }

        /// <summary>
        /// run-servers.py on three free ports (plain and explicit FTPS, implicit FTPS, SFTP), stopped when the tests end.
        /// </summary>
        private static (string, int[]) StartServers()
        {
            // Binding to port 0 gets a free port from the OS, and the listener is disposed at once
            // so the script can bind that port.
            var ports = Enumerable.Range(0, 3).Select(_ =>
            {
                using var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                return ((IPEndPoint)listener.LocalEndpoint).Port;
            }).ToArray();
            var folder = Directory.CreateTempSubdirectory("zalvidex-servers-").FullName;
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "ZalviDex.slnx"))) root = Path.GetDirectoryName(root)!;
            // Passes the data folder and then the three ports, in the order the summary above
            // lists the servers.
            var server = Process.Start(new ProcessStartInfo("/usr/bin/python3", new[] { Path.Combine(root, "VelveVik.Ftp.Plugin/servers/run-servers.py"), folder }.Concat(ports.Select(p => p.ToString())))
            {
                RedirectStandardOutput = true
            })!;
            // Kills the server process and its children when the test process exits.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill(true);
            // Blocks until the script prints "ready", so no test connects before the servers
            // listen.
            Assert.Equal("ready", server.StandardOutput.ReadLine());
            return (folder, ports);
        }
    }
}
