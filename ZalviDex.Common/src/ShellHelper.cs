using System.Diagnostics;

namespace ZalviDex.Common
{
    /// <summary>
    /// Hands folders to the operating system's file manager and URLs to its browser.
    /// </summary>
    public static class ShellHelper
    {
        /// <summary>
        /// Creates the folder when it is missing, then opens it with the desktop's handler.
        /// </summary>
        public static void OpenFolder(string folderPath)
        {
            Directory.CreateDirectory(folderPath);
            var startInfo = OperatingSystem.IsWindows()
                ? new ProcessStartInfo(folderPath) { UseShellExecute = true }
                : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", folderPath) { UseShellExecute = false };
            DebugHelper.WriteLine($"Opening folder: {folderPath}");
            try
            {
                Process.Start(startInfo)?.Dispose();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                DebugHelper.WriteException(ex, $"Could not open folder {folderPath}");
            }
        }

        public static void OpenUrl(string url)
        {
            DebugHelper.WriteLine($"Opening URL: {url}");
            try
            {
                Process.Start(OperatingSystem.IsWindows() ? new ProcessStartInfo(url) { UseShellExecute = true } : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", url))?.Dispose();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                DebugHelper.WriteException(ex, $"Could not open URL {url}");
            }
        }
    }
}
