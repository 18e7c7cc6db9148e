/*
 * Covers the screen with a topmost window whose background is the given still. The user drags a
 * rectangle over it, and the Selection task completes with that rectangle in the still's pixels.
 * SelectAsync creates, shows and activates the overlay and returns the task. Releasing the pointer
 * sets the result and closes the window. Any close sets null, but only the first result counts, so
 * Escape or closing without a drag gives null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace ZalviDex.UI.Views
{
    /// <summary>
    /// The "ZalviDex overlay" region selector: a topmost window over a still of the screen where the user drags a
    /// rectangle; Esc cancels.
    /// </summary>
    public class RegionSelectorOverlay : OverlayWindow
    {
        private readonly TaskCompletionSource<SKRectI?> _result = new();
        /// <summary>
        /// A red outline with a translucent white fill, drawn on the canvas above the still.
        /// </summary>
        private readonly Rectangle _selection = new() { Stroke = Brushes.Red, StrokeThickness = 1, Fill = new SolidColorBrush(Colors.White, 0.2) };
        private readonly Canvas _canvas;
        private readonly int _stillWidth;
        private Point? _start;

        public RegionSelectorOverlay(SKBitmap still)
        {
            // Kept so that canvas coordinates can be converted back to still pixels on release.
            _stillWidth = still.Width;
            WindowDecorations = WindowDecorations.None;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = new PixelPoint(0, 0);
            Width = still.Width;
            Height = still.Height;
            WindowState = WindowState.FullScreen;
            Topmost = true;
            ShowInTaskbar = false;
            Cursor = new Cursor(StandardCursorType.Cross);
            // Stretch.Fill draws the still over the whole canvas, so canvas and still differ only
            // in scale.
            _canvas = new Canvas { Background = new ImageBrush(ToBitmap(still)) { Stretch = Stretch.Fill }, Children = { _selection } };
            Content = _canvas;
        }

        /// <summary>
        /// The chosen rectangle in the still's pixels (empty for a click), or null on Esc.
        /// </summary>
        public Task<SKRectI?> Selection => _result.Task;

        public static Task<SKRectI?> SelectAsync(SKBitmap still)
        {
            var overlay = new RegionSelectorOverlay(still);
            overlay.Show();
            // Activation gives the overlay keyboard input, which Escape needs.
            overlay.Activate();
            return overlay.Selection;
        }

        /// <summary>
        /// Describes the SKBitmap's pixel memory as Bgra8888, premultiplied, at 96 dpi, with the
        /// bitmap's own row stride.
        /// </summary>
        public static Bitmap ToBitmap(SKBitmap bitmap) =>
            new(PixelFormat.Bgra8888, AlphaFormat.Premul, bitmap.GetPixels(), new PixelSize(bitmap.Width, bitmap.Height), new Vector(96, 96), bitmap.RowBytes);

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            _start = e.GetPosition(_canvas);
            UpdateSelection(_start.Value);
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            if (_start != null)
            {
                UpdateSelection(e.GetPosition(_canvas));
            }
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            if (_start != null)
            {
                // For a still 3840 pixels wide on a canvas 1920 wide, the scale is 2. A drag from
                // (100, 50) to (40, 200) normalizes to x 40 to 100 and y 50 to 200, giving left
                // 80, top 100, right 200, bottom 400. The same scale serves both axes.
                double scale = _stillWidth / _canvas.Bounds.Width;
                var rect = new Rect(_start.Value, e.GetPosition(_canvas)).Normalize();
                // A click without movement gives an empty rectangle rather than null.
                _result.TrySetResult(new SKRectI((int)Math.Round(rect.X * scale), (int)Math.Round(rect.Y * scale),
                    (int)Math.Round(rect.Right * scale), (int)Math.Round(rect.Bottom * scale)));
                Close();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // TrySetResult keeps a result already set on release; otherwise the task completes
            // with null.
            _result.TrySetResult(null);
        }

        private void UpdateSelection(Point end)
        {
            // Normalize turns a drag up or to the left into a rectangle with positive width and
            // height.
            var rect = new Rect(_start!.Value, end).Normalize();
            Canvas.SetLeft(_selection, rect.X);
            Canvas.SetTop(_selection, rect.Y);
            _selection.Width = rect.Width;
            _selection.Height = rect.Height;
        }
    }
}
