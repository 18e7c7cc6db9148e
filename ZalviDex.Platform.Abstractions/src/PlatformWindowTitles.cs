/*
 * Holds the region capture overlay's window title as a compile-time constant.
 */
namespace ZalviDex.Platform.Abstractions
{
    public static class PlatformWindowTitles
    {
        public const string RegionCaptureOverlay = "ZalviDex Region Capture Overlay";
    }
}
