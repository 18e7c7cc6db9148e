/*
 * Exercises screen capture against a live X server: the window test starts xmessage windows at
 * fixed positions, polls with short delays until the window service sees them, then compares
 * pixels of window and full-screen captures. The other tests drive the region overlay, the
 * after-capture tasks, the failure path and auto capture through view models and CaptureManager.
 * They share static state, SettingsManager.Settings and the CaptureManager.StatusReported event,
 * so each test sets the save folder it relies on and removes its status handler when done.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using SkiaSharp;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Core.Capture;
using ZalviDex.History;
using ZalviDex.Platform.Abstractions;
using ZalviDex.RegionCapture;
using ZalviDex.UI.Services;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views;

namespace ZalviDex.Tests
{
    /// <summary>
    /// The X11 capture and window services against the X server of DISPLAY (with an xmessage window), the region
    /// overlay, the window selector, the after-capture tasks and auto capture.
    /// </summary>
    public class CaptureTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own window
        /// service.
        /// </summary>
        private readonly X11WindowService _windows = new();

        [AvaloniaFact]
        public async Task WindowSelector_ListsTheWindow_AndItsCaptureIsItsPartOfTheScreen()
        {
            // Placed at +40+50, the window's client area is expected at (41, 51), which is what
            // the bounds check below asserts.
            using var xmessage = Process.Start("xmessage", "-geometry +40+50 -title ZdxCaptureTest Capture test");
            Process? cover = null;
            try
            {
                var viewModel = new WindowSelectorViewModel(_windows);
                // Polls up to 50 times at 100 ms, about 5 s, refreshing the list until the
                // xmessage window shows up. The extra half second after the loop gives it time to
                // be drawn before pixels are compared.
                for (int i = 0; i < 50 && !viewModel.Windows.Any(w => w.Title == "ZdxCaptureTest"); i++)
                {
                    await Task.Delay(100);
                    viewModel.RefreshCommand.Execute(null);
                }
                await Task.Delay(500);
                WindowInfo? chosen = null;
                // Capture passes the chosen window through this event, and Cancel at the end is
                // expected to pass null. That is why chosen, non-null by then, must be null after
                // CancelCommand.
                viewModel.CloseRequested += window => chosen = window;
                viewModel.SelectedWindow = viewModel.Windows.Single(w => w.Title == "ZdxCaptureTest");
                viewModel.CaptureCommand.Execute(null);
                Assert.Equal(new System.Drawing.Point(41, 51), chosen!.Bounds.Location); // inside its 1-pixel border

                var capture = new X11ScreenCaptureService();
                using var window = await capture.CaptureWindowAsync(chosen.Handle, _windows);
                using var screen = await capture.CaptureFullScreenAsync();
                Assert.Equal(chosen.Bounds.Size, new System.Drawing.Size(window.Width, window.Height));
                // Window pixel (5, 5) must match screen pixel (46, 56), since 41 + 5 = 46 and 51 +
                // 5 = 56.
                Assert.Equal(screen.GetPixel(46, 56), window.GetPixel(5, 5));
                // The full-screen capture is expected to be fully opaque, alpha 255.
                Assert.Equal(255, screen.GetPixel(0, 0).Alpha);

                // A window lying over the chosen one is not captured: the chosen one is brought to the front first.
                cover = Process.Start("xmessage", "-geometry +60+60 -title ZdxCover Covering window");
                for (int i = 0; i < 50 && _windows.SearchWindow("ZdxCover") == 0; i++)
                {
                    await Task.Delay(100);
                }
                await Task.Delay(500);
                using (var covered = await capture.CaptureWindowAsync(chosen.Handle, _windows))
                {
                    // Byte-for-byte equality with the earlier capture shows that none of the cover
                    // ended up in the image.
                    Assert.Equal(window.Bytes, covered.Bytes);
                }

                viewModel.CancelCommand.Execute(null);
                Assert.Null(chosen);
            }
            finally
            {
                // Process.Start may return null, hence the ! here and the ?. for the cover, which
                // is still null if the test failed before starting it.
                xmessage!.Kill();
                cover?.Kill();
            }
        }

        [AvaloniaFact]
        public async Task RegionCapture_CutsTheChosenRectangle_CancelGivesNone_AndEachRunIsRecorded()
        {
            // The last recorded decision is taken now and put back at the end, so this test leaves
            // the recorded state as it found it.
            var before = await InteractiveRegionSelectorFactory.TakeLastDecisionAsync();
            // The selector lambda reads this variable on each call, so setting it to null later
            // makes the next capture behave as a cancelled selection.
            SKRectI? answer = new SKRectI(10, 20, 110, 70);
            var capture = new X11ScreenCaptureService { RegionSelector = _ => Task.FromResult(answer) };
            SettingsManager.Settings.LinuxRegionSelectorPreference = LinuxInteractiveRegionSelectorPreference.Slurp;

            using (var region = await capture.CaptureRegionAsync())
            {
                // Rectangle (10, 20, 110, 70) gives a 100 by 50 cut: 110 − 10 and 70 − 20.
                Assert.Equal((100, 50), (region.Width, region.Height));
            }
            var decision = (await InteractiveRegionSelectorFactory.TakeLastDecisionAsync())!;
            // The recorded decision keeps the requested Slurp preference, while the one it reports
            // as used is the built-in overlay.
            Assert.Equal(LinuxInteractiveRegionSelectorPreference.Slurp, decision.RequestedPreference);
            Assert.Equal(LinuxInteractiveRegionSelectorPreference.ZalviDexOverlay, decision.EffectivePreference);

            answer = null;
            Assert.Null(await capture.CaptureRegionAsync());
            Assert.Equal("cancelled", (await InteractiveRegionSelectorFactory.TakeLastDecisionAsync())!.Outcome);
            // Restores the shared preference so later tests see the default.
            SettingsManager.Settings.LinuxRegionSelectorPreference = default;
            InteractiveRegionSelectorFactory.RecordDecision(before!);
        }

        [AvaloniaFact]
        public async Task Overlay_ReturnsTheDraggedRectangle_AndNullOnEscape()
        {
            using var still = new SKBitmap(400, 300);
            var overlay = new RegionSelectorOverlay(still);
            overlay.Show();
            // The drag runs from (120, 80) up and left to (20, 30). The selection is expected
            // normalised to left 20, top 30, right 120, bottom 80.
            overlay.MouseDown(new Avalonia.Point(120, 80), MouseButton.Left);
            overlay.MouseMove(new Avalonia.Point(20, 30));
            overlay.MouseUp(new Avalonia.Point(20, 30), MouseButton.Left);
            Assert.Equal(new SKRectI(20, 30, 120, 80), await overlay.Selection);

            overlay = new RegionSelectorOverlay(still);
            overlay.Show();
            // A fresh overlay is needed because the first one's Selection has already completed.
            // Escape must complete it with null.
            overlay.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            Assert.Null(await overlay.Selection);
        }

        [AvaloniaFact]
        public async Task AfterCapture_TicksStartFromTheTaskSettings_AndSavingWritesThePngAndTheHistory()
        {
            // The view model's ticks start from these jobs: copy to clipboard and share URL on,
            // save to file off.
            var taskSettings = new TaskSettings { AfterCaptureJob = AfterCaptureTasks.CopyImageToClipboard, AfterUploadJob = AfterUploadTasks.ShareURL };
            var viewModel = new AfterCaptureViewModel(null!, taskSettings);
            bool? result = null;
            viewModel.CloseRequested += value => result = value;
            Assert.True(viewModel.CopyImageToClipboard && viewModel.ShareUrl && !viewModel.SaveImageToFile);
            viewModel.CopyImageToClipboard = false;
            viewModel.SaveImageToFile = true;
            viewModel.UseUrlShortener = true;
            // Continue is expected to close with true and to turn the ticks back into flags. Here
            // that gives only SaveImageToFile after capture, and ShareURL plus UseURLShortener
            // after upload.
            viewModel.ContinueCommand.Execute(null);
            Assert.True(result);
            Assert.Equal(AfterCaptureTasks.SaveImageToFile, viewModel.AfterCaptureJob);
            Assert.Equal(AfterUploadTasks.ShareURL | AfterUploadTasks.UseURLShortener, viewModel.AfterUploadJob);

            SettingsManager.Settings.DefaultFolderDestinationPath = Path.Combine(TestApp.TempRoot, "Captures");
            using var bitmap = new SKBitmap(64, 48);
            var reports = new List<string>();
            CaptureManager.StatusReported += reports.Add;
            // The jobs are passed explicitly; taskSettings still holds the original flags.
            await CaptureManager.RunAfterCaptureTasksAsync(bitmap, taskSettings, viewModel.AfterCaptureJob, viewModel.AfterUploadJob);
            var opened = new List<Window>();
            // AddClassHandler returns a subscription that the using block disposes, so only
            // windows opened during RunAsync are collected.
            using (Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => opened.Add(window)))
            {
                // With no shortener available, the test expects a "URL not shortened" debug line
                // and the QR dialog fed with the original URL.
                await AfterUploadTasksRunner.RunAsync([new() { IsSuccess = true, URL = "http://127.0.0.1/x.png" }], AfterUploadTasks.UseURLShortener | AfterUploadTasks.ShowQRCode, new DialogService());
            }
            CaptureManager.StatusReported -= reports.Add;
            Assert.Equal("http://127.0.0.1/x.png", ((QrCodeGeneratorViewModel)Assert.IsType<QrCodeGeneratorDialog>(Assert.Single(opened)).DataContext!).InputText);

            // Single assumes the Captures folder held no file before this run; a second file would
            // make it throw.
            string saved = Directory.GetFiles(SettingsManager.Settings.DefaultFolderDestinationPath).Single();
            using (var png = SKBitmap.Decode(saved))
            {
                Assert.Equal((64, 48), (png.Width, png.Height));
            }
            Assert.Contains(saved, File.ReadAllText(Path.Combine(SettingsManager.PersonalFolder, "History.json")));
            Assert.Contains(reports, line => line.StartsWith("Saved "));
            Assert.Contains(DebugHelper.Lines, line => line.Contains("URL not shortened"));
        }

        [AvaloniaFact]
        public async Task Capture_IntoAFolderThatCannotBeWritten_IsReportedAndTheProgramGoesOn()
        {
            var reports = new List<string>();
            CaptureManager.StatusReported += reports.Add;
            // Two save folders that cannot be used: one under /proc that cannot be created, and
            // the empty path.
            foreach (var folder in new[] { "/proc/x", "" })
            {
                SettingsManager.Settings.DefaultFolderDestinationPath = folder;
                await CaptureManager.CaptureAsync(CaptureKind.FullScreen, new TaskSettings { ShowAfterCaptureWindow = false });
                var recording = UiViewModelFactoryAccessor.GetRequired().CreateRecordingViewModel();
                recording.StartRecordingCommand.Execute(null);
                // Recording checks the same folder up front and reports it in ErrorMessage instead
                // of failing later.
                Assert.StartsWith("Could not use the save folder: ", recording.ErrorMessage);
            }
            CaptureManager.StatusReported -= reports.Add;
            // One "Capture not saved" report is expected for each of the two folders.
            Assert.Equal(2, reports.Count(report => report.StartsWith("Capture not saved: ")));
        }

        [AvaloniaFact]
        public async Task AutoCapture_SavesAShotEachInterval_UntilStopped()
        {
            SettingsManager.Settings.DefaultFolderDestinationPath = Path.Combine(TestApp.TempRoot, "Auto");
            // RepeatTime is 1, and the loop below waits up to 100 × 100 ms for two captures.
            var viewModel = new AutoCaptureViewModel(new X11ScreenCaptureService(), new TaskSettings()) { RepeatTime = 1 };
            viewModel.StartStopCommand.Execute(null);
            Assert.Equal("Stop", viewModel.StartStopButtonText);
            for (int i = 0; i < 100 && viewModel.CaptureCount < 2; i++)
            {
                await Task.Delay(100);
            }
            viewModel.StopCapture();
            // Waits up to about 5 s for the loop to notice the stop.
            for (int i = 0; i < 50 && viewModel.IsRunning; i++)
            {
                await Task.Delay(100);
            }

            Assert.False(viewModel.IsRunning);
            // Exactly 2 captures and 2 files show that no further shot was taken after
            // StopCapture.
            Assert.Equal(2, viewModel.CaptureCount);
            Assert.Equal(2, Directory.GetFiles(SettingsManager.Settings.DefaultFolderDestinationPath).Length);
        }
    }
}
