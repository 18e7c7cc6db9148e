using System.Drawing;
using System.Threading.Tasks;

namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Abstraction for platform-specific scrolling operations used during scrolling capture.
    /// </summary>
    public interface IScrollingCaptureService
    {
        /// <summary>
        /// Whether scrolling capture is supported on this platform.
        /// </summary>
        bool IsSupported { get; }

        /// <summary>
        /// Scrolls the specified window using the selected method.
        /// </summary>
        Task ScrollWindowAsync(nint windowHandle, ScrollMethod method, int amount, Point? targetPoint = null);

        /// <summary>
        /// Scrolls the window to the top.
        /// </summary>
        Task ScrollToTopAsync(nint windowHandle, Point? targetPoint = null);

        /// <summary>
        /// Gets scroll bar information for the specified window.
        /// </summary>
        ScrollBarInfo GetScrollBarInfo(nint windowHandle);
    }
}
