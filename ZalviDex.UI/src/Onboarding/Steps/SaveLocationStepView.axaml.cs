/*
 * Avalonia view for the save-location onboarding step; once loaded, it gives its view model a
 * callback that opens a single-folder picker and returns the chosen folder's local path, or null.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using ZalviDex.UI.Onboarding.ViewModels.Steps;

namespace ZalviDex.UI.Onboarding.Steps;

public partial class SaveLocationStepView : UserControl
{
    public SaveLocationStepView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Only sets the callback when none exists, so a later Loaded keeps the existing one; if
        // DataContext is not this view model yet, nothing is set.
        if (DataContext is SaveLocationStepViewModel vm && vm.BrowseFolderCallback == null)
        {
            vm.BrowseFolderCallback = async () =>
            {
                var topLevel = TopLevel.GetTopLevel(this);
                if (topLevel?.StorageProvider == null) return null;

                var options = new FolderPickerOpenOptions
                {
                    Title = "Select Screenshots Folder",
                    AllowMultiple = false
                };

                var result = await topLevel.StorageProvider.OpenFolderPickerAsync(options);
                // An empty result, such as after cancelling, gives null, as can a folder without a
                // local path.
                return result.Count > 0 ? result[0].TryGetLocalPath() : null;
            };
        }
    }
}
