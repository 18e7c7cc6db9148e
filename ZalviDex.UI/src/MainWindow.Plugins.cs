/*
 * Adds the plugin installer and media explorer commands. After an install, new uploader providers
 * that offer a settings view get their own settings button. The explorer opens for the default
 * image destination, and any failure is written to the upload result text created by
 * AddUploaderCommands.
 */
using Avalonia.Controls;
using ZalviDex.Core.Uploaders;
using ZalviDex.UI.Views;
using ZalviDex.Uploaders.PluginSdk;
using ZalviDex.Uploaders.PluginSdk.Platform;

namespace ZalviDex.UI
{
    /// <summary>
    /// The plugin installer and the media explorer of the default image destination.
    /// </summary>
    public partial class MainWindow
    {
        private void AddPluginCommands()
        {
            // The providers are copied to a list before installing, so the later Except can find
            // which ones the install added.
            AddCommand("Install plugin...", async () =>
            {
                var known = UploadService.Instance.Providers.ToList();
                await PluginInstallerDialog.ShowAsync(this, UploadService.Instance.PluginsFolder);
                // Only providers added by this install that implement IUploaderConfigView get a
                // button, and it goes at the end of the command panel.
                foreach (var provider in UploadService.Instance.Providers.Except(known).Where(provider => provider.Uploader is IUploaderConfigView))
                {
                    AddCommand($"{provider.Name} settings...", () => OpenUploaderSettings(provider));
                }
            });
            AddCommand("Media explorer...", () =>
            {
                // Fails when there is no default image destination, when its provider can't be
                // found, or when Open returns null; each case shows the same message.
                var instance = UploadService.Instance.GetDefaultInstance(UploaderCategory.Image);
                var provider = instance == null ? null : UploadService.Instance.FindProvider(instance.ProviderName);
                if (provider == null || ProviderExplorerWindow.Open(provider, instance, this) == null)
                {
                    // This relies on _uploadResultText, which AddUploaderCommands creates earlier
                    // in the constructor.
                    _uploadResultText!.Text = "The default image destination has no media explorer.";
                }

                return Task.CompletedTask;
            });
        }
    }
}
