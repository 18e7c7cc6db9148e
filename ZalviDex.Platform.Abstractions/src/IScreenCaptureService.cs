using SkiaSharp;
using System.Threading.Tasks;

namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Abstraction for platform-specific screen capture operations.
    /// </summary>
    public interface IScreenCaptureService
    {
        /// <summary>
        /// Selects a region on the screen interactively.
        /// </summary>
        Task<SKRectI> SelectRegionAsync(CaptureOptions options = null);

        /// <summary>
        /// Captures a region interactively or using the last region.
        /// </summary>
        Task<SKBitmap> CaptureRegionAsync(CaptureOptions options = null);

        /// <summary>
        /// Captures a specific rectangular region that has already been determined.
        /// Used for last-region capture and overlay-driven captures.
        /// </summary>
        Task<SKBitmap> CaptureRectAsync(SKRect rect, CaptureOptions options = null);

        /// <summary>
        /// Captures the full screen (all monitors if requested).
        /// </summary>
        Task<SKBitmap> CaptureFullScreenAsync(CaptureOptions options = null);

        /// <summary>
        /// Captures the currently active window.
        /// </summary>
        /// <param name="windowService">Window service for foreground window lookup</param>
        /// <param name="options">Capture options</param>
        Task<SKBitmap> CaptureActiveWindowAsync(IWindowService windowService, CaptureOptions options = null);

        /// <summary>
        /// Captures a specific window by handle.
        /// </summary>
        /// <param name="windowHandle">Window handle from window service</param>
        /// <param name="windowService">Window service for bounds and validation</param>
        /// <param name="options">Capture options</param>
        Task<SKBitmap> CaptureWindowAsync(nint windowHandle, IWindowService windowService, CaptureOptions options = null);

        /// <summary>
        /// Captures the current cursor.
        /// </summary>
        Task<CursorInfo> CaptureCursorAsync();
    }
}
