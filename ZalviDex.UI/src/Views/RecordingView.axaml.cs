/*
 * Code-behind for a recording page that gets its view model from the shared UI factory and opens a
 * modal dialog for editing the FFmpeg options held in the settings.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalviDex.Core;
using ZalviDex.UI.Services;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views;

public partial class RecordingView : PageView
{
    private readonly RecordingViewModel _viewModel;

    public RecordingView()
    {
        InitializeComponent();
        _viewModel = UiViewModelFactoryAccessor.GetRequired().CreateRecordingViewModel();
        DataContext = _viewModel;
    }

    /// <summary>
    /// The options are the program's; closing the window saves them with the settings.
    /// </summary>
    private async void FFmpegOptions_Click(object? sender, RoutedEventArgs e)
    {
        var window = new FFmpegOptionsWindow { DataContext = new FFmpegOptionsViewModel(SettingsManager.Settings.FFmpegOptions) };
        // Awaiting the dialog delays saving until it closes, so the save includes the edits made
        // in it.
        await window.ShowDialog((Window)TopLevel.GetTopLevel(this)!);
        SettingsManager.SaveSettings();
        // Lets the page show the options as saved.
        _viewModel.Refresh();
    }
}
