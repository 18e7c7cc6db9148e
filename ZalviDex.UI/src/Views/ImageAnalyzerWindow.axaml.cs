/*
 * Hosts an image analyzer view model. Initialize binds it as the data context and subscribes to
 * its file-picker requests. Each request opens a single-file picker and passes the chosen local
 * path to SetInputFile. Closing the window unsubscribes and drops the view model.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using UIViewModels = ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views
{
    /// <summary>
    /// VelveVik-style Image Analyzer window with metadata properties display.
    /// </summary>
    public partial class ImageAnalyzerWindow : SurfaceWindow
    {
        /// <summary>
        /// Null until Initialize runs, and null again after closing, so every use checks it first.
        /// </summary>
        private UIViewModels.ImageAnalyzerViewModel? _viewModel;

        public ImageAnalyzerWindow()
        {
            InitializeComponent();
        }

        public UIViewModels.ImageAnalyzerViewModel? ViewModel => _viewModel;

        /// <summary>
        /// Call once after construction; without it, bindings and file picking stay inactive.
        /// </summary>
        public void Initialize(UIViewModels.ImageAnalyzerViewModel viewModel)
        {
            _viewModel = viewModel;
            DataContext = viewModel;

            viewModel.FilePickerRequested += OnFilePickerRequested;
        }

        private async void OnFilePickerRequested(object? sender, EventArgs e)
        {
            var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select image to analyze",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Image files")
                    {
                        Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.webp", "*.tiff" }
                    },
                    Avalonia.Platform.Storage.FilePickerFileTypes.All
                }
            });

            // An empty list means the picker was cancelled. The field is rechecked because the
            // window may have closed while the picker was open.
            if (_viewModel != null && files.Count > 0)
            {
                // Items with no local file path yield null or empty, so nothing is set.
                var path = files[0].TryGetLocalPath();
                if (!string.IsNullOrEmpty(path))
                {
                    _viewModel.SetInputFile(path);
                }
            }
        }

        private void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            base.OnClosing(e);

            if (_viewModel != null)
            {
                // Unsubscribing stops the view model from calling back into a closed window or
                // keeping it alive.
                _viewModel.FilePickerRequested -= OnFilePickerRequested;
                _viewModel = null;
            }
        }
    }
}
