using System.ComponentModel;

namespace ZalviDex.RegionCapture.ScreenRecording
{
    /// <summary>
    /// Which backend records the screen on Linux; Automatic picks by session type.
    /// </summary>
    public enum LinuxRecordingBackendPreference
    {
        [Description("Automatic (recommended)")]
        Automatic,
        [Description("FFmpeg x11grab (X11)")]
        FFmpegX11Grab,
        [Description("XDG portal screencast (PipeWire)")]
        XdgPortalScreenCast
    }

    public static class VelveVikRecordingController
    {
        /// <summary>
        /// The recording backends offered on Linux, Automatic first.
        /// </summary>
        public static LinuxRecordingBackendPreference[] LinuxBackendPreferences { get; } =
            Enum.GetValues<LinuxRecordingBackendPreference>();
    }
}
