/*
 * Each time the DataContext becomes a SettingsViewModel, subscribes to its navigation changes and
 * gives it import and export pickers backed by the window's storage provider.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views
{
    /// <summary>
    /// Shows the selected category's section in the content area (the placeholder while none is selected) and
    /// gives the view model its file pickers.
    /// </summary>
    public partial class SettingsView
    {
        private static readonly FilePickerFileType JsonFileType = new("Settings JSON") { Patterns = ["*.json"] };
        private object? _placeholder;

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            if (DataContext is not SettingsViewModel viewModel) return;
            var content = this.FindControl<ScrollViewer>("SettingsContentScrollViewer")!;
            // Captured only once, so the content first found in the scroll viewer stays the
            // placeholder after a section view replaces it.
            _placeholder ??= content.Content;
            viewModel.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(SettingsViewModel.SelectedNavigationItem))
                {
                    // A new view is created on every selection; clearing the selection brings the
                    // placeholder back.
                    content.Content = viewModel.SelectedNavigationItem?.CreateView() ?? _placeholder;
                }
            };
            viewModel.PickImportFile = async () =>
            {
                var files = await TopLevel.GetTopLevel(this)!.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Import settings",
                    FileTypeFilter = [JsonFileType],
                });
                // The first chosen file's local path, or null when the picker is cancelled or the
                // file has no local path.
                return files.Count > 0 ? files[0].TryGetLocalPath() : null;
            };
            viewModel.PickExportFile = async () =>
            {
                var file = await TopLevel.GetTopLevel(this)!.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Export settings",
                    SuggestedFileName = "ZalviDex-Settings.json",
                    DefaultExtension = "json",
                    FileTypeChoices = [JsonFileType],
                });
                // Null when the dialog is cancelled or the target has no local path.
                return file?.TryGetLocalPath();
            };
        }
    }
}
