using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Core;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// The after-capture window: the preview and the ticks, which start from the task settings and apply to this
    /// capture only.
    /// </summary>
    public sealed partial class AfterCaptureViewModel : ViewModelBase
    {
        /// <summary>
        /// The flags are enum values copied out, so changing the ticks never touches taskSettings.
        /// </summary>
        public AfterCaptureViewModel(IImage previewImage, TaskSettings taskSettings)
        {
            PreviewImage = previewImage;
            AfterCaptureJob = taskSettings.AfterCaptureJob;
            AfterUploadJob = taskSettings.AfterUploadJob;
        }

        /// <summary>
        /// True for Continue, false for Cancel.
        /// </summary>
        public event Action<bool>? CloseRequested;

        public IImage PreviewImage { get; }

        /// <summary>
        /// The owner reads this after Continue to get the ticks for this capture.
        /// </summary>
        public AfterCaptureTasks AfterCaptureJob { get; private set; }

        public AfterUploadTasks AfterUploadJob { get; private set; }

        public bool SaveImageToFile { get => Has(AfterCaptureTasks.SaveImageToFile); set => Set(AfterCaptureTasks.SaveImageToFile, value); }
        public bool CopyImageToClipboard { get => Has(AfterCaptureTasks.CopyImageToClipboard); set => Set(AfterCaptureTasks.CopyImageToClipboard, value); }
        public bool CopyFilePathToClipboard { get => Has(AfterCaptureTasks.CopyFilePathToClipboard); set => Set(AfterCaptureTasks.CopyFilePathToClipboard, value); }
        public bool AnnotateImage { get => Has(AfterCaptureTasks.AnnotateImage); set => Set(AfterCaptureTasks.AnnotateImage, value); }
        public bool UploadImageToHost { get => Has(AfterCaptureTasks.UploadImageToHost); set => Set(AfterCaptureTasks.UploadImageToHost, value); }
        public bool ShowAfterUploadWindow { get => Has(AfterUploadTasks.ShowAfterUploadWindow); set => Set(AfterUploadTasks.ShowAfterUploadWindow, value); }
        public bool CopyUrlToClipboard { get => Has(AfterUploadTasks.CopyURLToClipboard); set => Set(AfterUploadTasks.CopyURLToClipboard, value); }
        public bool UseUrlShortener { get => Has(AfterUploadTasks.UseURLShortener); set => Set(AfterUploadTasks.UseURLShortener, value); }
        public bool ShareUrl { get => Has(AfterUploadTasks.ShareURL); set => Set(AfterUploadTasks.ShareURL, value); }

        [RelayCommand]
        private void Cancel() => CloseRequested?.Invoke(false);

        [RelayCommand]
        private void Continue() => CloseRequested?.Invoke(true);

        private bool Has(AfterCaptureTasks task) => AfterCaptureJob.HasFlag(task);
        private bool Has(AfterUploadTasks task) => AfterUploadJob.HasFlag(task);
        /// <summary>
        /// Turning a tick off clears only its own bit and leaves the other tasks as they were.
        /// </summary>
        private void Set(AfterCaptureTasks task, bool on) => AfterCaptureJob = on ? AfterCaptureJob | task : AfterCaptureJob & ~task;
        private void Set(AfterUploadTasks task, bool on) => AfterUploadJob = on ? AfterUploadJob | task : AfterUploadJob & ~task;
    }
}
