using System.Drawing;

namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// A top-level window as listed by IWindowService.
    /// </summary>
    public class WindowInfo
    {
        public nint Handle { get; set; }
        public string Title { get; set; } = string.Empty;
        public Rectangle Bounds { get; set; }
    }
}
