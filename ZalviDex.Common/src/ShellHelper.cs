using System.Diagnostics;

namespace ZalviDex.Common
{
    /// <summary>
    /// Hands folders, files and URLs to the operating system's handler (its file manager, viewer or browser).
    /// </summary>
    public static class ShellHelper
    {
        /// <summary>
        /// Creates the folder when it is missing, then opens it with the desktop's handler.
        /// </summary>
        public static void OpenFolder(string folderPath)
        {
            Directory.CreateDirectory(folderPath);
            Open(folderPath);
        }

        public static void Open(string path)
        {
            var startInfo = OperatingSystem.IsWindows()
                ? new ProcessStartInfo(path) { UseShellExecute = true }
                : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", path) { UseShellExecute = false };
            DebugHelper.WriteLine($"Opening: {path}");
            try
            {
                Process.Start(startInfo)?.Dispose();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                DebugHelper.WriteException(ex, $"Could not open {path}");
            }
        }
    }
}
