/*
 * Runs the recording view model, the FFmpeg options view model, the video converter and the update
 * downloader against real ffmpeg and ffprobe processes, and checks the output through Probe. The
 * recording test writes into one temp folder set as the default destination and counts the files
 * there after each step, so its steps depend on running in order. The update test serves its feed
 * and file from a local stub app. Probe is internal, so HotkeyTests uses it to check workflow
 * recordings.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.History;
using ZalviDex.Media;
using ZalviDex.UI.Services;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.Tests
{
    /// <summary>
    /// Screen recording (x11grab on $DISPLAY), the FFmpeg options, the video converter and the update download.
    /// Needs Debian's ffmpeg and an X server.
    /// </summary>
    public class MediaTests
    {
        [AvaloniaFact]
        public async Task Recording_PausedTimeIsLeftOut_AbortLeavesNoFile_AndTheFileGoesToHistory()
        {
            var folder = Directory.CreateDirectory(Path.Combine(TestApp.TempRoot, "Recordings")).FullName;
            SettingsManager.Settings.DefaultFolderDestinationPath = folder;
            SettingsManager.Settings.FFmpegOptions = new FFmpegOptions();
            var vm = UiViewModelFactoryAccessor.GetRequired().CreateRecordingViewModel();
            // Records 1.5 s, pauses for the given time, records 1.5 s more and stops, then returns
            // the codec and duration from Probe.
            async Task<(string Codec, double Duration)> RecordPausedAsync(int pausedMilliseconds)
            {
                vm.StartRecordingCommand.Execute(null);
                await Task.Delay(1500);
                await vm.TogglePauseCommand.ExecuteAsync(null);
                Assert.True(vm.IsPaused);
                await Task.Delay(pausedMilliseconds);
                await vm.TogglePauseCommand.ExecuteAsync(null);
                await Task.Delay(1500);
                await vm.StopRecordingCommand.ExecuteAsync(null);
                Assert.Null(vm.ErrorMessage);
                var (codec, _, duration) = Probe(vm.OutputFilePath!);
                return (codec, duration);
            }

            var (codec, duration) = await RecordPausedAsync(2000);
            Assert.Equal("h264", codec);
            // With a 2000 ms pause the file lasts about 3 s, not 5, so the paused time was left
            // out.
            Assert.InRange(duration, 2, 4.5);
            Assert.Single(Directory.GetFiles(folder));
            // The finished recording's path is written to History.json in the personal folder.
            Assert.Contains(vm.OutputFilePath!, File.ReadAllText(Path.Combine(SettingsManager.PersonalFolder, "History.json")));

            vm.StartRecordingCommand.Execute(null);
            await Task.Delay(1000);
            await vm.AbortRecordingCommand.ExecuteAsync(null);
            // Aborting adds no file, so the count stays at one.
            Assert.Single(Directory.GetFiles(folder));

            // A GIF's palette is made at Stop from all its parts, with the extra arguments (played once: no NETSCAPE2.0
            // loop block); a paused GIF recording is one file.
            var options = SettingsManager.Settings.FFmpegOptions;
            (options.VideoCodec, options.GifDither, options.GifBayerScale, options.UserArgs) = ("gif", "bayer", 5, "-loop -1");
            (codec, duration) = await RecordPausedAsync(0);
            Assert.Equal("gif", codec);
            Assert.InRange(duration, 2, 4.5);
            // Latin1 maps each byte to one character, so the binary GIF can be searched for the
            // NETSCAPE2.0 text.
            Assert.DoesNotContain("NETSCAPE2.0", File.ReadAllText(vm.OutputFilePath!, System.Text.Encoding.Latin1));
            // The folder now holds the h264 recording and the GIF.
            Assert.Equal(2, Directory.GetFiles(folder).Length);

            // A Stop whose GIF pass fails (a Bayer scale ffmpeg refuses) keeps the recorded part and leaves no empty GIF.
            options.GifBayerScale = 6;
            vm.StartRecordingCommand.Execute(null);
            await Task.Delay(1000);
            await vm.StopRecordingCommand.ExecuteAsync(null);
            Assert.NotNull(vm.ErrorMessage);
            // The failed GIF pass keeps the recorded ".gif.part0.mkv" part, which is the third
            // file.
            Assert.Single(Directory.GetFiles(folder, "*.gif.part0.mkv"));
            Assert.Equal(3, Directory.GetFiles(folder).Length);
        }

        [AvaloniaFact]
        public void FFmpegOptions_AWrongPathIsReported_AndTheRecorderSaysItCannotRunIt()
        {
            var options = new FFmpegOptions();
            SettingsManager.Settings.FFmpegOptions = options;
            var optionsVm = new FFmpegOptionsViewModel(options);
            // The status starts with "Found" for the default path and "Not found" for a path that
            // does not exist.
            Assert.StartsWith("Found", optionsVm.CLIPathStatus);

            optionsVm.OverrideCLIPath = true;
            optionsVm.CLIPath = "/nonexistent/ffmpeg";
            Assert.StartsWith("Not found", optionsVm.CLIPathStatus);

            var vm = UiViewModelFactoryAccessor.GetRequired().CreateRecordingViewModel();
            vm.StartRecordingCommand.Execute(null);
            Assert.False(vm.IsRecording);
            // Starting the recording fails at once, and the error message names the configured
            // path.
            Assert.Contains("/nonexistent/ffmpeg", vm.ErrorMessage);
        }

        [AvaloniaFact]
        public async Task Converter_WritesTheChosenCodec()
        {
            SettingsManager.Settings.FFmpegOptions = new FFmpegOptions();
            var folder = Directory.CreateDirectory(Path.Combine(TestApp.TempRoot, "Converter")).FullName;
            var input = Path.Combine(folder, "in.mp4");
            // lavfi testsrc writes a 2 s, 10 fps, 320x240 clip, and exit code 0 is required.
            Assert.Equal(0, await FFmpeg.RunAsync("ffmpeg", $"-f lavfi -i testsrc=duration=2:size=320x240:rate=10 \"{input}\"", _ => { }));
            var vm = new VideoConverterViewModel();
            vm.SetInputFile(input);
            vm.VideoCodec = ConverterVideoCodecs.vp9;

            await vm.ConvertCommand.ExecuteAsync(null);

            Assert.Equal(100, vm.Progress);
            // The output name is the input name with "_vp9" and a .webm extension, and Probe's
            // rounding makes the duration exactly 2.
            var (codec, _, duration) = Probe(Path.Combine(folder, "in_vp9.webm"));
            Assert.Equal(("vp9", 2d), (codec, duration));
        }

        [AvaloniaFact]
        public async Task Updates_ANewerVersionIsDownloaded_TheSameIsUpToDate_ACancelLeavesNoFile()
        {
            var data = Path.Combine(TestApp.TempRoot, "UpdateStubs");
            // Port 0 lets the system pick a free port, and app.Urls gives the address actually
            // bound.
            var app = Stubs.Program.Create(new[] { "--urls", "http://127.0.0.1:0", "--data", data });
            await app.StartAsync();
            // 300000 random bytes let the final check compare the download byte for byte.
            var content = new byte[300_000];
            Random.Shared.NextBytes(content);
            File.WriteAllBytes(Path.Combine(data, "updates", "ZalviDex-9.1.0.tar.gz"), content);
            var feed = app.Urls.First() + "/updates/feed.json";
            var target = Path.Combine(data, "downloads");

            var same = new UpdateChecker(feed, "9.1.0", target);
            await same.CheckUpdateAsync();
            // A current version of 9.1.0 matches the served file, so no update is reported.
            Assert.False(same.IsUpdateAvailable);

            var checker = new UpdateChecker(feed, AppResources.Version, target);
            await checker.CheckUpdateAsync();
            Assert.True(checker.IsUpdateAvailable);
            bool? closed = null;
            var vm = new DownloaderWindowViewModel(checker) { RequestClose = result => closed = result };
            await vm.StartDownloadAsync();
            // A finished download calls RequestClose with true.
            Assert.True(closed);
            Assert.Equal(content, File.ReadAllBytes(checker.DownloadPath));

            File.Delete(checker.DownloadPath);
            var cancelled = new DownloaderWindowViewModel(checker) { RequestClose = result => closed = result };
            // Cancelling before the download starts closes with false and leaves no file.
            cancelled.CancelCommand.Execute(null);
            await cancelled.StartDownloadAsync();
            Assert.False(closed);
            Assert.False(File.Exists(checker.DownloadPath));
            await app.StopAsync();
        }

        internal static (string Codec, string FrameRate, double Duration) Probe(string path)
        {
            using var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -select_streams v:0 -show_entries stream=codec_name,r_frame_rate:format=duration -of default=nw=1:nk=1 \"{path}\"") { RedirectStandardOutput = true })!;
            var lines = probe.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // The duration is parsed with the invariant culture and rounded to one decimal, so
            // 2.03 becomes 2.0.
            return (lines[0], lines[1], Math.Round(double.Parse(lines[2], System.Globalization.CultureInfo.InvariantCulture), 1));
        }
    }
}
