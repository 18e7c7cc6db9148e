/*
 * Tests watch folders: a folder added through the dialog, or written straight into the settings,
 * is watched by WatchFolderDaemonService, and each matching new file runs the upload workflow into
 * the destination set up by UploaderTests.UseStandInDestinationAsync. WaitForHistoryAsync polls
 * the history until the expected file shows up, and the daemon is then stopped so that nothing
 * further is watched. The history assertions rely on the fresh personal folder that each setup
 * call creates.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using VelveVik.Immich.Plugin.Settings;
using ZalviDex.Core;
using ZalviDex.History;
using ZalviDex.Platform.Abstractions;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views;

namespace ZalviDex.Tests
{
    // The .mov test runs Debian's ffmpeg.
    public class WatchFolderTests
    {
        /// <summary>
        /// The daemon is a singleton, so each test must stop it after waiting for its upload.
        /// </summary>
        private static readonly WatchFolderDaemonService Daemon = WatchFolderDaemonService.Instance;

        [AvaloniaFact]
        public async Task WatchFolder_AddedThroughTheDialog_UploadsANewMatchingFile()
        {
            await UploaderTests.UseStandInDestinationAsync(new ImmichUploaderSettingsSnapshot());
            var upload = new HotkeySettings { Job = WorkflowJobs.UploadFile };
            // Only the upload workflow should be offered in the dialog; the "Recording" one is
            // there to be left out.
            HotkeyManager.Instance.Workflows = [new HotkeySettings { Job = "Recording" }, upload];
            SettingsManager.Settings.WatchFolders = [];
            var folder = Directory.CreateTempSubdirectory("zalvidex-watch-").FullName;
            var owner = new Window();
            owner.Show();
            var list = new WatchFolderListViewModel
            {
                EditRequester = edit =>
                {
                    // The dialog is shown without waiting, and its task is returned to AddCommand,
                    // which awaits it.
                    var shown = new WatchFolderDialog { DataContext = edit }.ShowDialog<bool>(owner);
                    // Saving with no folder path first must set the path error and block saving.
                    edit.SaveCommand.Execute(null);
                    Assert.Equal(("Enter the folder to watch.", false), (edit.FolderPathError, edit.CanSave));
                    edit.FolderPath = folder;
                    edit.Filter = "*.png";
                    Assert.Equal(upload.Id, Assert.Single(edit.Workflows).Id);
                    edit.SaveCommand.Execute(null);
                    return shown;
                }
            };
            await list.AddCommand.ExecuteAsync(null);
            Assert.Equal(folder, SettingsManager.ReadApplicationConfig(SettingsManager.ApplicationConfigFilePath)!.WatchFolders.Single().FolderPath);

            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a png");
            var png = Path.Combine(folder, "shot.png");
            File.WriteAllBytes(png, Guid.NewGuid().ToByteArray());
            var item = await WaitForHistoryAsync(png);
            // TimeSpan.Zero stops the daemon without waiting.
            await Daemon.StopAsync(WatchFolderDaemonScope.User, TimeSpan.Zero);

            Assert.Equal(File.ReadAllBytes(png), await UploaderTests.Http.GetByteArrayAsync(item.URL));
            // Only one history item means that notes.txt, which does not match "*.png", was not
            // uploaded.
            Assert.Single(HistoryManager.Instance.GetHistoryItems());
        }

        [AvaloniaFact]
        public async Task MovFile_IsConvertedToMp4_MovedToTheScreenshotsFolder_AndUploadedOnce()
        {
            await UploaderTests.UseStandInDestinationAsync(new ImmichUploaderSettingsSnapshot());
            var upload = new HotkeySettings { Job = WorkflowJobs.UploadFile };
            HotkeyManager.Instance.Workflows = [upload];
            var folder = Directory.CreateTempSubdirectory("zalvidex-watch-").FullName;
            SettingsManager.Settings.DefaultFolderDestinationPath = Path.Combine(folder, "Screenshots");
            // Sets up the watched folder in the settings directly, without the dialog, with moving
            // and conversion turned on.
            SettingsManager.Settings.WatchFolders = [new() { FolderPath = folder, WorkflowId = upload.Id, MoveFilesToScreenshotsFolder = true, ConvertMovToMp4BeforeProcessing = true }];
            SettingsManager.SaveSettings();
            // Starts the daemon with the personal folder set up by the destination call above.
            Assert.True((await Daemon.StartAsync(WatchFolderDaemonScope.User, SettingsManager.PersonalFolder, false)).Success);

            var mov = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mov");
            // ffmpeg renders one second of a 64x64 test pattern into a temporary .mov.
            Process.Start("ffmpeg", $"-v error -f lavfi -i testsrc=duration=1:size=64x64 \"{mov}\"")!.WaitForExit();
            // The file is made outside the watched folder and moved in whole, so it does not
            // appear there while ffmpeg is still writing.
            File.Move(mov, Path.Combine(folder, "clip.mov"));
            // The converted .mp4 in the Screenshots folder is the file that ends up in the
            // history.
            var item = await WaitForHistoryAsync(Path.Combine(folder, "Screenshots", "clip.mp4"));
            // The extra wait gives any second upload time to show up before the single-item check.
            await Task.Delay(1500);
            await Daemon.StopAsync(WatchFolderDaemonScope.User, TimeSpan.Zero);

            // The original .mov stays in the watched folder after conversion.
            Assert.True(File.Exists(Path.Combine(folder, "clip.mov")));
            Assert.Equal(item, Assert.Single(HistoryManager.Instance.GetHistoryItems()), (a, b) => a.URL == b.URL);
        }

        private static async Task<HistoryItem> WaitForHistoryAsync(string path)
        {
            // Polls at most 100 times, 100 ms apart, about ten seconds in all, and stops as soon
            // as an item for the path shows up.
            for (int i = 0; i < 100 && !HistoryManager.Instance.GetHistoryItems().Any(item => item.FilePath == path); i++)
            {
                await Task.Delay(100);
            }
            // Fails if no item for the path showed up in time, or if more than one did.
            return Assert.Single(HistoryManager.Instance.GetHistoryItems(), item => item.FilePath == path);
        }
    }
}
