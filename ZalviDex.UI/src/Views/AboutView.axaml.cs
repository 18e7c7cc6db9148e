/*
 * Code-behind for an about page that makes sure it has a view model and opens links in the
 * system's default handler. Each link control carries its URL in its Tag. Clicking one first tries
 * shell execute, then falls back to platform open commands if that throws.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZalviDex.UI.ViewModels;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZalviDex.UI.Views
{
    public partial class AboutView : PageView
    {
        public AboutView()
        {
            InitializeComponent();
            // A view model is created only when none is set yet, so an existing DataContext is
            // kept.
            if (DataContext == null)
            {
                DataContext = new AboutViewModel();
            }
        }

        private void OnLinkClick(object? sender, RoutedEventArgs e)
        {
            // Clicks from controls without a string Tag are ignored.
            if (sender is Control control && control.Tag is string url)
            {
                OpenUrl(url);
            }
        }

        private void OpenUrl(string url)
        {
            try
            {
                // hack for .NET Core on Windows/Mac/Linux
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch
            {
                // If the fallback itself throws, that error is not caught here. On platforms not
                // listed below, nothing opens.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Windows fallback
                    url = url.Replace("&", "^&");
                    // The replace above escapes & as ^& so cmd does not split the URL into
                    // separate commands: "a?x=1&y=2" reaches start as "a?x=1^&y=2".
                    Process.Start(new ProcessStartInfo("cmd", $"/c start {url}") { CreateNoWindow = true });
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    // Linux fallback
                    Process.Start("xdg-open", url);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // Mac fallback
                    Process.Start("open", url);
                }
            }
        }
    }
}
