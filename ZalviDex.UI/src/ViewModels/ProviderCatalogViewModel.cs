/*
 * Lists the loaded upload providers that support one category and adds a destination instance for
 * the provider the user picks. The constructor keeps only providers whose categories include this
 * category. It wraps each one in a ProviderViewModel, which builds the provider's description,
 * sign-in note and category list. Selecting a provider moves the IsSelected mark to it. The add
 * command creates one or more instances through UploadService, reloads the category with the new
 * instance and raises RequestClose; Cancel raises RequestClose alone.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Core.Uploaders;
using ZalviDex.Uploaders.PluginSdk;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// The loaded providers that serve a category; adding creates an instance there, or in every category the
    /// provider supports.
    /// </summary>
    public partial class ProviderCatalogViewModel : ViewModelBase
    {
        private readonly CategoryViewModel _category;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowAddToAllCategories), nameof(SupportedCategoriesText))]
        private ProviderViewModel? _selectedProvider;

        [ObservableProperty] private bool _addToAllCategories;

        public ProviderCatalogViewModel(CategoryViewModel category)
        {
            _category = category;
            // The list is filtered once, here, into a fixed list; a provider loaded later appears
            // only in a newly made catalog.
            Providers = UploadService.Instance.Providers.Where(provider => UploadService.GetCategories(provider).Contains(category.Category))
                .Select(provider => new ProviderViewModel(provider)).ToList();
        }

        public event Action? RequestClose;

        public string CategoryName => _category.Name;

        public string Category => CategoryName;

        public IReadOnlyList<ProviderViewModel> Providers { get; }

        public IReadOnlyList<ProviderViewModel> AvailableProviders => Providers;

        public bool ShowAddToAllCategories => SelectedProvider?.Categories.Count > 1;

        public string SupportedCategoriesText => string.Join(", ", SelectedProvider?.Categories ?? Array.Empty<UploaderCategory>());

        public IRelayCommand AddAndCloseCommand => AddSelectedCommand;

        /// <summary>
        /// Clears the mark on the previous provider and sets it on the new one, so at most one list
        /// item shows as selected.
        /// </summary>
        partial void OnSelectedProviderChanged(ProviderViewModel? oldValue, ProviderViewModel? newValue)
        {
            if (oldValue != null)
            {
                oldValue.IsSelected = false;
            }

            if (newValue != null)
            {
                newValue.IsSelected = true;
            }
        }

        [RelayCommand]
        private void AddSelected()
        {
            if (SelectedProvider is not { } provider)
            {
                return;
            }

            DestinationInstance? added = null;
            // With AddToAllCategories set, one instance is made for each category the provider
            // supports; otherwise one is made only in this page's category.
            foreach (var category in AddToAllCategories ? provider.Categories : new[] { _category.Category })
            {
                var instance = UploadService.Instance.AddInstance(provider.Name, category, provider.Name);
                // Keeps the instance made for this page's category, which Reload receives. The
                // constructor's filter means the provider supports this category, so this is set
                // in either mode.
                added = category == _category.Category ? instance : added;
            }

            _category.Reload(added);
            RequestClose?.Invoke();
        }

        [RelayCommand]
        private void Cancel() => RequestClose?.Invoke();
    }

    public partial class ProviderViewModel : ViewModelBase
    {
        [ObservableProperty] private bool _isSelected;

        public ProviderViewModel(UploaderProviderInfo provider)
        {
            var attribute = provider.Attribute;
            Name = provider.Name;
            Categories = UploadService.GetCategories(provider);
            // The plugin name falls back to the provider name, and the accepted formats fall back
            // to the category. For example, formats png and jpg give "Name. Accepts: png, jpg."
            Description = $"{(attribute.PluginName.Length > 0 ? attribute.PluginName : Name)}. Accepts: "
                + (attribute.FileFormats.Length > 0 ? string.Join(", ", attribute.FileFormats) : attribute.Category.ToString()) + ".";
            // Notes stays null when the attribute names no sign-in type.
            Notes = attribute.AuthType.Length > 0 ? $"Sign-in: {attribute.AuthType} ({attribute.AuthInfoUrl})" : null;
        }

        public string Name { get; }
        public string Description { get; }
        public string? Notes { get; }
        public IReadOnlyList<UploaderCategory> Categories { get; }
    }
}
