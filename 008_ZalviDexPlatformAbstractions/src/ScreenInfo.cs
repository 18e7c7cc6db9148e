using System.Drawing;

namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// One monitor as reported by IScreenService.
    /// </summary>
    public class ScreenInfo
    {
        public string DeviceName { get; set; } = string.Empty;
        public Rectangle Bounds { get; set; }
        public Rectangle WorkingArea { get; set; }
        public bool IsPrimary { get; set; }
        public double Scaling { get; set; } = 1.0;
    }
}
