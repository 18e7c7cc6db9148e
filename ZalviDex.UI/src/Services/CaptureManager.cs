using Avalonia.Controls;
using SkiaSharp;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Core.Uploaders;
using ZalviDex.History;
using ZalviDex.Platform.Abstractions;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views;

namespace ZalviDex.UI.Services
{
    public enum CaptureKind
    {
        FullScreen,
        Region,
        Window
    }

    /// <summary>
    /// Runs a capture and the after-capture and after-upload tasks of a task's settings.
    /// </summary>
    public static class CaptureManager
    {
        private static readonly IDialogService Dialogs = new DialogService();

        /// <summary>
        /// What the last capture did (saved file, URL, cancel, error), a QR code file that is no image, or which OCR
        /// languages the onboarding wizard could not download, for the main window's status line.
        /// </summary>
        public static event Action<string>? StatusReported;

        /// <summary>
        /// Captures, shows the after-capture window when the task settings ask for it, then runs the chosen tasks.
        /// </summary>
        public static async Task CaptureAsync(CaptureKind kind, TaskSettings taskSettings)
        {
            SKBitmap? bitmap;
            try
            {
                bitmap = kind switch
                {
                    CaptureKind.FullScreen => await PlatformServices.ScreenCapture.CaptureFullScreenAsync(),
                    CaptureKind.Region => await PlatformServices.ScreenCapture.CaptureRegionAsync(),
                    _ => await CaptureWindowAsync()
                };
            }
            catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or ArgumentException or DllNotFoundException)
            {
                Report($"Capture failed: {ex.Message}");
                return;
            }
            if (bitmap == null)
            {
                Report("Capture cancelled.");
                return;
            }

            using (bitmap)
            {
                var job = taskSettings.AfterCaptureJob;
                var uploadJob = taskSettings.AfterUploadJob;
                if (taskSettings.ShowAfterCaptureWindow && App.MainWindow is { } owner)
                {
                    var viewModel = new AfterCaptureViewModel(RegionSelectorOverlay.ToBitmap(bitmap), taskSettings);
                    if (!await new AfterCaptureWindow { DataContext = viewModel }.ShowDialog<bool>(owner))
                    {
                        Report("Capture discarded.");
                        return;
                    }
                    (job, uploadJob) = (viewModel.AfterCaptureJob, viewModel.AfterUploadJob);
                }
                await RunAfterCaptureTasksAsync(bitmap, taskSettings, job, uploadJob);
            }
        }

        /// <summary>
        /// The window chosen in the window selector, or null when it was cancelled.
        /// </summary>
        private static async Task<SKBitmap?> CaptureWindowAsync()
        {
            var viewModel = new WindowSelectorViewModel(PlatformServices.Window);
            var dialog = new Window
            {
                Title = "Capture window",
                Width = 480,
                Height = 420,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new WindowSelectorDialog { DataContext = viewModel }
            };
            viewModel.CloseRequested += window => dialog.Close(window);
            var chosen = await dialog.ShowDialog<WindowInfo?>(App.MainWindow!);
            if (chosen == null)
            {
                return null;
            }
            // The dialog has gone; the windows it covered draw themselves again before the capture.
            await Task.Delay(300);
            return await PlatformServices.ScreenCapture.CaptureWindowAsync(chosen.Handle, PlatformServices.Window);
        }

        /// <summary>
        /// Saves the image through the task's image settings (effects preset, format, thumbnail) in the output folder
        /// of the settings (or the given folder), named by the file name settings; returns its path.
        /// </summary>
        public static string SaveImage(SKBitmap bitmap, TaskSettings taskSettings, string? folder = null)
        {
            var settings = SettingsManager.Settings;
            folder ??= settings.DefaultFolderDestinationPath;
            Directory.CreateDirectory(folder);
            string name = settings.UseStaticFilenames && settings.StaticFilename.Length > 0
                ? settings.StaticFilename
                : $"{AppResources.AppName}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}";
            return TaskImageProcessor.Save(bitmap, taskSettings, Path.Combine(folder, name));
        }

        /// <summary>
        /// Runs the after-capture tasks in order, then the upload and its after-upload tasks. A file is written
        /// (to the temporary folder when saving is not ticked) whenever a task needs one; saved or uploaded
        /// captures go into the history.
        /// </summary>
        public static async Task RunAfterCaptureTasksAsync(SKBitmap bitmap, TaskSettings taskSettings, AfterCaptureTasks job, AfterUploadTasks uploadJob)
        {
            string? filePath = null;
            try
            {
                if (job.HasFlag(AfterCaptureTasks.SaveImageToFile))
                {
                    filePath = SaveImage(bitmap, taskSettings);
                    Report($"Saved {filePath}");
                }
                else if ((job & (AfterCaptureTasks.CopyFilePathToClipboard | AfterCaptureTasks.AnnotateImage | AfterCaptureTasks.UploadImageToHost)) != 0)
                {
                    filePath = SaveImage(bitmap, taskSettings, Path.Combine(Path.GetTempPath(), AppResources.AppName));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                Report($"Capture not saved: {ex.Message}");
                return;
            }
            if (job.HasFlag(AfterCaptureTasks.CopyImageToClipboard))
            {
                await Dialogs.SetClipboardImageAsync(RegionSelectorOverlay.ToBitmap(bitmap));
            }
            if (job.HasFlag(AfterCaptureTasks.CopyFilePathToClipboard))
            {
                await Dialogs.SetClipboardTextAsync(filePath!);
            }
            if (job.HasFlag(AfterCaptureTasks.AnnotateImage))
            {
                ShellHelper.Open(filePath!);
            }
            if (job.HasFlag(AfterCaptureTasks.UploadImageToHost))
            {
                Report($"Uploading {Path.GetFileName(filePath)}...");
                var result = await UploadService.Instance.UploadFileAsync(filePath!);
                if (result.IsSuccess)
                {
                    Report(result.URL);
                    await AfterUploadTasksRunner.RunAsync([result], uploadJob, Dialogs);
                    return;
                }
                Report($"Upload failed: {result.Response}");
            }
            if (job.HasFlag(AfterCaptureTasks.SaveImageToFile))
            {
                HistoryManager.Instance.AddHistoryItem(new HistoryItem { FilePath = filePath!, DateTime = DateTime.Now });
            }
        }

        /// <summary>
        /// Writes the text to the log and the main window's status line.
        /// </summary>
        public static void Report(string text)
        {
            DebugHelper.WriteLine(text);
            StatusReported?.Invoke(text);
        }
    }
}
