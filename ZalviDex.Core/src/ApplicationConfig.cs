using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalviDex.Common;
using ZalviDex.Media;
using ZalviDex.Platform.Abstractions;
using ZalviDex.RegionCapture.ScreenRecording;

namespace ZalviDex.Core
{
    /// <summary>
    /// The program's settings, saved as ApplicationConfig.json in the personal folder. One instance lives for the
    /// whole process (SettingsManager.Settings); loading copies values into it, so subscribers stay attached.
    /// </summary>
    public partial class ApplicationConfig : ObservableObject
    {
        [ObservableProperty] private ProxyMethod _proxyMethod = ProxyMethod.Automatic;
        [ObservableProperty] private string _proxyServer = string.Empty;
        [ObservableProperty] private int _proxyPort = 8080;
        [ObservableProperty] private string _proxyUsername = string.Empty;
        [ObservableProperty] private string _proxyPassword = string.Empty;

        [ObservableProperty] private MacOSInteractiveRegionSelectorPreference _macOSRegionSelectorPreference;
        [ObservableProperty] private bool _macOSPlayCaptureSound = true;
        [ObservableProperty] private LinuxInteractiveRegionSelectorPreference _linuxRegionSelectorPreference;
        [ObservableProperty] private LinuxRecordingBackendPreference _linuxRecordingBackendPreference;
        [ObservableProperty] private bool _linuxUseWaylandPortalServices = true;
        public FFmpegOptions FFmpegOptions { get; set; } = new();

        /// <summary>
        /// The address of the update feed that "Check for updates" reads.
        /// </summary>
        [ObservableProperty] private string _updateFeedUrl = string.Empty;

        [ObservableProperty] private bool _historySaveTasks = true;
        [ObservableProperty] private bool _historyCheckURL;
        [ObservableProperty] private bool _recentTasksSave = true;
        [ObservableProperty] private int _recentTasksMaxCount = 10;
        [ObservableProperty] private bool _recentTasksShowInMainWindow = true;
        [ObservableProperty] private bool _recentTasksShowInTrayMenu = true;
        [ObservableProperty] private bool _recentTasksTrayMenuMostRecentFirst;

        /// <summary>
        /// Null until the settings page normalises the presets on load.
        /// </summary>
        [ObservableProperty] private List<ImageEffectPreset>? _imageEffectPresets;
        [ObservableProperty] private List<ImageEffectPreset>? _quickTaskOrder;

        /// <summary>
        /// Whether the default save folder on this PC is offered as a destination.
        /// </summary>
        [ObservableProperty] private bool _folderDestinationThisPC = true;
        [ObservableProperty] private string _defaultFolderDestinationPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify), "MyImages");

        /// <summary>
        /// Address of the plugin registry's index (JSON list of plugins) that the plugin installer reads.
        /// </summary>
        [ObservableProperty] private string _pluginRegistryUrl = string.Empty;

        [ObservableProperty] private string _whatsNewDataUrl = string.Empty;
        [ObservableProperty] private string _whatsNewReleaseNotesBaseUrl = string.Empty;
        [ObservableProperty] private WhatsNewContentMode _whatsNewContentMode;
        [ObservableProperty] private WhatsNewAudience _whatsNewAudience;
        [ObservableProperty] private int _whatsNewTimeoutSeconds = 10;
        [ObservableProperty] private bool _deleteReadWhatsNewItems;
        [ObservableProperty] private List<string> _whatsNewReadItemIds = new();

        [ObservableProperty] private string _shareFolderPath = string.Empty;
        [ObservableProperty] private bool _useCustomShareDirectory;
        [ObservableProperty] private string? _customShareDirectory;
        [ObservableProperty] private bool _useStaticFilenames;
        [ObservableProperty] private string _staticFilename = "screenshot";
        [ObservableProperty] private bool _share_JPEG;
        [ObservableProperty] private bool _share_PNG = true;
        [ObservableProperty] private bool _share_GIF;
        [ObservableProperty] private bool _share_BMP;
        [ObservableProperty] private bool _share_TIFF;
        [ObservableProperty] private bool _share_WebP;
        [ObservableProperty] private string _imageSubDir = "Images";
        [ObservableProperty] private string _textSubDir = "Text";
        [ObservableProperty] private string _fileSubDir = "Files";

        [ObservableProperty] private TaskSettings _defaultTaskSettings = new();
        public List<WatchFolderSettings> WatchFolders { get; set; } = new();

        [ObservableProperty] private bool _onboardingCompleted;
        [ObservableProperty] private bool _showTipsOnStartup = true;

        /// <summary>
        /// Where the OCR language data ("eng.traineddata") is downloaded from.
        /// </summary>
        [ObservableProperty] private string _ocrLanguageDataUrl = "https://github.com/tesseract-ocr/tessdata/raw/main/";

        /// <summary>
        /// Copies every setting of source into this instance; each changed value raises PropertyChanged.
        /// </summary>
        public void CopyFrom(ApplicationConfig source)
        {
            foreach (var property in typeof(ApplicationConfig).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.CanRead && property.CanWrite)
                {
                    property.SetValue(this, property.GetValue(source));
                }
            }
        }
    }

    /// <summary>
    /// How much of each What's New item is shown.
    /// </summary>
    public enum WhatsNewContentMode
    {
        Full,
        Summary
    }

    /// <summary>
    /// Which release channel's What's New items are fetched.
    /// </summary>
    public enum WhatsNewAudience
    {
        Stable,
        Preview
    }
}
