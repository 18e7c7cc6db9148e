using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia;
using Avalonia.Markup.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views
{
    public partial class FFmpegOptionsWindow : SurfaceWindow
    {
        public FFmpegOptionsWindow()
        {
            // Loads the window's XAML markup, so the named controls and click handlers are wired
            // up before the window is shown.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void Close_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void BrowseFFmpeg_Click(object? sender, RoutedEventArgs e)
        {
            // Without a top level that offers a storage provider, the file picker cannot be
            // opened, so the click does nothing.
            var top = TopLevel.GetTopLevel(this);
            var storageProvider = top?.StorageProvider;
            if (storageProvider == null)
            {
                return;
            }

            var options = new FilePickerOpenOptions
            {
                Title = "Select FFmpeg executable",
                AllowMultiple = false,
                FileTypeFilter = new List<FilePickerFileType>
                {
                    new FilePickerFileType("FFmpeg")
                    {
                        // Matches a bare "ffmpeg" name as well as any ".exe"; the "All files"
                        // entry lets other names be picked.
                        Patterns = new[] { "ffmpeg", "ffmpeg.exe", "*.exe" }
                    },
                    new FilePickerFileType("All files")
                    {
                        Patterns = new[] { "*" }
                    }
                }
            };

            var files = await storageProvider.OpenFilePickerAsync(options);
            // Cancelling the picker yields no files, and a file without a local path gives null,
            // so both cases leave the settings unchanged.
            var path = files?.FirstOrDefault()?.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(path) && DataContext is FFmpegOptionsViewModel vm)
            {
                // The override flag is set along with the path, and only when the path is
                // non-blank and the DataContext is an FFmpegOptionsViewModel.
                vm.OverrideCLIPath = true;
                vm.CLIPath = path;
            }
        }
    }
}
