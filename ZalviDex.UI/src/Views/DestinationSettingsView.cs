using ZalviDex.Uploaders;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ZalviDex.UI.Controls;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views;

public partial class DestinationSettingsView : PageView
{
    public DestinationSettingsView()
    {
        InitializeComponent();
    }

    private void OnCopy(object? sender, RoutedEventArgs e)
    {
    }

    private void OnPasteList(object? sender, RoutedEventArgs e)
    {
        // Default to Image type if selector is missing or default
        var fileType =  ZalviDex.Uploaders.GenericFileType.Image;
        if (FileTypeSelector != null)
        {
            fileType = FileTypeSelector.SelectedFileType;
        }

        // Clicks are ignored unless DataContext is the settings view model.
        if (DataContext is DestinationSettingsViewModel vm)
        {
            vm.ShowPasteListFlyoutCommand.Execute(fileType);
        }
    }

    private void OnAddTestRunRow(object? sender, RoutedEventArgs e)
    {
        if (DataContext is DestinationSettingsViewModel vm)
        {
            // Falls back to Image when the selector is absent, matching the paste handler.
            var fileType = GenericFileType.Image;
            if (FileTypeSelector != null)
            {
                fileType = FileTypeSelector.SelectedFileType;
            }

            // Test rows always target the "Generic" destination for the chosen file type.
            var method = new DestinationMethodItemViewModel
            {
                IsTest = true,
                Method = new UploadMethod
                {
                    FileType = fileType,
                    Destination = "Generic"
                }
            };

            // The refresh below runs after Add so it sees the new test row.
            vm.TestMethods.Add(method);
            vm.UpdateFileTypeOptions(); // Update filtered list
        }
    }
}
