/*
 * Installs plugins from two sources: entries of a JSON registry fetched over HTTP, and a local
 * package file picked by the user. Both paths end in InstallPackage. It has PluginPackage place
 * the package in the plugins folder, then asks UploadService to load the plugins there and reports
 * which uploaders became usable. IsLoadingCommunityPlugins serves as the busy flag for both
 * registry refreshes and downloads, and it disables the install buttons while set. Compatibility
 * with the program's plugin API controls both install buttons, and Cancel passes RequestClose
 * whether anything was installed.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Core;
using ZalviDex.Core.Uploaders;
using ZalviDex.UI.Services;
using ZalviDex.Uploaders.PluginSystem;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// Lists the plugins of the registry (ApplicationConfig.PluginRegistryUrl) and installs one of them or a
    /// local .xsdp package into the plugins folder, then loads its uploaders.
    /// </summary>
    public partial class PluginInstallerViewModel : ViewModelBase
    {
        /// <summary>
        /// One HttpClient is shared by all instances for registry and package downloads.
        /// </summary>
        private static readonly HttpClient Http = new();
        private static readonly FilePickerFileType PackageFileType = new("ZalviDex plugin package") { Patterns = new[] { "*.xsdp" } };
        private readonly IDialogService _dialogService;
        private readonly string _pluginsFolder;
        /// <summary>
        /// Becomes true after any successful install and stays true. Cancel passes it to
        /// RequestClose.
        /// </summary>
        private bool _installed;

        [ObservableProperty] private string _communityStatusMessage = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanRefreshCommunityPlugins), nameof(ShowCommunityEmptyState), nameof(CanInstallCommunityPlugin), nameof(CanInstall))]
        private bool _isLoadingCommunityPlugins;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasCommunityPlugins), nameof(ShowCommunityEmptyState))]
        private IReadOnlyList<CommunityPluginIndexEntry> _communityPlugins = Array.Empty<CommunityPluginIndexEntry>();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSelectedCommunityPlugin), nameof(SelectedCommunityPluginAuthorText), nameof(SelectedCommunityPluginCompatibilityText),
            nameof(SelectedCommunityPluginDependenciesText), nameof(SelectedCommunityPluginStatusText), nameof(CanInstallCommunityPlugin))]
        private CommunityPluginIndexEntry? _selectedCommunityPlugin;

        [ObservableProperty] private string _packageFilePath = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PackageAuthorText), nameof(CanInstall))]
        private CommunityPluginIndexEntry? _packagePreview;

        [ObservableProperty] private string _packageFileSizeText = string.Empty;
        [ObservableProperty] private string? _successMessage;
        [ObservableProperty] private string? _errorMessage;

        public PluginInstallerViewModel(IDialogService dialogService, string pluginsFolder)
        {
            _dialogService = dialogService;
            _pluginsFolder = pluginsFolder;
        }

        public Action<bool?>? RequestClose { get; set; }

        public bool CanRefreshCommunityPlugins => !IsLoadingCommunityPlugins;
        public bool HasCommunityPlugins => CommunityPlugins.Count > 0;
        public bool ShowCommunityEmptyState => !IsLoadingCommunityPlugins && !HasCommunityPlugins;
        public bool HasSelectedCommunityPlugin => SelectedCommunityPlugin != null;
        public string SelectedCommunityPluginAuthorText => $"by {SelectedCommunityPlugin?.Author}";
        public string SelectedCommunityPluginCompatibilityText => GetCompatibilityText(SelectedCommunityPlugin);
        public string SelectedCommunityPluginDependenciesText =>
            SelectedCommunityPlugin is { Dependencies.Length: > 0 } plugin ? string.Join(", ", plugin.Dependencies) : "None";

        /// <summary>
        /// Checks the plugins folder on every read. It is raised again after an install, so the
        /// text matches what is now on disk.
        /// </summary>
        public string SelectedCommunityPluginStatusText => SelectedCommunityPlugin == null ? string.Empty
            : PluginPackage.GetInstalled(_pluginsFolder, SelectedCommunityPlugin.PluginId) is { } installed
                ? $"Installed (version {installed.Version})."
                : "Not installed.";

        /// <summary>
        /// Install is disabled when the API version is incompatible and while a refresh or download
        /// is running.
        /// </summary>
        public bool CanInstallCommunityPlugin =>
            SelectedCommunityPlugin != null && PluginApi.IsCompatible(SelectedCommunityPlugin.ApiVersion) && !IsLoadingCommunityPlugins;

        public string PackageAuthorText => $"by {PackagePreview?.Author}";
        public bool CanInstall => PackagePreview != null && PluginApi.IsCompatible(PackagePreview.ApiVersion) && !IsLoadingCommunityPlugins;

        /// <summary>
        /// Loads the registry list, doing the same work as the refresh command.
        /// </summary>
        public Task InitializeAsync() => RefreshCommunityPluginsAsync();

        [RelayCommand]
        private async Task RefreshCommunityPluginsAsync()
        {
            var url = SettingsManager.Settings.PluginRegistryUrl;
            // With no registry URL, nothing is fetched and the list stays as it was.
            if (string.IsNullOrWhiteSpace(url))
            {
                CommunityStatusMessage = "No plugin registry is set (PluginRegistryUrl in ApplicationConfig.json).";
                return;
            }

            IsLoadingCommunityPlugins = true;
            CommunityStatusMessage = $"Loading {url}...";
            try
            {
                // JsonSerializerOptions.Web reads camelCase names without regard to case. A JSON
                // null body gives an empty list.
                CommunityPlugins = await Http.GetFromJsonAsync<List<CommunityPluginIndexEntry>>(url, JsonSerializerOptions.Web) ?? new();
                CommunityStatusMessage = $"{CommunityPlugins.Count} plugin(s) in the registry. This program offers plugin API {PluginApi.Version}.";
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or InvalidOperationException)
            {
                CommunityStatusMessage = $"The registry could not be read: {ex.Message}";
            }
            finally
            {
                IsLoadingCommunityPlugins = false;
            }
        }

        [RelayCommand]
        private async Task InstallCommunityPluginAsync()
        {
            // Nothing happens without a selection or when the entry has no DownloadUrl.
            if (SelectedCommunityPlugin?.DownloadUrl is not { } url)
            {
                return;
            }

            IsLoadingCommunityPlugins = true;
            // A new temporary folder is made for each install. The finally block deletes it, with
            // the downloaded file, whether or not the install succeeded.
            var folder = Directory.CreateTempSubdirectory("zalvidex-plugin-");
            try
            {
                // The file name comes from PluginId, not from the URL.
                var path = Path.Combine(folder.FullName, SelectedCommunityPlugin.PluginId + ".xsdp");
                // The whole package is held in memory before it is written to disk.
                await File.WriteAllBytesAsync(path, await Http.GetByteArrayAsync(url));
                InstallPackage(path);
            }
            catch (HttpRequestException ex)
            {
                ShowError(ex);
            }
            finally
            {
                folder.Delete(true);
                IsLoadingCommunityPlugins = false;
                // Raised again because an install changes what PluginPackage.GetInstalled finds.
                OnPropertyChanged(nameof(SelectedCommunityPluginStatusText));
            }
        }

        [RelayCommand]
        private async Task BrowseAsync()
        {
            if (await _dialogService.OpenFilePickerAsync("Select a plugin package", new[] { PackageFileType }) is { } path)
            {
                PackageFilePath = path;
            }
        }

        partial void OnPackageFilePathChanged(string value)
        {
            // The previous preview and error are cleared first, so a file that fails to read
            // leaves PackagePreview null rather than showing the last file's manifest.
            PackagePreview = null;
            ErrorMessage = null;
            try
            {
                PackagePreview = PluginPackage.ReadManifest(value);
                // Example: a 2,560-byte file reads "2.5 KB · " followed by the compatibility text.
                PackageFileSizeText = $"{new FileInfo(value).Length / 1024.0:0.#} KB · {GetCompatibilityText(PackagePreview)}";
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
            {
                ErrorMessage = $"{Path.GetFileName(value)} is not a plugin package: {ex.Message}";
            }
        }

        [RelayCommand]
        private void Install() => InstallPackage(PackageFilePath);

        [RelayCommand]
        private void Cancel() => RequestClose?.Invoke(_installed);

        private void InstallPackage(string path)
        {
            // Clears both messages, so only this attempt's outcome is shown.
            SuccessMessage = ErrorMessage = null;
            try
            {
                var manifest = PluginPackage.Install(path, _pluginsFolder);
                // added holds the providers that UploadService newly loaded. An empty result is
                // reported as needing a restart.
                var added = UploadService.Instance.LoadInstalledPlugins(_pluginsFolder);
                _installed = true;
                SuccessMessage = added.Count > 0
                    ? $"{manifest.Name} {manifest.Version} is installed; ready to use: {string.Join(", ", added.Select(provider => provider.Name))}."
                    : $"{manifest.Name} {manifest.Version} is installed. Restart ZalviDex to use it.";
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
            {
                ShowError(ex);
            }
        }

        private void ShowError(Exception ex) => ErrorMessage = $"The plugin could not be installed: {ex.Message}";

        /// <summary>
        /// Used by both the registry view and the package view, so both describe compatibility in
        /// the same words.
        /// </summary>
        private static string GetCompatibilityText(CommunityPluginIndexEntry? plugin) => plugin == null ? string.Empty
            : PluginApi.IsCompatible(plugin.ApiVersion)
                ? $"Compatible (needs plugin API {plugin.ApiVersion}, this program offers {PluginApi.Version})"
                : $"Not compatible: needs plugin API {plugin.ApiVersion}, this program offers {PluginApi.Version}";
    }
}
