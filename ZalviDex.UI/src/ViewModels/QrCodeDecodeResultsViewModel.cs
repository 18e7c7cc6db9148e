/*
 * Finds every QR code in a picture with ZXing.Net and offers their texts for copying. The
 * constructor decodes once, selects the first result and sets a status line with the count. Each
 * result also carries a cropped preview of the area the code covers. The view model owns those
 * previews, and Dispose releases them.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using ZalviDex.UI.Services;
using ZalviDex.UI.Views;
using ZXing;
using ZXing.Common;
using ZXing.Multi.QrCode;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// One decoded QR code: its text (what the list shows) and the part of the picture it stands in.
    /// </summary>
    public sealed class QrCodeResult(string text, Bitmap? previewImage)
    {
        public string Text { get; } = text;

        public Bitmap? PreviewImage { get; } = previewImage;

        /// <summary>
        /// Lists bound to the results show the decoded text.
        /// </summary>
        public override string ToString() => Text;
    }

    /// <summary>
    /// Every QR code found in a picture (ZXing.Net), with Copy Selected, Copy All and Close.
    /// </summary>
    public sealed partial class QrCodeDecodeResultsViewModel : ViewModelBase, IDisposable
    {
        private readonly IDialogService _dialogs;

        public QrCodeDecodeResultsViewModel(IDialogService dialogs, SKBitmap picture)
        {
            _dialogs = dialogs;
            Results = Decode(picture);
            // This is null when nothing was found, so Copy Selected then does nothing.
            SelectedResult = Results.FirstOrDefault();
            StatusText = Results.Count == 0 ? "No QR code was found in the picture." : $"{Results.Count} QR code(s) found.";
        }

        public event Action? RequestClose;

        public IReadOnlyList<QrCodeResult> Results { get; }

        [ObservableProperty] private QrCodeResult? _selectedResult;
        [ObservableProperty] private string _statusText;

        [RelayCommand]
        private async Task CopySelected()
        {
            if (SelectedResult != null)
            {
                await _dialogs.SetClipboardTextAsync(SelectedResult.Text);
                StatusText = "Copied the selected result.";
            }
        }

        [RelayCommand]
        private async Task CopyAll()
        {
            // The texts are joined one per line; with no results, an empty string is copied.
            await _dialogs.SetClipboardTextAsync(string.Join(Environment.NewLine, Results.Select(result => result.Text)));
            StatusText = $"Copied {Results.Count} result(s).";
        }

        [RelayCommand]
        private void Close() => RequestClose?.Invoke();

        public void Dispose()
        {
            foreach (var result in Results)
            {
                result.PreviewImage?.Dispose();
            }
        }

        private static List<QrCodeResult> Decode(SKBitmap picture)
        {
            // A BGRA8888 copy matches the BGRA32 layout the luminance source is told to read,
            // whatever the picture's own pixel format.
            using var pixels = picture.Copy(SKColorType.Bgra8888);
            var source = new RGBLuminanceSource(pixels.Bytes, pixels.Width, pixels.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
            var hints = new Dictionary<DecodeHintType, object> { [DecodeHintType.TRY_HARDER] = true };
            // TRY_HARDER makes the search more thorough at some cost in speed. A null result means
            // no code was found and becomes an empty list.
            var found = new QRCodeMultiReader().decodeMultiple(new BinaryBitmap(new HybridBinarizer(source)), hints) ?? [];
            return found.Select(result => new QrCodeResult(result.Text, Crop(picture, result.ResultPoints))).ToList();
        }

        /// <summary>
        /// The code's corner points with a margin around them, cut from the picture.
        /// </summary>
        private static Bitmap? Crop(SKBitmap picture, ResultPoint[] points)
        {
            float left = points.Min(p => p.X), top = points.Min(p => p.Y), right = points.Max(p => p.X), bottom = points.Max(p => p.Y);
            // The margin is 30% of the larger side of the corner box. For example, points spanning
            // 100 by 80 pixels give a 30-pixel margin and a 160 by 140 box before clipping.
            float margin = Math.Max(right - left, bottom - top) * 0.3f;
            var rect = SKRectI.Round(new SKRect(left - margin, top - margin, right + margin, bottom + margin));
            // Clipping to the picture keeps the margin from reaching outside it when a code is
            // near an edge.
            rect.Intersect(new SKRectI(0, 0, picture.Width, picture.Height));
            using var part = new SKBitmap();
            if (!picture.ExtractSubset(part, rect))
            {
                // A result whose area cannot be extracted gets no preview.
                return null;
            }
            // The subset is disposed when this method returns, so a BGRA copy of it is converted
            // into the Avalonia bitmap the preview shows.
            using var copy = part.Copy(SKColorType.Bgra8888);
            return RegionSelectorOverlay.ToBitmap(copy);
        }
    }
}
