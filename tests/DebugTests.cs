/*
 * Headless Avalonia tests of the debug page's view model and of SecretStore. The first writes a
 * unique marker through DebugHelper and follows it into the view model's log text, the window
 * clipboard and the log file. The second runs the log upload with no destination configured. The
 * third walks SecretStore through its empty, filled, loosened-permission and corrupt states. These
 * tests set static folders, so those values stay set for later tests unless restored, as the
 * secret store test does in its finally block.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Core.Uploaders;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views;

namespace ZalviDex.Tests
{
    public class DebugTests
    {
        [AvaloniaFact]
        public async Task DebugPage_ShowsCopiesAndClearsTheLog()
        {
            var view = new DebugView();
            var window = new Window { Content = view };
            window.Show();
            var vm = (DebugViewModel)view.DataContext!;
            // The Guid in "N" format makes the marker unique to this run, so no line left in the
            // shared log by an earlier test can satisfy the checks.
            string marker = $"debug-page-{Guid.NewGuid():N}";
            DebugHelper.WriteLine(marker);
            // RunJobs drains queued dispatcher work, so the written line has reached vm.LogContent
            // before it is read.
            Dispatcher.UIThread.RunJobs();
            Assert.Contains(marker, vm.LogContent);

            await vm.CopyLogCommand.ExecuteAsync(window.Clipboard);
            Assert.Contains(marker, await window.Clipboard!.TryGetTextAsync());

            vm.ClearLogCommand.Execute(null);
            Assert.DoesNotContain(marker, vm.LogContent);
            // Clearing empties only the view model's text; the marker must still be in the file at
            // DebugHelper.LogFilePath.
            Assert.Contains(marker, File.ReadAllText(DebugHelper.LogFilePath));
            window.Close();
        }

        [AvaloniaFact]
        public async Task UploadLog_WritesTheUploadOutcomeToTheLog()
        {
            var root = Directory.CreateTempSubdirectory("zalvidex-debug-").FullName;
            // A fresh temp folder with an empty Plugins subfolder leaves the upload service with
            // no destination, which is the failure the log line is checked for.
            SettingsManager.PersonalFolder = root;
            UploadService.Instance.Load(Path.Combine(root, "Plugins"));
            var vm = new DebugViewModel();
            await vm.UploadLogCommand.ExecuteAsync(null);
            Dispatcher.UIThread.RunJobs();
            Assert.Contains(DebugHelper.Lines, line => line.Contains("Log upload failed: No upload destination is set for"));
        }

        [AvaloniaFact]
        public void SecretStore_KeepsSecretsInAnOwnerOnlyFile()
        {
            string previous = SecretStore.Folder;
            SecretStore.Folder = SettingsTests.NewTempFolder();
            try
            {
                Assert.StartsWith("Empty", new DebugViewModel().SecretStoreStatus);
                SecretStore.Set("immich.apiKey", "s3cret");
                Assert.Equal("s3cret", SecretStore.Get("immich.apiKey"));
                var vm = new DebugViewModel();
                Assert.Equal("OK: 1 secret(s)", vm.SecretStoreStatus);
                Assert.Contains(SecretStore.FilePath, vm.SecretStoreDetails);
                // Unix permission bits are checked only off Windows, where File.GetUnixFileMode
                // and SetUnixFileMode do not apply.
                if (!OperatingSystem.IsWindows())
                {
                    Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(SecretStore.FilePath));
                    // Octal 644 adds read access for group and others, which Describe must report
                    // with a status starting "Warning".
                    File.SetUnixFileMode(SecretStore.FilePath, (UnixFileMode)Convert.ToInt32("644", 8));
                    Assert.StartsWith("Warning", SecretStore.Describe().Status);
                }

                // Text that is not valid JSON makes Describe report a status starting
                // "Unreadable".
                File.WriteAllText(SecretStore.FilePath, "{ broken");
                Assert.StartsWith("Unreadable", SecretStore.Describe().Status);
            }
            finally
            {
                SecretStore.Folder = previous;
            }
        }
    }
}
