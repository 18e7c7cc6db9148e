/*
 * Adds the upload command, its result text, and a settings button for each loaded uploader
 * provider that offers a config view. Uploads take one picked file and show the URL on success or
 * the response otherwise. OpenUploaderSettings imports the destination's settings before building
 * the provider's view, exports them when the window starts closing and imports them again once it
 * has closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ZalviDex.Core.Uploaders;
using ZalviDex.Uploaders.PluginSdk.Platform;

namespace ZalviDex.UI
{
    /// <summary>
    /// The main window's upload command and one settings entry per loaded uploader plugin.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Created here and shared with the plugin and Send to commands, which write to it through
        /// the null-forgiving operator.
        /// </summary>
        private SelectableTextBlock? _uploadResultText;

        private void AddUploaderCommands()
        {
            AddCommand("Upload file...", UploadFileAsync);
            _uploadResultText = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 0) };
            CommandPanel.Children.Add(_uploadResultText);
            // Only providers whose uploader implements IUploaderConfigView get a button, which
            // makes the cast in OpenUploaderSettings hold.
            foreach (var provider in UploadService.Instance.Providers.Where(provider => provider.Uploader is IUploaderConfigView))
            {
                AddCommand($"{provider.Name} settings...", () => OpenUploaderSettings(provider));
            }
        }

        private async Task UploadFileAsync()
        {
            // A cancelled picker or a file without a local path ends the command and leaves the
            // old text.
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Upload file" });
            var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
            if (path == null)
            {
                return;
            }

            _uploadResultText!.Text = $"Uploading {Path.GetFileName(path)}...";
            var result = await UploadService.Instance.UploadFileAsync(path);
            // This replaces the "Uploading" text, unlike the Send to uploads, which append lines.
            _uploadResultText.Text = result.IsSuccess ? result.URL : result.Response;
        }

        /// <summary>
        /// Opens a window with the provider's settings view, filled with its destination's settings;
        /// closing it stores them back into the destination and the plugin's settings.
        /// </summary>
        private Task OpenUploaderSettings(UploaderProviderInfo provider)
        {
            // A destination is created for the provider when none exists yet, so the view always
            // has one to fill.
            var instance = UploadService.Instance.GetOrAddInstance(provider);
            // The import runs before CreateConfigView, so the view is built from the stored
            // settings.
            UploadService.Instance.ImportInstanceSettings(instance);
            var window = new Window
            {
                Title = $"{provider.Name} settings",
                Width = 1000,
                Height = 760,
                Content = new ScrollViewer { Content = ((IUploaderConfigView)provider.Uploader).CreateConfigView() }
            };
            // The export runs on Closing, while the view still exists; the import on Closed comes
            // after it.
            window.Closing += (_, _) => UploadService.Instance.ExportInstanceSettings(instance);
            window.Closed += (_, _) => UploadService.Instance.ImportInstanceSettings(instance);
            window.Show(this);
            // The window is not modal, so the task is already complete when the window appears.
            return Task.CompletedTask;
        }
    }
}
