using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ZalviDex.Platform.Abstractions;
using ZalviDex.UI.Views;

namespace ZalviDex.UI.Services
{
    /// <summary>
    /// A picked screen pixel: where it is and its colour.
    /// </summary>
    public record PointInfo(PixelPoint Position, Color Color);

    /// <summary>
    /// Picks a pixel from a still of the screen: the user clicks a point on the region overlay, Esc cancels.
    /// </summary>
    public static class ColorPickerToolService
    {
        /// <summary>
        /// The clicked pixel, or null when cancelled. With hideOwner the owner is hidden during the pick.
        /// </summary>
        public static async Task<PointInfo?> PickFromScreenAsync(Window owner, bool hideOwner)
        {
            if (hideOwner)
            {
                owner.Hide();
            }
            try
            {
                // The windows under a hidden window draw themselves again before the still is taken.
                await Task.Delay(300);
                using var still = await PlatformServices.ScreenCapture.CaptureFullScreenAsync();
                var rect = await RegionSelectorOverlay.SelectAsync(still);
                if (rect is not { } point)
                {
                    return null;
                }
                var pixel = still.GetPixel(point.Left, point.Top);
                return new PointInfo(new PixelPoint(point.Left, point.Top), Color.FromRgb(pixel.Red, pixel.Green, pixel.Blue));
            }
            finally
            {
                if (hideOwner)
                {
                    owner.Show();
                }
            }
        }
    }
}
