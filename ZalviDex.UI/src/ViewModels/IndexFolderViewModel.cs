/*
 * Binds a view to an IndexerSettings object and produces a folder index from it. Each settings
 * property reads and writes straight through to Settings using SetProperty, so the settings object
 * stays the only store while change notices still fire. Generate checks the folder, runs
 * FolderIndexer.Index on the thread pool under a cancellation source that Cancel can trigger, and
 * puts the resulting text in PreviewText. Copy, SaveAs, OpenInBrowser and Upload all act on
 * PreviewText. The file-based commands write it through WriteOutputAsync, naming the file after
 * the folder and giving it the extension of the format that produced the text.
 */
using System.Diagnostics;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Common;
using ZalviDex.Core.Uploaders;
using ZalviDex.Indexer;
using ZalviDex.UI.Services;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// Edits the index settings of a folder and runs the indexer; the output can be copied, saved,
    /// opened in the browser (HTML) or uploaded.
    /// </summary>
    public partial class IndexFolderViewModel : ViewModelBase
    {
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Set only while Generate runs, so that Cancel can reach it. Generate's finally block
        /// clears it.
        /// </summary>
        private CancellationTokenSource? _cancellation;
        /// <summary>
        /// The format of the text now in PreviewText. It can differ from SelectedOutputFormat once
        /// the user picks another format after generating. File extensions and CanOpenInBrowser
        /// follow this field.
        /// </summary>
        private IndexerOutput _outputFormat;

        [ObservableProperty] private string _statusMessage = "Select a folder and generate its index.";
        [ObservableProperty] private string _folderPath = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasError))]
        private string _errorMessage = string.Empty;

        /// <summary>
        /// Its change notices update the button text and the enabled state of Generate, Cancel and
        /// Upload.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(GenerateButtonText), nameof(CanGenerate), nameof(CanCancel), nameof(CanUpload))]
        private bool _isIndexing;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanCopy), nameof(CanSave), nameof(CanUpload), nameof(CanOpenInBrowser))]
        private string _previewText = string.Empty;

        public IndexFolderViewModel(IDialogService dialogService, IndexerSettings settings, bool settingsOnly)
        {
            _dialogService = dialogService;
            Settings = settings;
            // When settingsOnly is true, saving and uploading are hidden. Both flags stay fixed
            // for the life of the view model.
            IsSaveVisible = IsUploadVisible = !settingsOnly;
        }

        /// <summary>The settings this view model edits.</summary>
        private IndexerSettings Settings { get; }

        /// <summary>
        /// Lists every value of IndexerOutput.
        /// </summary>
        public IReadOnlyList<IndexerOutput> OutputFormats { get; } = Enum.GetValues<IndexerOutput>();

        public IndexerOutput SelectedOutputFormat
        {
            get => Settings.Output;
            // SetProperty compares against the current settings value, writes through the
            // callback, and raises the notice only when the value differs.
            set => SetProperty(Settings.Output, value, v => Settings.Output = v);
        }

        public int MaxDepthLevel
        {
            get => Settings.MaxDepthLevel;
            set => SetProperty(Settings.MaxDepthLevel, value, v => Settings.MaxDepthLevel = v);
        }

        public bool SkipHiddenFolders
        {
            get => Settings.SkipHiddenFolders;
            set => SetProperty(Settings.SkipHiddenFolders, value, v => Settings.SkipHiddenFolders = v);
        }

        public bool SkipHiddenFiles
        {
            get => Settings.SkipHiddenFiles;
            set => SetProperty(Settings.SkipHiddenFiles, value, v => Settings.SkipHiddenFiles = v);
        }

        public bool SkipFiles
        {
            get => Settings.SkipFiles;
            set => SetProperty(Settings.SkipFiles, value, v => Settings.SkipFiles = v);
        }

        public bool IgnoreEmptyFolders
        {
            get => Settings.IgnoreEmptyFolders;
            set => SetProperty(Settings.IgnoreEmptyFolders, value, v => Settings.IgnoreEmptyFolders = v);
        }

        public bool ShowSizeInfo
        {
            get => Settings.ShowSizeInfo;
            set => SetProperty(Settings.ShowSizeInfo, value, v => Settings.ShowSizeInfo = v);
        }

        public bool UseBinaryUnits
        {
            get => Settings.UseBinaryUnits;
            set => SetProperty(Settings.UseBinaryUnits, value, v => Settings.UseBinaryUnits = v);
        }

        public bool AddFooter
        {
            get => Settings.AddFooter;
            set => SetProperty(Settings.AddFooter, value, v => Settings.AddFooter = v);
        }

        public string IncludedExtensionsText
        {
            get => Settings.IncludedExtensions;
            set => SetProperty(Settings.IncludedExtensions, value, v => Settings.IncludedExtensions = v);
        }

        public string ExcludedExtensionsText
        {
            get => Settings.ExcludedExtensions;
            set => SetProperty(Settings.ExcludedExtensions, value, v => Settings.ExcludedExtensions = v);
        }

        public string IndentationText
        {
            get => Settings.IndentationText;
            set => SetProperty(Settings.IndentationText, value, v => Settings.IndentationText = v);
        }

        public bool AddEmptyLineAfterFolders
        {
            get => Settings.AddEmptyLineAfterFolders;
            set => SetProperty(Settings.AddEmptyLineAfterFolders, value, v => Settings.AddEmptyLineAfterFolders = v);
        }

        public bool UseCustomCss
        {
            get => Settings.UseCustomCss;
            set => SetProperty(Settings.UseCustomCss, value, v => Settings.UseCustomCss = v);
        }

        public string CustomCssFilePath
        {
            get => Settings.CustomCssFilePath;
            set => SetProperty(Settings.CustomCssFilePath, value, v => Settings.CustomCssFilePath = v);
        }

        public bool DisplayPathForSubfolders
        {
            get => Settings.DisplayPathForSubfolders;
            set => SetProperty(Settings.DisplayPathForSubfolders, value, v => Settings.DisplayPathForSubfolders = v);
        }

        public bool LimitDisplayPathToRoot
        {
            get => Settings.LimitDisplayPathToRoot;
            set => SetProperty(Settings.LimitDisplayPathToRoot, value, v => Settings.LimitDisplayPathToRoot = v);
        }

        public bool XmlUseAttributes
        {
            get => Settings.XmlUseAttributes;
            set => SetProperty(Settings.XmlUseAttributes, value, v => Settings.XmlUseAttributes = v);
        }

        public bool CreateParseableJson
        {
            get => Settings.CreateParseableJson;
            set => SetProperty(Settings.CreateParseableJson, value, v => Settings.CreateParseableJson = v);
        }

        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
        public string GenerateButtonText => IsIndexing ? "Generating..." : "Generate";
        public bool CanGenerate => !IsIndexing;
        public bool CanCancel => IsIndexing;
        public bool CanCopy => PreviewText.Length > 0;
        public bool CanSave => PreviewText.Length > 0;
        /// <summary>
        /// Upload is off while indexing runs, but copy and save stay on and act on the previous
        /// output.
        /// </summary>
        public bool CanUpload => PreviewText.Length > 0 && !IsIndexing;
        /// <summary>
        /// Depends on _outputFormat, which Generate changes together with PreviewText, so the
        /// PreviewText notice also refreshes this property.
        /// </summary>
        public bool CanOpenInBrowser => PreviewText.Length > 0 && _outputFormat == IndexerOutput.Html;
        public bool IsSaveVisible { get; }
        public bool IsUploadVisible { get; }

        [RelayCommand]
        private async Task BrowseFolder()
        {
            if (await _dialogService.OpenFolderPickerAsync("Select folder to index") is { } path)
            {
                FolderPath = path;
            }
        }

        [RelayCommand]
        private async Task BrowseCssFile()
        {
            var css = new FilePickerFileType("CSS file") { Patterns = new[] { "*.css" } };
            // All files are offered as well, so a stylesheet with another extension can still be
            // chosen.
            if (await _dialogService.OpenFilePickerAsync("Select CSS file", new[] { css, FilePickerFileTypes.All }) is { } path)
            {
                CustomCssFilePath = path;
            }
        }

        /// <summary>Indexes the folder off the UI thread; Cancel stops it and keeps the previous output.</summary>
        [RelayCommand]
        private async Task Generate()
        {
            ErrorMessage = string.Empty;
            // Spaces around a pasted path are removed before the existence check.
            var folder = FolderPath.Trim();
            if (folder.Length == 0 || !Directory.Exists(folder))
            {
                ErrorMessage = folder.Length == 0 ? "Select a folder to index." : $"Folder not found: {folder}";
                return;
            }

            // The new source is stored for Cancel and is disposed by the using when Generate ends.
            // The finally block clears the field before that disposal, so a later Cancel finds
            // null instead of a disposed source.
            using var cancellation = _cancellation = new CancellationTokenSource();
            var settings = Settings;
            // The output format is captured now, so the status text and _outputFormat name the
            // format that was chosen when Generate started.
            var output = settings.Output;
            IsIndexing = true;
            StatusMessage = $"Indexing {folder}...";
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // The token is passed to Task.Run too, so a cancel before the work starts also
                // cancels the task. Either way, the await throws OperationCanceledException.
                var text = await Task.Run(() => FolderIndexer.Index(folder, settings, cancellation.Token), cancellation.Token);
                // _outputFormat and PreviewText change only on success, so a cancelled or failed
                // run keeps the previous output and its format.
                _outputFormat = output;
                PreviewText = text;
                StatusMessage = $"Index of {folder} ({output}) generated in {stopwatch.ElapsedMilliseconds} ms.";
            }
            catch (OperationCanceledException)
            {
                StatusMessage = "Indexing cancelled.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DebugHelper.WriteException(ex, "Index folder failed");
                ErrorMessage = ex.Message;
                StatusMessage = "Indexing failed.";
            }
            finally
            {
                _cancellation = null;
                // Through IsIndexing's notices, this re-enables Generate and Upload and disables
                // Cancel.
                IsIndexing = false;
            }
        }

        [RelayCommand]
        private void Cancel() => _cancellation?.Cancel();

        [RelayCommand]
        private async Task Copy()
        {
            await _dialogService.SetClipboardTextAsync(PreviewText);
            StatusMessage = "Index copied to the clipboard.";
        }

        [RelayCommand]
        private async Task SaveAs()
        {
            // The extension follows the format of the shown output, not the format selected now.
            var extension = FolderIndexer.GetFileExtension(_outputFormat);
            var type = new FilePickerFileType(_outputFormat.ToString()) { Patterns = new[] { "*" + extension } };
            var path = await _dialogService.SaveFilePickerAsync("Save index", GetOutputName() + extension, new[] { type });
            if (path == null)
            {
                return;
            }
            await WriteOutputAsync(path, "Saved to {0}");
        }

        [RelayCommand]
        private async Task OpenInBrowser()
        {
            var path = GetTempOutputPath();
            // The launch is tried only if the write succeeded. A false result from LaunchFileAsync
            // is reported as an error.
            if (await WriteOutputAsync(path, "Opened {0} in the browser.") && !await _dialogService.LaunchFileAsync(path))
            {
                ErrorMessage = $"No program opened {path}.";
            }
        }

        /// <summary>Writes the output to a temporary file named after the folder and uploads it.</summary>
        [RelayCommand]
        private async Task Upload()
        {
            // Each call creates a new temporary folder, so one upload never overwrites the file of
            // an earlier one.
            var path = GetTempOutputPath();
            if (!await WriteOutputAsync(path, "Uploading {0}..."))
            {
                return;
            }
            var result = await UploadService.Instance.UploadFileAsync(path);
            if (result.IsSuccess)
            {
                StatusMessage = $"Uploaded: {result.URL}";
            }
            else
            {
                ErrorMessage = $"Upload failed: {result.Response}";
                StatusMessage = "Upload failed.";
            }
        }

        /// <summary>
        /// Returns whether the write succeeded. statusFormat gets the path as {0}; for example,
        /// "Saved to {0}" becomes "Saved to" followed by the chosen path.
        /// </summary>
        private async Task<bool> WriteOutputAsync(string path, string statusFormat)
        {
            // Clears the error of an earlier action, so only this write's outcome is shown.
            ErrorMessage = string.Empty;
            try
            {
                await File.WriteAllTextAsync(path, PreviewText);
                StatusMessage = string.Format(statusFormat, path);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DebugHelper.WriteException(ex, "Index folder write failed");
                ErrorMessage = ex.Message;
                return false;
            }
        }

        private string GetTempOutputPath()
        {
            // A new uniquely named folder under the system temp folder, prefixed zalvidex-index-,
            // lets the file inside carry the plain folder name.
            var folder = Directory.CreateTempSubdirectory("zalvidex-index-").FullName;
            return Path.Combine(folder, GetOutputName() + FolderIndexer.GetFileExtension(_outputFormat));
        }

        private string GetOutputName()
        {
            // Trailing separators are trimmed first; otherwise GetFileName returns an empty string
            // for a path such as "/data/photos/". A root such as "/" has no name and falls back to
            // "index".
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(FolderPath.Trim()));
            return string.IsNullOrEmpty(name) ? "index" : name;
        }
    }
}
