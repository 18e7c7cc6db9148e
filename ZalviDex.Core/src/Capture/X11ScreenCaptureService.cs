using System.Drawing;
using System.Runtime.InteropServices;
using SkiaSharp;
using ZalviDex.Platform.Abstractions;
using ZalviDex.RegionCapture;

namespace ZalviDex.Core.Capture
{
    /// <summary>
    /// Screen and window capture from the X server's root window (XGetImage); the region is chosen on a still of
    /// the screen by the overlay the UI hands in as RegionSelector.
    /// </summary>
    public sealed class X11ScreenCaptureService : IScreenCaptureService, IScreenSampler
    {
        /// <summary>
        /// Shows the still and returns the rectangle the user chose, in its pixels; null when cancelled.
        /// </summary>
        public Func<SKBitmap, Task<SKRectI?>>? RegionSelector { get; set; }

        public async Task<SKRectI> SelectRegionAsync(CaptureOptions options = null!)
        {
            var (still, rect) = await SelectOnStillAsync();
            still.Dispose();
            return rect;
        }

        /// <summary>
        /// The chosen part of the still, or null when the selection was cancelled or empty.
        /// </summary>
        public async Task<SKBitmap> CaptureRegionAsync(CaptureOptions options = null!)
        {
            var (still, rect) = await SelectOnStillAsync();
            using (still)
            {
                var region = new SKBitmap();
                return !rect.IsEmpty && still.ExtractSubset(region, rect) ? region.Copy() : null!;
            }
        }

        public Task<SKBitmap> CaptureRectAsync(SKRect rect, CaptureOptions options = null!) =>
            Task.Run(() => X11.Use(display => GetImage(display, SKRectI.Round(rect))));

        public Task<SKBitmap> CaptureFullScreenAsync(CaptureOptions options = null!) =>
            Task.Run(() => X11.Use(display => GetImage(display, new SKRectI(0, 0, int.MaxValue, int.MaxValue))));

        public Task<SKBitmap> CaptureActiveWindowAsync(IWindowService windowService, CaptureOptions options = null!) =>
            CaptureWindowAsync(windowService.GetForegroundWindow(), windowService, options);

        /// <summary>
        /// The window's rectangle of the screen, so it is captured as it is seen, after the window was brought to the
        /// front and drew its uncovered part, so what lay over it is not captured.
        /// </summary>
        public async Task<SKBitmap> CaptureWindowAsync(nint windowHandle, IWindowService windowService, CaptureOptions options = null!)
        {
            windowService.SetForegroundWindow(windowHandle);
            await Task.Delay(200);
            Rectangle bounds = windowService.GetWindowBounds(windowHandle);
            return await CaptureRectAsync(SKRect.Create(bounds.X, bounds.Y, bounds.Width, bounds.Height), options);
        }

        public Task<CursorInfo> CaptureCursorAsync() => throw new NotSupportedException("Cursor capture is not built in.");

        public Task<SKBitmap> SampleScreenAsync(SKRect rect) => CaptureRectAsync(rect);

        /// <summary>
        /// A still of the screen and the rectangle chosen on it; records which selector ran for the diagnostics.
        /// The overlay is this program's only selector: another effective choice falls back to it.
        /// </summary>
        private async Task<(SKBitmap Still, SKRectI Rect)> SelectOnStillAsync()
        {
            var requested = SettingsManager.Settings.LinuxRegionSelectorPreference;
            var diagnostics = PlatformServices.InteractiveRegionSelector.GetDiagnostics();
            var effective = requested != LinuxInteractiveRegionSelectorPreference.Automatic && diagnostics.AvailablePreferences.Contains(requested)
                ? requested : diagnostics.AutomaticPreference;
            var still = await CaptureFullScreenAsync();
            var rect = await (RegionSelector ?? throw new InvalidOperationException("No region selector is set."))(still) ?? SKRectI.Empty;
            string outcome = rect.IsEmpty ? "cancelled" : $"selected {rect.Width}x{rect.Height} at {rect.Left},{rect.Top}";
            if (effective != LinuxInteractiveRegionSelectorPreference.ZalviDexOverlay)
            {
                outcome += $" ({effective.GetDisplayName()} is not built in; the overlay ran)";
            }
            InteractiveRegionSelectorFactory.RecordDecision(new("Region capture", "zalvidex-overlay", "ZalviDex overlay", requested,
                LinuxInteractiveRegionSelectorPreference.ZalviDexOverlay, outcome, DateTimeOffset.UtcNow));
            return (still, rect);
        }

        /// <summary>
        /// The root window's pixels inside rect (cut to the screen) as an opaque BGRA bitmap.
        /// </summary>
        private static SKBitmap GetImage(nint display, SKRectI rect)
        {
            nint root = X11.XDefaultRootWindow(display);
            X11.XGetWindowAttributes(display, root, out var screen);
            rect.Intersect(new SKRectI(0, 0, screen.Width, screen.Height));
            if (rect.IsEmpty)
            {
                throw new ArgumentException("The rectangle is outside the screen.");
            }
            nint image = X11.XGetImage(display, root, rect.Left, rect.Top, (uint)rect.Width, (uint)rect.Height, nuint.MaxValue, X11.ZPixmap);
            if (image == 0)
            {
                throw new InvalidOperationException("The X server returned no image.");
            }
            try
            {
                var info = Marshal.PtrToStructure<X11.XImage>(image);
                if (info.BitsPerPixel != 32)
                {
                    throw new NotSupportedException($"Displays with {info.BitsPerPixel} bits per pixel are not supported.");
                }
                var bitmap = new SKBitmap(info.Width, info.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
                var row = new byte[info.Width * 4];
                for (int y = 0; y < info.Height; y++)
                {
                    Marshal.Copy(info.Data + y * info.BytesPerLine, row, 0, row.Length);
                    for (int i = 3; i < row.Length; i += 4)
                    {
                        row[i] = 255;
                    }
                    Marshal.Copy(row, 0, bitmap.GetPixels() + y * bitmap.RowBytes, row.Length);
                }
                return bitmap;
            }
            finally
            {
                X11.XDestroyImage(image);
            }
        }
    }
}
