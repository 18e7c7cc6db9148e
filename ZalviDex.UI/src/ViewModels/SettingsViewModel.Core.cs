/*
 * Backs the settings page: it lists the categories and filters them by the search text, copies the
 * settings into observable values, and writes each change straight back into the shared
 * ApplicationConfig. Changes to Settings, and to UseModernCapture, mark the page unsaved, except
 * while _isLoading is set during loading or reverting. Save, revert, import and export go through
 * SettingsManager; after the settings are replaced, ReloadFromSettings reruns the loaders and
 * refreshes every binding. The save-folder choices form one flag per preset plus a custom choice,
 * and turning one on writes its path into Settings.DefaultFolderDestinationPath.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.RegionCapture;
using ZalviDex.UI.Controls.SettingsSections;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// The page's own state: categories, search, unsaved-changes tracking, save/revert/import/export, and the output
    /// and save-folder values the other partials fill.
    /// </summary>
    public sealed partial class SettingsViewModel
    {
        /// <summary>
        /// Created on the first read of Instance; the constructor is public too, so other instances
        /// can exist beside it.
        /// </summary>
        private static SettingsViewModel? _instance;
        /// <summary>
        /// The full category list; NavigationItems holds the filtered copy the view shows.
        /// </summary>
        private readonly List<SettingsNavigationItemViewModel> _allNavigationItems;
        /// <summary>
        /// Set while values are copied from Settings, so the writes that loading causes neither
        /// mark the page unsaved nor move the save folder.
        /// </summary>
        private bool _isLoading;

        public SettingsViewModel()
        {
            _allNavigationItems =
            [
                new("History", () => new HistorySettingsSection()),
                new("Output", () => new OutputSettingsSection()),
                new("Capture", () => new CaptureSettingsSection()),
                new("Recording", () => new RecordingSettingsSection()),
                new("Proxy", () => new ProxySettingsSection()),
                new("What's New", () => new WhatsNewSettingsSection()),
                new("Security", () => new SecuritySettingsSection()),
            ];
            // SelectedTabIndex indexes this filtered collection, not _allNavigationItems, so the
            // same number can mean a different category once a search filters the list.
            NavigationItems = new ObservableCollection<SettingsNavigationItemViewModel>(_allNavigationItems);
            // Runs before Initialize, which loads the image-effects values.
            InitializeImageEffectsSettings();
            Initialize();
            // Subscribed only after Initialize, so the first load raises no unsaved mark either
            // way.
            Settings.PropertyChanged += OnSettingsPropertyChanged;
            // UseModernCapture is kept outside Settings, so its change is tracked here.
            PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(UseModernCapture)) OnSettingsPropertyChanged(this, e);
            };
            if (IsLinuxPlatform)
            {
                // Started without waiting so the constructor returns at once, and run again each
                // time the selector factory records a decision.
                _ = PopulateLinuxRegionSelectorDiagnostics();
                // The handler is attached to a static event, so it keeps this instance reachable
                // for as long as the subscription lasts.
                InteractiveRegionSelectorFactory.DecisionRecorded += () => _ = PopulateLinuxRegionSelectorDiagnostics();
            }
        }

        /// <summary>
        /// The shared instance the view reads its texts (Lang) from while it loads.
        /// </summary>
        public static SettingsViewModel Instance => _instance ??= new SettingsViewModel();

        public LangIndexer Lang { get; } = new();

        /// <summary>
        /// The program's one settings instance.
        /// </summary>
        public ApplicationConfig Settings => SettingsManager.Settings;

        /// <summary>
        /// The categories whose name holds the search text (all of them when it is empty).
        /// </summary>
        public ObservableCollection<SettingsNavigationItemViewModel> NavigationItems { get; }

        /// <summary>
        /// -1 while no category is selected, which shows the placeholder page.
        /// </summary>
        [ObservableProperty] private int _selectedTabIndex = -1;

        /// <summary>
        /// Set by any settings change made outside loading, and cleared only by saving and
        /// reverting, so an import stays unsaved until it is saved.
        /// </summary>
        [ObservableProperty] private bool _isUnsavedChanges;

        /// <summary>
        /// Set after a save, revert, import or export; a null save message shows as empty.
        /// </summary>
        [ObservableProperty] private string _statusMessage = string.Empty;

        [ObservableProperty] private bool _isSearchOpen;

        [ObservableProperty] private string _searchText = string.Empty;

        /// <summary>
        /// File pickers the view supplies; each gives a local path, or null when cancelled.
        /// </summary>
        public Func<Task<string?>>? PickImportFile { get; set; }

        public Func<Task<string?>>? PickExportFile { get; set; }

        /// <summary>
        /// Null when the index is -1 or past the filtered list, for example index 2 while a search
        /// leaves one category.
        /// </summary>
        public SettingsNavigationItemViewModel? SelectedNavigationItem =>
            SelectedTabIndex >= 0 && SelectedTabIndex < NavigationItems.Count ? NavigationItems[SelectedTabIndex] : null;

        /// <summary>
        /// Copies the settings into the page's observable values.
        /// </summary>
        private void Initialize()
        {
            // The finally resets the flag even if a loader throws; otherwise every later change
            // would go untracked.
            _isLoading = true;
            try
            {
                LoadImageEffectsSettings();
                LoadHistorySettings();
                LoadRecentTasksSettings();
                LoadOutputProperties();
                SyncDefaultFolderDestinationOptionForCurrentPath();
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// Sender and property name are ignored, so any change counts.
        /// </summary>
        private void OnSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (!_isLoading)
            {
                IsUnsavedChanges = true;
            }
        }

        partial void OnSelectedTabIndexChanged(int value) => OnPropertyChanged(nameof(SelectedNavigationItem));

        /// <summary>
        /// The selection is reset first because the indexes shift when the list is rebuilt. The
        /// query is trimmed and matched case-insensitively, so " out " matches "Output", and an
        /// empty or blank query matches every category.
        /// </summary>
        partial void OnSearchTextChanged(string value)
        {
            SelectedTabIndex = -1;
            NavigationItems.Clear();
            foreach (var item in _allNavigationItems.Where(i => i.DisplayName.Contains(value.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                NavigationItems.Add(item);
            }
        }

        [RelayCommand]
        private void ToggleSearch()
        {
            IsSearchOpen = !IsSearchOpen;
            // Closing the search clears the text, which rebuilds the full category list through
            // OnSearchTextChanged.
            if (!IsSearchOpen)
            {
                SearchText = string.Empty;
            }
        }

        /// <summary>
        /// Writes the settings files and the history, then shows the message.
        /// </summary>
        [RelayCommand]
        private async Task SaveSettings(string? message)
        {
            // Settings are written before the history, and the unsaved mark is cleared only when
            // both succeed, since an exception ends the method first.
            SettingsManager.SaveSettings();
            await SaveHistoryItemsAsync();
            IsUnsavedChanges = false;
            StatusMessage = message ?? string.Empty;
        }

        /// <summary>
        /// Reloads the settings from disk, dropping every unsaved change.
        /// </summary>
        [RelayCommand]
        private void ResetSettings()
        {
            // The reload runs under _isLoading so its own events do not mark the page unsaved; the
            // flag is reset before ReloadFromSettings because Initialize sets and resets it
            // itself.
            _isLoading = true;
            try
            {
                SettingsManager.LoadSettings();
            }
            finally
            {
                _isLoading = false;
            }
            ReloadFromSettings();
            IsUnsavedChanges = false;
            StatusMessage = "Reverted to the last saved settings.";
        }

        [RelayCommand]
        private async Task ImportSettings()
        {
            // A view that supplied no picker is treated like a cancelled pick.
            string? filePath = PickImportFile == null ? null : await PickImportFile();
            if (filePath == null) return;
            var imported = SettingsManager.ReadApplicationConfig(filePath);
            // A file without settings only sets a message and leaves Settings unchanged.
            if (imported == null)
            {
                StatusMessage = $"{Path.GetFileName(filePath)} holds no settings.";
                return;
            }
            // The imported values are copied into the existing Settings object instead of
            // replacing it, and then the page reloads from it.
            Settings.CopyFrom(imported);
            ReloadFromSettings();
            StatusMessage = $"Imported settings from {filePath}.";
        }

        [RelayCommand]
        private async Task ExportSettings()
        {
            string? filePath = PickExportFile == null ? null : await PickExportFile();
            if (filePath == null) return;
            // Writes the in-memory settings, unsaved edits included, and leaves the unsaved mark
            // as it is.
            SettingsManager.WriteApplicationConfig(filePath, Settings);
            StatusMessage = $"Exported settings to {filePath}.";
        }

        [RelayCommand]
        private void OpenLogs() => ShellHelper.OpenFolder(DebugHelper.LogFolder);

        /// <summary>
        /// Refreshes every value of the page after the settings were replaced.
        /// </summary>
        private void ReloadFromSettings()
        {
            Initialize();
            // An empty property name tells bindings that every property changed, which also covers
            // values with no notification of their own, such as FolderDestinationThisPC and the
            // read-item count.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Makes the view re-read the save folder and the custom path after the settings changed.
        /// </summary>
        private void RefreshSaveFolderPaths()
        {
            OnPropertyChanged(nameof(DefaultFolderDestinationPath));
            OnPropertyChanged(nameof(CustomFolderPathText));
        }

        /// <summary>
        /// Passes straight through to Settings and raises no change of its own.
        /// </summary>
        public bool FolderDestinationThisPC
        {
            get => Settings.FolderDestinationThisPC;
            set => Settings.FolderDestinationThisPC = value;
        }

        #region History and recent tasks (written back to Settings)

        /// <summary>
        /// Each generated hook runs after its property's value changes and copies the new value
        /// into the matching Settings property.
        /// </summary>
        partial void OnHistorySaveTasksChanged(bool value) => Settings.HistorySaveTasks = value;
        partial void OnHistoryCheckURLChanged(bool value) => Settings.HistoryCheckURL = value;
        partial void OnRecentTasksSaveChanged(bool value) => Settings.RecentTasksSave = value;
        partial void OnRecentTasksMaxCountChanged(int value) => Settings.RecentTasksMaxCount = value;
        partial void OnRecentTasksShowInMainWindowChanged(bool value) => Settings.RecentTasksShowInMainWindow = value;
        partial void OnRecentTasksShowInTrayMenuChanged(bool value) => Settings.RecentTasksShowInTrayMenu = value;
        partial void OnRecentTasksTrayMenuMostRecentFirstChanged(bool value) => Settings.RecentTasksTrayMenuMostRecentFirst = value;

        #endregion

        #region Output and What's New (written back to Settings)

        public WhatsNewContentMode[] WhatsNewContentModes { get; } = Enum.GetValues<WhatsNewContentMode>();

        public WhatsNewAudience[] WhatsNewAudiences { get; } = Enum.GetValues<WhatsNewAudience>();

        [ObservableProperty] private string _whatsNewDataUrl = string.Empty;
        [ObservableProperty] private string _whatsNewReleaseNotesBaseUrl = string.Empty;
        [ObservableProperty] private WhatsNewContentMode _whatsNewContentMode;
        [ObservableProperty] private WhatsNewAudience _whatsNewAudience;
        [ObservableProperty] private int _whatsNewTimeoutSeconds;
        [ObservableProperty] private bool _deleteReadWhatsNewItems;
        [ObservableProperty] private string _shareFolderPath = string.Empty;
        [ObservableProperty] private bool _useCustomShareDirectory;
        [ObservableProperty] private string _customShareDirectory = string.Empty;
        [ObservableProperty] private bool _useStaticFilenames;
        [ObservableProperty] private string _staticFilename = string.Empty;
        [ObservableProperty] private bool _saveAsJPEG;
        [ObservableProperty] private bool _saveAsPNG;
        [ObservableProperty] private bool _saveAsGIF;
        [ObservableProperty] private bool _saveAsBMP;
        [ObservableProperty] private bool _saveAsTIFF;
        [ObservableProperty] private bool _saveAsWebP;
        [ObservableProperty] private string _imageSubDir = string.Empty;
        [ObservableProperty] private string _textSubDir = string.Empty;
        [ObservableProperty] private string _fileSubDir = string.Empty;

        /// <summary>
        /// Not notified on its own; it and CanRemoveReadWhatsNewItems refresh when every property
        /// is announced at once.
        /// </summary>
        public int WhatsNewReadItemCount => Settings.WhatsNewReadItemIds.Count;

        public bool CanRemoveReadWhatsNewItems => WhatsNewReadItemCount > 0;

        /// <summary>
        /// Null strings are stored as empty.
        /// </summary>
        partial void OnWhatsNewDataUrlChanged(string value) => Settings.WhatsNewDataUrl = value ?? string.Empty;
        partial void OnWhatsNewReleaseNotesBaseUrlChanged(string value) => Settings.WhatsNewReleaseNotesBaseUrl = value ?? string.Empty;
        partial void OnWhatsNewContentModeChanged(WhatsNewContentMode value) => Settings.WhatsNewContentMode = value;
        partial void OnWhatsNewAudienceChanged(WhatsNewAudience value) => Settings.WhatsNewAudience = value;
        partial void OnWhatsNewTimeoutSecondsChanged(int value) => Settings.WhatsNewTimeoutSeconds = value;
        partial void OnDeleteReadWhatsNewItemsChanged(bool value) => Settings.DeleteReadWhatsNewItems = value;
        partial void OnShareFolderPathChanged(string value) => Settings.ShareFolderPath = value ?? string.Empty;
        partial void OnUseCustomShareDirectoryChanged(bool value) => Settings.UseCustomShareDirectory = value;
        partial void OnCustomShareDirectoryChanged(string value) => Settings.CustomShareDirectory = value;
        partial void OnUseStaticFilenamesChanged(bool value) => Settings.UseStaticFilenames = value;
        partial void OnStaticFilenameChanged(string value) => Settings.StaticFilename = value ?? string.Empty;
        /// <summary>
        /// The SaveAs values map to the Share_ settings of the same format.
        /// </summary>
        partial void OnSaveAsJPEGChanged(bool value) => Settings.Share_JPEG = value;
        partial void OnSaveAsPNGChanged(bool value) => Settings.Share_PNG = value;
        partial void OnSaveAsGIFChanged(bool value) => Settings.Share_GIF = value;
        partial void OnSaveAsBMPChanged(bool value) => Settings.Share_BMP = value;
        partial void OnSaveAsTIFFChanged(bool value) => Settings.Share_TIFF = value;
        partial void OnSaveAsWebPChanged(bool value) => Settings.Share_WebP = value;
        partial void OnImageSubDirChanged(string value) => Settings.ImageSubDir = value ?? string.Empty;
        partial void OnTextSubDirChanged(string value) => Settings.TextSubDir = value ?? string.Empty;
        partial void OnFileSubDirChanged(string value) => Settings.FileSubDir = value ?? string.Empty;

        #endregion

        #region Default save folder and its presets

        /// <summary>
        /// The effective save folder, stored in Settings (the field _defaultFolderDestinationPath is the last choice).
        /// </summary>
        public string DefaultFolderDestinationPath
        {
            get => Settings.DefaultFolderDestinationPath;
            set
            {
                // The comparison runs before null is turned into empty, so assigning null when the
                // path is already empty still writes and raises a change.
                if (Settings.DefaultFolderDestinationPath == value) return;
                Settings.DefaultFolderDestinationPath = value ?? string.Empty;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Each preset path is fixed at construction. DoNotVerify returns a special folder's path
        /// even if the folder does not exist; where a special folder is undefined, the result is a
        /// relative path such as "MyImages".
        /// </summary>
        public string PredefinedPath1 { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify), "MyImages");

        public string PredefinedPath2 { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify), AppResources.AppName);

        public string PredefinedPath3 { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify), "Screenshots");

        /// <summary>
        /// Unlike the other presets, this one is read from SettingsManager.PersonalFolder on each
        /// get.
        /// </summary>
        public string PredefinedPath4 => Path.Combine(SettingsManager.PersonalFolder, "Screenshots");

        public string PredefinedPath5 { get; } = Path.Combine(AppContext.BaseDirectory, $"{AppResources.AppName}-Portable", "Screenshots");

        public string PredefinedPath6 { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), AppResources.AppName, "Screenshots");

        /// <summary>
        /// Listed in the same order as PredefinedPath1 to PredefinedPath6.
        /// </summary>
        public IEnumerable<string> PresetPathOptions =>
            [PredefinedPath1, PredefinedPath2, PredefinedPath3, PredefinedPath4, PredefinedPath5, PredefinedPath6];

        /// <summary>
        /// One flag per save-folder choice; only turning one on, outside loading, writes the save
        /// folder.
        /// </summary>
        private bool _useCustomFolder;
        private bool _useMyImagesFolder;
        private bool _useMyPicturesAppFolder;
        private bool _useMyPicturesScreenshotsFolder;
        private bool _useVelveVikDataPath;
        private bool _useVelveVikPortablePath;
        private bool _useVelveVikRoamingPath;

        /// <summary>
        /// The custom-folder choice: the path comes from CustomFolderPathText.
        /// </summary>
        public bool UseCustomFolder
        {
            get => _useCustomFolder;
            set
            {
                // Turning the custom choice on makes the kept custom path the save folder; turning
                // it off changes nothing.
                if (SetProperty(ref _useCustomFolder, value) && value && !_isLoading)
                {
                    DefaultFolderDestinationPath = _defaultFolderDestinationPath;
                }
            }
        }

        /// <summary>
        /// Each preset flag passes its fixed path, and choosing the flag writes that path as the
        /// save folder.
        /// </summary>
        public bool UseMyImagesFolder { get => _useMyImagesFolder; set => SetPresetOption(ref _useMyImagesFolder, value, PredefinedPath1); }

        public bool UseMyPicturesAppFolder { get => _useMyPicturesAppFolder; set => SetPresetOption(ref _useMyPicturesAppFolder, value, PredefinedPath2); }

        public bool UseMyPicturesScreenshotsFolder { get => _useMyPicturesScreenshotsFolder; set => SetPresetOption(ref _useMyPicturesScreenshotsFolder, value, PredefinedPath3); }

        public bool UseVelveVikDataPath { get => _useVelveVikDataPath; set => SetPresetOption(ref _useVelveVikDataPath, value, PredefinedPath4); }

        public bool UseVelveVikPortablePath { get => _useVelveVikPortablePath; set => SetPresetOption(ref _useVelveVikPortablePath, value, PredefinedPath5); }

        public bool UseVelveVikRoamingPath { get => _useVelveVikRoamingPath; set => SetPresetOption(ref _useVelveVikRoamingPath, value, PredefinedPath6); }

        /// <summary>
        /// The path of the custom choice; while that choice is on, typing here sets the save folder.
        /// </summary>
        public string CustomFolderPathText
        {
            get => _defaultFolderDestinationPath;
            set
            {
                // The text is kept in the field whether or not the custom choice is on, and only
                // while it is on does it also become the save folder. Null is stored as empty.
                if (SetProperty(ref _defaultFolderDestinationPath, value ?? string.Empty) && UseCustomFolder)
                {
                    DefaultFolderDestinationPath = _defaultFolderDestinationPath;
                }
            }
        }

        /// <summary>
        /// Choosing a preset (value true) makes its path the save folder; clearing one changes nothing.
        /// </summary>
        private void SetPresetOption(ref bool field, bool value, string path, [CallerMemberName] string? propertyName = null)
        {
            // CallerMemberName supplies the calling property's name, such as UseMyImagesFolder, so
            // SetProperty raises the change for that property.
            if (SetProperty(ref field, value, propertyName) && value && !_isLoading)
            {
                SetDefaultFolderPath(true, path);
            }
        }

        #endregion
    }
}
