/*
 * Hosts an image-splitting view model and answers its requests for native file and folder pickers.
 * Initialize sets the data context and subscribes to both picker events. Each handler then shows a
 * single-selection dialog and writes any returned local path into the view model. Closing
 * unsubscribes and drops the reference, so pickers reach the view model only between Initialize
 * and close.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views;

public partial class ImageSplitterWindow : SurfaceWindow
{
    private ImageSplitterViewModel? _viewModel;

    public ImageSplitterWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Gets the view model for this window.
    /// </summary>
    public ImageSplitterViewModel? ViewModel => _viewModel;

    /// <summary>
    /// Initializes the window with a view model.
    /// </summary>
    public void Initialize(ImageSplitterViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;

        // Wire up picker events
        viewModel.FilePickerRequested += OnFilePickerRequested;
        viewModel.FolderPickerRequested += OnFolderPickerRequested;
    }

    private async void OnFilePickerRequested(object? sender, EventArgs e)
    {
        var result = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select image to split",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Image files")
                {
                    // The All filter listed next still lets the user pick files outside these
                    // patterns.
                    Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.webp", "*.tiff" }
                },
                FilePickerFileTypes.All
            }
        });

        if (_viewModel != null && result.Count > 0)
        {
            // TryGetLocalPath yields null for items without a filesystem path; such picks are
            // ignored rather than passed on.
            var path = result[0].TryGetLocalPath();
            if (!string.IsNullOrEmpty(path))
            {
                _viewModel.SetInputFile(path);
            }
        }
    }

    private async void OnFolderPickerRequested(object? sender, EventArgs e)
    {
        var result = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select output folder",
            AllowMultiple = false
        });

        // The view model is re-checked after the await because OnClosing may have cleared it while
        // the dialog was open.
        if (_viewModel != null && result.Count > 0)
        {
            var path = result[0].TryGetLocalPath();
            if (!string.IsNullOrEmpty(path))
            {
                _viewModel.OutputFolder = path;
            }
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);

        // Cleanup event subscriptions
        if (_viewModel != null)
        {
            _viewModel.FilePickerRequested -= OnFilePickerRequested;
            _viewModel.FolderPickerRequested -= OnFolderPickerRequested;
            // Clearing the reference makes any picker still awaiting skip its update.
            _viewModel = null;
        }
    }
}
