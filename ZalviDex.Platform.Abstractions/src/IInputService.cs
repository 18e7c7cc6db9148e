using System.Drawing;

namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Abstraction for platform-specific input handling (mouse, keyboard hooks).
    /// </summary>
    public interface IInputService
    {
        /// <summary>
        /// Gets the current cursor position (screen coordinates)
        /// </summary>
        Point GetCursorPosition();
    }
}
