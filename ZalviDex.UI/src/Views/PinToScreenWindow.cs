/*
 * Shows an image file in a borderless, non-resizable, always-on-top window sized to the image,
 * with pointer and keyboard handlers that move and close it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;

namespace ZalviDex.UI.Views
{
    /// <summary>
    /// An image pinned above the other windows; dragging moves it, Esc or a double-click closes it.
    /// </summary>
    public class PinToScreenWindow : Window
    {
        public PinToScreenWindow(string imagePath)
        {
            Title = Path.GetFileName(imagePath);
            Topmost = true;
            WindowDecorations = WindowDecorations.None;
            CanResize = false;
            SizeToContent = SizeToContent.WidthAndHeight;
            Content = new Image { Source = new Bitmap(imagePath), Stretch = Avalonia.Media.Stretch.None };
            // The last pointer position in screen pixels, or null while no drag is in progress.
            PixelPoint? dragFrom = null;
            PointerPressed += (_, e) =>
            {
                // Screen coordinates are used because the window moves under the pointer during a
                // drag. A double-click clears the drag before closing.
                dragFrom = e.ClickCount == 2 ? null : this.PointToScreen(e.GetPosition(this));
                if (e.ClickCount == 2)
                {
                    Close();
                }
            };
            PointerMoved += (_, e) =>
            {
                if (dragFrom is { } from)
                {
                    var to = this.PointToScreen(e.GetPosition(this));
                    // Moves by the pointer's screen delta: going from (100, 100) to (110, 95)
                    // shifts the window by (10, -5). The next move is then measured from the new
                    // point.
                    Position += to - from;
                    dragFrom = to;
                }
            };
            PointerReleased += (_, _) => dragFrom = null;
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    Close();
                }
            };
        }
    }
}
