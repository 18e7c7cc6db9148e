using ZalviDex.Core;

namespace ZalviDex.RegionCapture
{
    /// <summary>
    /// The running region selector's capture sound; it starts from the saved setting and follows the settings page.
    /// </summary>
    public sealed class RegionSelectCaptureSoundService
    {
        public static RegionSelectCaptureSoundService Instance { get; } = new();

        public bool MacOSPlayCaptureSound { get; set; } = SettingsManager.Settings.MacOSPlayCaptureSound;
    }
}
