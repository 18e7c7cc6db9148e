using System.Drawing;

namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// One monitor as reported by IScreenService.
    /// </summary>
    public class ScreenInfo
    {
        public Rectangle Bounds { get; set; }
        public Rectangle WorkingArea { get; set; }
    }
}
