/*
 * Binds a workflow's task settings to its settings tabs. The base view model covers recording,
 * from frame rate and codec to the Linux capture backend and the FFmpeg helpers. The derived one
 * adds image format, thumbnails, the image-effects view model and the after-capture and
 * after-upload flag groups, and it tells the view which tabs apply to the workflow's job. Every
 * property reads and writes the workflow's TaskSettings directly, so changes take effect at once
 * with no separate save step here. Flag groups are built by reflection, and each flag view model
 * reads and writes one bit through its PropertyInfo.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Platform.Abstractions;
using ZalviDex.RegionCapture.ScreenRecording;
using ZalviDex.UI.Views;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// The video settings tab of a workflow.
    /// </summary>
    public partial class TaskVideoSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// DownloadFFmpeg opens this address, and on Windows it is also shown to the user.
        /// </summary>
        private const string FFmpegDownloadUrl = "https://ffmpeg.org/download.html";

        [ObservableProperty] private string? _linuxRecordingDiagnosticForegroundSummary;

        public TaskVideoSettingsViewModel(HotkeySettings workflow)
        {
            Workflow = workflow;
        }

        protected HotkeySettings Workflow { get; }
        protected TaskSettings Task => Workflow.TaskSettings;

        public int VideoFPS
        {
            get => Task.VideoFPS;
            // This SetProperty overload compares the old and new values, calls the callback only
            // when they differ, and then raises the change.
            set => SetProperty(Task.VideoFPS, value, v => Task.VideoFPS = v);
        }

        public int VideoDuration
        {
            get => Task.VideoDuration;
            set => SetProperty(Task.VideoDuration, value, v => Task.VideoDuration = v);
        }

        public double VideoStartDelay
        {
            get => Task.VideoStartDelay;
            set => SetProperty(Task.VideoStartDelay, value, v => Task.VideoStartDelay = v);
        }

        public string[] RecordingIntentOptions { get; } = ["Video", "GIF"];

        public string SelectedRecordingIntent
        {
            get => Task.RecordingIntent;
            set => SetProperty(Task.RecordingIntent, value, v => Task.RecordingIntent = v);
        }

        public string[] VideoCodecs { get; } = ["libx264", "libx265", "libvpx-vp9", "gif"];

        public string SelectedVideoCodec
        {
            get => Task.VideoCodec;
            set => SetProperty(Task.VideoCodec, value, v => Task.VideoCodec = v);
        }

        public bool IsLinux => OperatingSystem.IsLinux();

        public LinuxRecordingBackendPreference[] PreferredLinuxCaptureBackendOptions => VelveVikRecordingController.LinuxBackendPreferences;

        public LinuxRecordingBackendPreference SelectedPreferredLinuxCaptureBackend
        {
            get => Workflow.LinuxRecordingBackend;
            // Stored on the workflow itself, not in its TaskSettings.
            set => SetProperty(Workflow.LinuxRecordingBackend, value, v => Workflow.LinuxRecordingBackend = v);
        }

        /// <summary>
        /// The ffmpeg the recorder runs (the FFmpeg options' path; on Linux it comes from the distribution's package).
        /// </summary>
        public string? FFmpegPath => SettingsManager.Settings.FFmpegOptions.FFmpegPath;

        /// <summary>
        /// Only Windows has no packaged FFmpeg, so only there the download is offered.
        /// </summary>
        public bool IsFFmpegDownloadSupported => OperatingSystem.IsWindows();
        /// <summary>
        /// These follow IsFFmpegDownloadSupported, so the download, the address and its visibility
        /// are offered only on Windows.
        /// </summary>
        public bool IsFFmpegDownloadVisible => IsFFmpegDownloadSupported;
        public bool IsFFmpegDownloadExpectedUrlVisible => IsFFmpegDownloadSupported;
        public string? FFmpegDownloadExpectedUrl => IsFFmpegDownloadSupported ? FFmpegDownloadUrl : null;

        /// <summary>
        /// UseShellExecute lets the system open the address with its default handler; the returned
        /// Process, if any, is disposed at once because nothing watches it.
        /// </summary>
        [RelayCommand]
        private void DownloadFFmpeg() => Process.Start(new ProcessStartInfo(FFmpegDownloadUrl) { UseShellExecute = true })?.Dispose();

        [RelayCommand]
        private void ConfigureFFmpeg()
        {
            var window = new FFmpegOptionsWindow { DataContext = new FFmpegOptionsViewModel(SettingsManager.Settings.FFmpegOptions) };
            // Settings are saved whenever the window closes, whatever was changed in it.
            window.Closed += (_, _) => SettingsManager.SaveSettings();
            window.Show();
        }

        /// <summary>
        /// The service writes a report under the personal folder and returns its path, and the
        /// whole file is then read into the summary shown.
        /// </summary>
        [RelayCommand]
        private void RunLinuxRecordingDiagnostics() =>
            LinuxRecordingDiagnosticForegroundSummary = File.ReadAllText(new LinuxDiagnosticService().WriteRecordingDiagnostics(SettingsManager.PersonalFolder));
    }

    /// <summary>
    /// All tabs of a workflow's task settings; which tabs show follows the workflow's job.
    /// </summary>
    public partial class TaskSettingsViewModel : TaskVideoSettingsViewModel
    {
        public TaskSettingsViewModel(HotkeySettings workflow) : base(workflow)
        {
            ImageEffects = new ImageEffectsViewModel(Task);
            // Builds one group per public TaskSettings property whose type is a [Flags] enum. The
            // title drops "Job" and puts a space before each inner capital, so AfterCaptureJob
            // becomes "After Capture". Zero-valued members are skipped, because HasFlag with zero
            // is always true and that box could never be cleared.
            TaskFlagGroups = typeof(TaskSettings).GetProperties()
                .Where(p => p.PropertyType.IsDefined(typeof(FlagsAttribute), false))
                .Select(p => new TaskFlagGroupViewModel(Regex.Replace(p.Name.Replace("Job", ""), "(?<!^)([A-Z])", " $1"),
                    Enum.GetValues(p.PropertyType).Cast<Enum>().Where(v => Convert.ToInt64(v) != 0).Select(v => new TaskFlagViewModel(Task, p, v)).ToList()))
                .ToList();
        }

        public ImageEffectsViewModel ImageEffects { get; }

        /// <summary>
        /// The after-capture and after-upload tasks: one group per flags setting of TaskSettings.
        /// </summary>
        public IReadOnlyList<TaskFlagGroupViewModel> TaskFlagGroups { get; }

        /// <summary>
        /// When Find returns null, the comparison is false, so an unknown job shows neither tab.
        /// </summary>
        public bool IsImageTask => WorkflowJobs.Find(Workflow.Job)?.Category == WorkflowJobs.Capture;
        public bool IsVideoTask => WorkflowJobs.Find(Workflow.Job)?.Category == WorkflowJobs.Recording;
        public bool IsIndexFolderTask => Workflow.Job == WorkflowJobs.IndexFolder;

        public ImageFileFormat[] ImageFormats { get; } = Enum.GetValues<ImageFileFormat>();

        public ImageFileFormat SelectedImageFormat
        {
            get => Task.ImageFormat;
            set => SetProperty(Task.ImageFormat, value, v => Task.ImageFormat = v);
        }

        public int JpegQuality
        {
            get => Task.ImageJpegQuality;
            set => SetProperty(Task.ImageJpegQuality, value, v => Task.ImageJpegQuality = v);
        }

        public int ThumbnailWidth
        {
            get => Task.ThumbnailWidth;
            set => SetProperty(Task.ThumbnailWidth, value, v => Task.ThumbnailWidth = v);
        }

        public int ThumbnailHeight
        {
            get => Task.ThumbnailHeight;
            set => SetProperty(Task.ThumbnailHeight, value, v => Task.ThumbnailHeight = v);
        }

        public string ThumbnailName
        {
            get => Task.ThumbnailName;
            set => SetProperty(Task.ThumbnailName, value, v => Task.ThumbnailName = v);
        }

        public bool UseAsThumbnail
        {
            get => Task.ThumbnailIfSmaller;
            set => SetProperty(Task.ThumbnailIfSmaller, value, v => Task.ThumbnailIfSmaller = v);
        }

        /// <summary>
        /// An empty name makes bindings re-read every property at once.
        /// </summary>
        public void Refresh() => OnPropertyChanged(string.Empty);
    }

    public record TaskFlagGroupViewModel(string Title, IReadOnlyList<TaskFlagViewModel> Flags);

    /// <summary>
    /// One bit of a flags setting of TaskSettings, as a check box.
    /// </summary>
    public class TaskFlagViewModel(TaskSettings task, PropertyInfo property, Enum flag) : ViewModelBase
    {
        public string Name { get; } = flag.GetDisplayName();

        public bool IsChecked
        {
            // HasFlag is true only when every bit of the flag is set.
            get => ((Enum)property.GetValue(task)!).HasFlag(flag);
            set
            {
                // Bits are set or cleared through long values and turned back into the enum type:
                // with 0b0101 stored and flag 0b0010, checking gives 0b0111, and unchecking then
                // gives 0b0101 again. Only this box is notified; other boxes on the same property
                // are not.
                long bits = Convert.ToInt64(property.GetValue(task)), bit = Convert.ToInt64(flag);
                property.SetValue(task, Enum.ToObject(property.PropertyType, value ? bits | bit : bits & ~bit));
                OnPropertyChanged();
            }
        }
    }
}
