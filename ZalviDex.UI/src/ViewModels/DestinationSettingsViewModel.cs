using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Common;
using ZalviDex.Core.Uploaders;
using ZalviDex.Uploaders;
using ZalviDex.Uploaders.PluginSdk;
using ZalviDex.Uploaders.PluginSdk.Platform;
using ZalviDex.UI.Services;
using ZalviDex.UI.Views;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// The Destinations page: the upload categories, their destination instances and the selected instance's details.
    /// </summary>
    public partial class DestinationSettingsViewModel : ViewModelBase
    {
        private static readonly FilePickerFileType XsdcFileType = new("Destination config") { Patterns = new[] { "*.xsdc" } };
        internal static readonly FilePickerFileType SxcuFileType = new("Custom uploader") { Patterns = new[] { "*.sxcu" } };
        private readonly IDialogService _dialogService;

        [ObservableProperty] private CategoryViewModel? _selectedCategory;

        public DestinationSettingsViewModel(IDialogService dialogService)
        {
            _dialogService = dialogService;
            RootCategories = Enum.GetValues<UploaderCategory>().Select(category => new CategoryViewModel(this, category)).ToList();
            SelectedCategory = RootCategories[0];
        }

        public IReadOnlyList<CategoryViewModel> RootCategories { get; }

        /// <summary>
        /// The instance "..." menu's commands.
        /// </summary>
        public DestinationSettingsViewModel InstanceManager => this;

        public bool IsImportVelveVikConfigVisible => File.Exists(UploadService.LegacyConfigPath);

        internal IDialogService DialogService => _dialogService;

        public ObservableCollection<DestinationMethodItemViewModel> TestMethods { get; } = new();

        public IAsyncRelayCommand<UploaderInstanceViewModel> ExportDestinationConfigCommand => ExportInstanceCommand;

        /// <summary>
        /// A catalog to show: true asks for the full view, false for the short dialog.
        /// </summary>
        public event Action<ProviderCatalogViewModel, bool>? CatalogRequested;

        /// <summary>
        /// The custom uploader editor to show in a dialog.
        /// </summary>
        public event Action<CustomUploaderEditorViewModel>? CustomUploaderEditorRequested;

        internal void OpenCatalog(CategoryViewModel category, bool full) => CatalogRequested?.Invoke(new ProviderCatalogViewModel(category), full);

        /// <summary>
        /// Shows the selected instance's provider settings while the page is shown; a view left behind no longer
        /// reports its values, so it is dropped and built again.
        /// </summary>
        public void SetPageShown(bool shown)
        {
            if (shown)
            {
                SelectedCategory?.SelectedInstance?.ShowConfigView();
            }
            else
            {
                SelectedCategory?.SelectedInstance?.HideConfigView();
            }
        }

        public void UpdateFileTypeOptions() => SelectedCategory?.SelectedInstance?.FileTypeSelector.Refresh();

        partial void OnSelectedCategoryChanged(CategoryViewModel? oldValue, CategoryViewModel? newValue)
        {
            oldValue?.SelectedInstance?.HideConfigView();
            newValue?.Reload();
            newValue?.SelectedInstance?.ShowConfigView();
        }

        [RelayCommand]
        private void SetDefault(UploaderInstanceViewModel item)
        {
            UploadService.Instance.SetDefault(item.Category.Category, item.Instance);
            item.Category.Reload();
        }

        [RelayCommand]
        private void DuplicateInstance(UploaderInstanceViewModel item) =>
            item.Category.Reload(UploadService.Instance.DuplicateInstance(item.Instance, item.Category.Category));

        [RelayCommand]
        private void RemoveInstance(UploaderInstanceViewModel item)
        {
            item.HideConfigView();
            UploadService.Instance.RemoveInstance(item.Instance);
            item.Category.Reload();
        }

        [RelayCommand]
        private async Task ExportInstance(UploaderInstanceViewModel item)
        {
            if (await _dialogService.SaveFilePickerAsync("Export destination", item.DisplayName + ".xsdc", new[] { XsdcFileType }) is { } path)
            {
                UploadService.Instance.ExportDestination(item.Instance, path);
                DebugHelper.WriteLine($"Destination {item.DisplayName} exported to {path}");
            }
        }

        [RelayCommand]
        private void OpenPluginsFolder() => ShellHelper.OpenFolder(UploadService.Instance.PluginsFolder);

        [RelayCommand]
        private void ImportVelveVikConfig()
        {
            try
            {
                var count = UploadService.Instance.ImportLegacyConfig(UploadService.LegacyConfigPath);
                DebugHelper.WriteLine($"{count} custom uploader(s) imported from {UploadService.LegacyConfigPath}");
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException)
            {
                DebugHelper.WriteException(ex, $"{UploadService.LegacyConfigPath} could not be imported");
            }

            SelectedCategory?.Reload();
        }

        [RelayCommand]
        private Task InstallPlugin() => PluginInstallerDialog.ShowAsync(App.MainWindow!, UploadService.Instance.PluginsFolder);

        [RelayCommand]
        private void AddCustomUploader() => CustomUploaderEditorRequested?.Invoke(new CustomUploaderEditorViewModel(definition =>
        {
            var instances = UploadService.Instance.AddCustomUploader(definition);
            SelectedCategory?.Reload(instances.FirstOrDefault(instance => instance.Category == SelectedCategory.Category));
        }));

        [RelayCommand]
        private void ShowPasteListFlyout(GenericFileType fileType) => DebugHelper.WriteLine($"Paste list for {fileType} is not available yet.");
    }

    public partial class CategoryViewModel : ViewModelBase
    {
        [ObservableProperty] private IReadOnlyList<UploaderInstanceViewModel> _instances = [];
        [ObservableProperty] private UploaderInstanceViewModel? _selectedInstance;

        public CategoryViewModel(DestinationSettingsViewModel page, UploaderCategory category)
        {
            Page = page;
            Category = category;
            Reload();
        }

        public DestinationSettingsViewModel Page { get; }

        public UploaderCategory Category { get; }

        public string Name => Regex.Replace(Category.ToString(), "(?<=[a-z])(?=[A-Z])", " ");

        public string DisplayName => Name;

        /// <summary>
        /// Reads the category's instances again, keeping their view models, and selects <paramref name="select"/>
        /// (else the selected one, else the first).
        /// </summary>
        public void Reload(DestinationInstance? select = null)
        {
            select ??= SelectedInstance?.Instance;
            Instances = UploadService.Instance.GetInstances(Category)
                .Select(instance => Instances.FirstOrDefault(item => item.Instance == instance) ?? new UploaderInstanceViewModel(this, instance)).ToList();
            foreach (var item in Instances)
            {
                item.Refresh();
            }

            SelectedInstance = Instances.FirstOrDefault(item => item.Instance == select) ?? Instances.FirstOrDefault();
        }

        partial void OnSelectedInstanceChanged(UploaderInstanceViewModel? oldValue, UploaderInstanceViewModel? newValue)
        {
            oldValue?.HideConfigView();
            if (Page.SelectedCategory == this)
            {
                newValue?.ShowConfigView();
            }
        }

        [RelayCommand]
        private void AddFromCatalog() => Page.OpenCatalog(this, true);

        [RelayCommand]
        private void SelectProvider() => Page.OpenCatalog(this, false);
    }

    /// <summary>
    /// One destination instance in a category: its identity, status, file types and provider settings view.
    /// </summary>
    public partial class UploaderInstanceViewModel : ViewModelBase
    {
        [ObservableProperty] private bool _hasError;
        [ObservableProperty] private bool _hasWarning;
        [ObservableProperty] private string _statusMessage = string.Empty;
        [ObservableProperty] private IReadOnlyList<string> _statusDetails = [];
        [ObservableProperty] private Control? _configView;

        public UploaderInstanceViewModel(CategoryViewModel category, DestinationInstance instance)
        {
            Category = category;
            Instance = instance;
            FileTypeSelector = new FileTypeSelectorViewModel(this);
        }

        public CategoryViewModel Category { get; }

        public DestinationInstance Instance { get; }

        public FileTypeSelectorViewModel FileTypeSelector { get; }

        private UploaderProviderInfo? Provider => UploadService.Instance.FindProvider(Instance.ProviderName);

        public string DisplayName
        {
            get => Instance.Name;
            set
            {
                if (SetProperty(Instance.Name, value, Instance, (instance, name) => instance.Name = name))
                {
                    UploadService.Instance.Save();
                }
            }
        }

        public string ProviderName => Instance.ProviderName;

        public string InstanceId => Instance.Id.ToString();

        public bool IsDefault => UploadService.Instance.GetDefaultInstance(Category.Category) == Instance;

        public bool CanExportConfig => Provider?.Uploader is IUploaderConfigSettings;

        private CustomUploader? Custom => Provider?.Uploader as CustomUploader;

        public bool IsCustomUploader => Custom != null;

        public string DefinitionBindingDescription => "This destination runs a custom uploader definition (.sxcu). Save Definition writes it, bound to this instance, to its file in the Plugins folder.";

        public string DefinitionFilePath => Custom?.FilePath ?? string.Empty;

        public string DefinitionStatusText => File.Exists(DefinitionFilePath) ? $"Saved in {DefinitionFilePath}" : "The definition file is missing; Save Definition writes it again.";

        public string BoundInstanceIds => string.Join(Environment.NewLine, Custom?.Definition.Binding?.InstanceIds.Select(id => id.ToString()) ?? [InstanceId]);

        public bool CanSaveDefinition => IsCustomUploader;


        public bool SupportsMediaExplorer => Provider?.Uploader is IUploaderMediaBrowser;

        public bool CanBrowseMedia => SupportsMediaExplorer;

        public void Refresh()
        {
            OnPropertyChanged(nameof(IsDefault));
            FileTypeSelector.Refresh();
            var provider = Provider;
            var duplicates = provider == null ? [] : UploadService.Instance.FindDuplicatePluginFiles(provider);
            HasError = provider == null || duplicates.Count > 0;
            HasWarning = !HasError && Instance.SettingsJson == null && provider?.Uploader is IUploaderConfigSettings;
            (StatusMessage, StatusDetails) = provider == null
                ? ($"The uploader '{ProviderName}' is not loaded.", [$"Put its plugin into a folder under {UploadService.Instance.PluginsFolder} and restart ZalviDex."])
                : duplicates.Count > 0
                    ? ($"The '{ProviderName}' plugin is installed more than once; only the first copy is loaded.", duplicates)
                    : HasWarning
                        ? ("This destination keeps no settings of its own yet; it uses the provider's stored settings.", ["Edit the provider settings below to give it its own."])
                        : (string.Empty, []);
        }

        /// <summary>
        /// Gives the provider this instance's settings and shows its settings view; every change made in the view
        /// is stored back into this instance.
        /// </summary>
        public void ShowConfigView()
        {
            if (ConfigView == null && Provider?.Uploader is IUploaderConfigView uploader)
            {
                UploadService.Instance.ImportInstanceSettings(Instance);
                ConfigView = uploader.CreateConfigView();
                if (ConfigView.DataContext is INotifyPropertyChanged settings)
                {
                    settings.PropertyChanged += OnSettingsChanged;
                }
            }
        }

        public void HideConfigView()
        {
            if (ConfigView?.DataContext is INotifyPropertyChanged settings)
            {
                settings.PropertyChanged -= OnSettingsChanged;
            }

            ConfigView = null;
            Refresh();
        }

        private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e) => UploadService.Instance.ExportInstanceSettings(Instance);

        [RelayCommand]
        private void CleanDuplicates()
        {
            foreach (var path in StatusDetails.Where(File.Exists))
            {
                File.Delete(path);
                DebugHelper.WriteLine($"Duplicate plugin file deleted: {path}");
            }

            Refresh();
        }

        [RelayCommand]
        private void OpenProviderFolder() =>
            ShellHelper.OpenFolder(Path.GetDirectoryName(Custom?.FilePath ?? Provider?.Uploader.GetType().Assembly.Location) ?? UploadService.Instance.PluginsFolder);

        [RelayCommand]
        private void SaveDefinition()
        {
            var binding = Custom!.Definition.Binding ??= new CustomUploaderBinding();
            if (!binding.InstanceIds.Contains(Instance.Id))
            {
                binding.InstanceIds.Add(Instance.Id);
            }

            Custom.Save(DefinitionFilePath);
            OnPropertyChanged(nameof(DefinitionStatusText));
            OnPropertyChanged(nameof(BoundInstanceIds));
        }

        [RelayCommand]
        private async Task SaveDefinitionAsNew()
        {
            if (await Category.Page.DialogService.SaveFilePickerAsync("Save as new .sxcu", Path.GetFileName(DefinitionFilePath),
                    new[] { DestinationSettingsViewModel.SxcuFileType }) is { } path)
            {
                Custom!.Save(path);
                DebugHelper.WriteLine($"Custom uploader {ProviderName} saved to {path}");
            }
        }

        [RelayCommand]
        private void OpenMediaExplorer() => ProviderExplorerWindow.Open(Provider!, Instance, App.MainWindow);
    }

    public class DestinationMethodItemViewModel
    {
        public bool IsTest { get; set; }
        public UploadMethod Method { get; set; } = new();
    }
}
