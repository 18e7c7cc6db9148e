/*
 * Gives view models file pickers, clipboard access and file launching by finding a TopLevel
 * through the desktop lifetime: the first active window, else the main window. Each method returns
 * null or false, or does nothing, when no TopLevel or service is found, so callers must handle a
 * null path. The pickers allow one item and return its local path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace ZalviDex.UI.Services
{
    /// <summary>
    /// Pickers, clipboard and launcher for view models, which have no window of their own at hand.
    /// </summary>
    public interface IDialogService
    {
        Task<string?> OpenFolderPickerAsync(string title);
        Task<string?> OpenFilePickerAsync(string title, IReadOnlyList<FilePickerFileType> fileTypes);
        Task<string?> SaveFilePickerAsync(string title, string suggestedFileName, IReadOnlyList<FilePickerFileType> fileTypes);
        Task<string?> GetClipboardTextAsync();
        Task SetClipboardTextAsync(string text);
        Task SetClipboardImageAsync(Bitmap bitmap);
        Task<bool> LaunchFileAsync(string path);
    }

    /// <summary>
    /// Serves the requests through the active window (the tool the user clicked in), else the main window.
    /// </summary>
    public class DialogService : IDialogService
    {
        public async Task<string?> OpenFolderPickerAsync(string title)
        {
            var provider = GetTopLevel()?.StorageProvider;
            if (provider == null)
            {
                return null;
            }
            var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
            // A cancelled picker gives an empty list, and TryGetLocalPath can also give null for
            // an item with no local path.
            return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        }

        public async Task<string?> OpenFilePickerAsync(string title, IReadOnlyList<FilePickerFileType> fileTypes)
        {
            var provider = GetTopLevel()?.StorageProvider;
            if (provider == null)
            {
                return null;
            }
            var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = title, AllowMultiple = false, FileTypeFilter = fileTypes });
            return files.Count > 0 ? files[0].TryGetLocalPath() : null;
        }

        public async Task<string?> SaveFilePickerAsync(string title, string suggestedFileName, IReadOnlyList<FilePickerFileType> fileTypes)
        {
            var provider = GetTopLevel()?.StorageProvider;
            if (provider == null)
            {
                return null;
            }
            // DefaultExtension comes from the suggested name, so "shot.png" gives ".png". A name
            // without an extension gives an empty string.
            var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = title,
                SuggestedFileName = suggestedFileName,
                DefaultExtension = Path.GetExtension(suggestedFileName),
                FileTypeChoices = fileTypes
            });
            // A cancelled save dialog gives a null file.
            return file?.TryGetLocalPath();
        }

        public async Task<string?> GetClipboardTextAsync()
        {
            var clipboard = GetTopLevel()?.Clipboard;
            return clipboard == null ? null : await clipboard.TryGetTextAsync();
        }

        /// <summary>
        /// Without a clipboard, the text is dropped and the caller gets no sign of it.
        /// </summary>
        public async Task SetClipboardTextAsync(string text)
        {
            if (GetTopLevel()?.Clipboard is { } clipboard)
            {
                await clipboard.SetTextAsync(text);
            }
        }

        public async Task SetClipboardImageAsync(Bitmap bitmap)
        {
            if (GetTopLevel()?.Clipboard is { } clipboard)
            {
                await clipboard.SetBitmapAsync(bitmap);
            }
        }

        public async Task<bool> LaunchFileAsync(string path)
        {
            var launcher = GetTopLevel()?.Launcher;
            // Returns false without a launcher; otherwise it returns the launcher's own result.
            return launcher != null && await launcher.LaunchFileInfoAsync(new FileInfo(path));
        }

        private static TopLevel? GetTopLevel()
        {
            var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            // Windows is searched in list order, so with several active windows the first one
            // wins. Outside a classic desktop lifetime, both parts are null.
            return lifetime?.Windows.FirstOrDefault(window => window.IsActive) ?? lifetime?.MainWindow;
        }
    }
}
