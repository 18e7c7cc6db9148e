/*
 * Hosts a download-progress view model. The constructor that takes an update checker sets the view
 * model as the data context and wires its close callback. Opening the window starts the download,
 * and closing the window disposes the view model.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;
using ZalviDex.Common;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views
{
    /// <summary>
    /// Window that displays download progress for application updates.
    /// </summary>
    public partial class DownloaderWindow : SurfaceWindow
    {
        /// <summary>
        /// Null when the parameterless constructor is used, in which case OnOpened starts nothing
        /// and OnClosed disposes nothing.
        /// </summary>
        private DownloaderWindowViewModel? _viewModel;

        public DownloaderWindow()
        {
            InitializeComponent();
        }

        public DownloaderWindow(UpdateChecker updateChecker) : this()
        {
            _viewModel = new DownloaderWindowViewModel(updateChecker);
            DataContext = _viewModel;

            _viewModel.RequestClose = result =>
            {
                // Posting to the UI thread lets the view model request closing from any thread; a
                // null result closes with false.
                Dispatcher.UIThread.Post(() =>
                {
                    Close(result ?? false);
                });
            };
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        protected override async void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            if (_viewModel != null)
            {
                // The download begins only once the window has been shown.
                await _viewModel.StartDownloadAsync();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _viewModel?.Dispose();
        }
    }
}
