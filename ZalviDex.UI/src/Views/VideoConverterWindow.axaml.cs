/*
 * Hosts the video converter view model and answers its file and folder picker requests with the
 * platform storage dialogs, passing the chosen local path back to the view model. Initialize must
 * be called after construction to set the data context and subscribe to both requests; closing the
 * window unsubscribes and clears the reference.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views;

/// <summary>
/// Video converter window implementing Fluent 2 design.
/// Single-panel layout for converting video files.
/// </summary>
public partial class VideoConverterWindow : SurfaceWindow
{
    private VideoConverterViewModel? _viewModel;

    public VideoConverterWindow()
    {
        InitializeComponent();
    }

    public VideoConverterViewModel? ViewModel => _viewModel;

    /// <summary>
    /// Each call adds handlers without removing earlier ones, so calling it twice for the same view
    /// model opens each picker twice per request.
    /// </summary>
    public void Initialize(VideoConverterViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;

        viewModel.FilePickerRequested += OnFilePickerRequested;
        viewModel.FolderPickerRequested += OnFolderPickerRequested;
    }

    private async void OnFilePickerRequested(object? sender, System.EventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select video file",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Video files")
                {
                    Patterns = new[] { "*.mp4", "*.mkv", "*.avi", "*.webm", "*.mov", "*.wmv", "*.flv", "*.gif" }
                },
                FilePickerFileTypes.All
            }
        });

        // The null check follows the await because closing the window during the dialog clears the
        // view model; an empty list means nothing was chosen.
        if (_viewModel != null && files.Count > 0)
        {
            var path = files[0].TryGetLocalPath();
            // TryGetLocalPath returns null for items without a file-system path, so such
            // selections are ignored.
            if (!string.IsNullOrEmpty(path))
            {
                _viewModel.SetInputFile(path);
            }
        }
    }

    private async void OnFolderPickerRequested(object? sender, System.EventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select output folder",
            AllowMultiple = false
        });

        if (_viewModel != null && folders.Count > 0)
        {
            var path = folders[0].TryGetLocalPath();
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

        // Unsubscribing keeps the view model from holding this window alive or calling into it
        // after close.
        if (_viewModel != null)
        {
            _viewModel.FilePickerRequested -= OnFilePickerRequested;
            _viewModel.FolderPickerRequested -= OnFolderPickerRequested;
            _viewModel = null;
        }
    }
}
