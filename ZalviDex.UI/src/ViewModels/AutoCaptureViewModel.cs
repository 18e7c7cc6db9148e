using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using ZalviDex.Core;
using ZalviDex.Platform.Abstractions;
using ZalviDex.UI.Services;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// Captures the full screen or a chosen region every RepeatTime seconds and runs the task settings'
    /// after-capture tasks on each shot, without the after-capture window.
    /// </summary>
    public sealed partial class AutoCaptureViewModel : ViewModelBase, IDisposable
    {
        private readonly IScreenCaptureService _captureService;
        private readonly TaskSettings _taskSettings;
        private CancellationTokenSource? _cancellation;
        private SKRectI _region;

        public AutoCaptureViewModel(IScreenCaptureService captureService, TaskSettings taskSettings)
        {
            _captureService = captureService;
            _taskSettings = taskSettings;
        }

        public event EventHandler? MinimizeRequested;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSelectRegion), nameof(CanStartStop))]
        private bool _isFullScreen = true;

        [ObservableProperty] private string _regionText = "No region selected";
        [ObservableProperty] private int _repeatTime = 10;
        [ObservableProperty] private bool _minimizeToTray;
        [ObservableProperty] private bool _waitUploads = true;
        [ObservableProperty] private double _progress;
        [ObservableProperty] private string _statusText = "Stopped";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(StartStopButtonText), nameof(CanSelectRegion), nameof(CanStartStop))]
        private bool _isRunning;

        public int CaptureCount { get; private set; }

        public string StartStopButtonText => IsRunning ? "Stop" : "Start";

        public bool CanSelectRegion => !IsFullScreen && !IsRunning;

        /// <summary>
        /// Start is enabled in full screen or once a region is chosen. Stop is always enabled while
        /// running.
        /// </summary>
        public bool CanStartStop => IsRunning || IsFullScreen || !_region.IsEmpty;

        [RelayCommand]
        private async Task SelectRegion()
        {
            var region = await _captureService.SelectRegionAsync();
            // An empty selection, such as a cancelled one, keeps the previous region.
            if (!region.IsEmpty)
            {
                _region = region;
                RegionText = $"X: {region.Left}, Y: {region.Top}, Width: {region.Width}, Height: {region.Height}";
                // _region is not an observable property, so the change is announced here by hand.
                OnPropertyChanged(nameof(CanStartStop));
            }
        }

        [RelayCommand]
        private void StartStop()
        {
            if (IsRunning)
            {
                StopCapture();
            }
            else
            {
                // Not awaited; RunAsync resets the state itself when it stops.
                _ = RunAsync();
            }
        }

        /// <summary>
        /// Has no effect before the first start. Cancelling takes effect at the next delay between
        /// shots.
        /// </summary>
        public void StopCapture() => _cancellation?.Cancel();

        public void Dispose() => StopCapture();

        private async Task RunAsync()
        {
            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;
            IsRunning = true;
            // The count starts over on each run.
            CaptureCount = 0;
            if (MinimizeToTray)
            {
                MinimizeRequested?.Invoke(this, EventArgs.Empty);
            }
            try
            {
                while (true)
                {
                    var start = DateTime.UtcNow;
                    double elapsed;
                    // Progress is polled every 100 ms. For example, with RepeatTime 10, after 2.5
                    // s Progress is 25 and the text reads "Next capture in 8 s".
                    while ((elapsed = (DateTime.UtcNow - start).TotalSeconds) < RepeatTime)
                    {
                        Progress = elapsed / RepeatTime * 100;
                        StatusText = $"Captures: {CaptureCount}. Next capture in {Math.Ceiling(RepeatTime - elapsed)} s";
                        // Stop cancels this delay, and the exception ends the loop.
                        await Task.Delay(100, token);
                    }
                    Progress = 100;
                    var bitmap = IsFullScreen ? await _captureService.CaptureFullScreenAsync() : await _captureService.CaptureRectAsync(_region);
                    CaptureCount++;
                    var tasks = RunTasksAsync(bitmap);
                    // Without waiting, the next interval starts at once, and the tasks for several
                    // shots can run at the same time.
                    if (WaitUploads)
                    {
                        StatusText = $"Captures: {CaptureCount}. Running the after-capture tasks...";
                        await tasks;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            Progress = 0;
            StatusText = $"Stopped after {CaptureCount} captures";
            IsRunning = false;
        }

        private async Task RunTasksAsync(SKBitmap bitmap)
        {
            // The bitmap is disposed once its tasks finish, whether or not the loop waited for
            // them.
            using (bitmap)
            {
                await CaptureManager.RunAfterCaptureTasksAsync(bitmap, _taskSettings, _taskSettings.AfterCaptureJob, _taskSettings.AfterUploadJob);
            }
        }
    }
}
