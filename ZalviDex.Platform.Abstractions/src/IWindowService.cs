using System.Drawing;

namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Service for querying and manipulating windows.
    /// </summary>
    public interface IWindowService
    {
        /// <summary>
        /// Gets the foreground window handle.
        /// </summary>
        nint GetForegroundWindow();

        /// <summary>
        /// Sets the foreground window.
        /// </summary>
        bool SetForegroundWindow(nint handle);

        /// <summary>
        /// Gets the window title.
        /// </summary>
        string GetWindowText(nint handle);

        /// <summary>
        /// Gets the window class name.
        /// </summary>
        string GetWindowClassName(nint handle);

        /// <summary>
        /// Gets the window bounds (includes borders and shadow).
        /// </summary>
        Rectangle GetWindowBounds(nint handle);

        /// <summary>
        /// Gets the client area bounds.
        /// </summary>
        Rectangle GetWindowClientBounds(nint handle);

        /// <summary>
        /// Checks if window is visible.
        /// </summary>
        bool IsWindowVisible(nint handle);

        /// <summary>
        /// Checks if window is maximized.
        /// </summary>
        bool IsWindowMaximized(nint handle);

        /// <summary>
        /// Checks if window is minimized.
        /// </summary>
        bool IsWindowMinimized(nint handle);

        /// <summary>
        /// Shows a window.
        /// </summary>
        bool ShowWindow(nint handle, int cmdShow);

        /// <summary>
        /// Sets the position of a window.
        /// </summary>
        bool SetWindowPos(nint handle, nint handleInsertAfter, int x, int y, int width, int height, uint flags);

        /// <summary>
        /// Gets all top-level windows.
        /// </summary>
        WindowInfo[] GetAllWindows();

        /// <summary>
        /// Gets the process ID of a window.
        /// </summary>
        uint GetWindowProcessId(nint handle);

        /// <summary>
        /// Searches for a window by title.
        /// </summary>
        nint SearchWindow(string windowTitle);

        /// <summary>
        /// Activates a window (brings it to foreground and focuses it).
        /// </summary>
        bool ActivateWindow(nint handle);

        /// <summary>
        /// Makes a window click-through (mouse events pass through).
        /// </summary>
        bool SetWindowClickThrough(nint handle);
    }
}
