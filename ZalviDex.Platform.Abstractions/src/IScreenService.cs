using System.Drawing;

namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Service for querying screen/monitor information and capabilities.
    /// </summary>
    public interface IScreenService
    {
        /// <summary>
        /// Whether region capture layout should use per-screen scaling.
        /// </summary>
        bool UsePerScreenScalingForRegionCaptureLayout { get; }

        /// <summary>
        /// Whether region capture falls back to the window position.
        /// </summary>
        bool UseWindowPositionForRegionCaptureFallback { get; }

        /// <summary>
        /// Whether region capture works in logical coordinates.
        /// </summary>
        bool UseLogicalCoordinatesForRegionCapture { get; }

        /// <summary>
        /// Gets the bounds of the virtual screen (all monitors combined).
        /// </summary>
        Rectangle GetVirtualScreenBounds();

        /// <summary>
        /// Gets the working area (excluding taskbars) of the primary screen.
        /// </summary>
        Rectangle GetWorkingArea();

        /// <summary>
        /// Gets the bounds of the currently active screen based on foreground window or cursor position.
        /// </summary>
        Rectangle GetActiveScreenBounds();

        /// <summary>
        /// Gets the working area of the currently active screen.
        /// </summary>
        Rectangle GetActiveScreenWorkingArea();

        /// <summary>
        /// Gets the bounds of the primary screen.
        /// </summary>
        Rectangle GetPrimaryScreenBounds();

        /// <summary>
        /// Gets the working area of the primary screen.
        /// </summary>
        Rectangle GetPrimaryScreenWorkingArea();

        /// <summary>
        /// Gets information about all available screens/monitors.
        /// </summary>
        ScreenInfo[] GetAllScreens();

        /// <summary>
        /// Gets the screen information for a specific point.
        /// </summary>
        ScreenInfo GetScreenFromPoint(Point point);

        /// <summary>
        /// Gets the screen information for a rectangle (returns screen with most overlap).
        /// </summary>
        ScreenInfo GetScreenFromRectangle(Rectangle rectangle);
    }
}
