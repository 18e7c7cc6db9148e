/*
 * Connects a WatchFolderEditViewModel to this dialog: when it becomes the DataContext, it gets a
 * callback to close the window with a result and a callback that opens the platform folder picker
 * and returns the chosen local path or null.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views
{
    public partial class WatchFolderDialog : SurfaceWindow
    {
        public WatchFolderDialog()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object? sender, System.EventArgs e)
        {
            if (DataContext is WatchFolderEditViewModel vm)
            {
                vm.CloseRequested = result => Close(result);
                vm.BrowseFolderRequester = BrowseFolderAsync;
            }
        }

        private async Task<string?> BrowseFolderAsync()
        {
            var topLevel = GetTopLevel(this);
            // Without a top level or storage provider, the browse yields null as if cancelled.
            if (topLevel?.StorageProvider == null) return null;

            var storageProvider = topLevel.StorageProvider;

            var options = new FolderPickerOpenOptions
            {
                Title = "Select Watch Folder",
                AllowMultiple = false
            };

            var result = await storageProvider.OpenFolderPickerAsync(options);
            // A cancelled picker gives an empty list, so the result is null.
            return result.Count > 0 ? result[0].TryGetLocalPath() : null;
        }
    }
}
