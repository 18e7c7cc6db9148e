using System.Drawing;
using SkiaSharp;

namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// The mouse cursor image and where it stands on the screen.
    /// </summary>
    public class CursorInfo
    {
        public SKBitmap? Bitmap { get; set; }
        public Point Position { get; set; }
    }
}
