/*
 * Adds the colour picker and the two QR decoding commands. Both decoders produce an SKBitmap, from
 * a captured screen region or from a chosen image file, and pass it to ShowQrCodeResults, which
 * opens the results dialog without waiting for it to close.
 */
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SkiaSharp;
using ZalviDex.Platform.Abstractions;
using ZalviDex.UI.Services;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views;

namespace ZalviDex.UI
{
    /// <summary>
    /// The colour picker and the QR code decoder (from a region of the screen or an image file).
    /// </summary>
    public partial class MainWindow
    {
        private void AddPickerCommands()
        {
            // The picker starts on white and gets its own DialogService.
            AddCommand("Color picker", () => ShowTool(new ColorPickerDialog { DataContext = new ColorPickerViewModel(new DialogService(), Colors.White) }));
            AddCommand("Decode QR code from screen", async () =>
            {
                // A null region ends the command with no message and no dialog.
                using var region = await PlatformServices.ScreenCapture.CaptureRegionAsync();
                if (region != null)
                {
                    await ShowQrCodeResults(region);
                }
            });
            AddCommand("Decode QR code from file...", async () =>
            {
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Decode QR code", FileTypeFilter = [FilePickerFileTypes.ImageAll] });
                // A cancelled picker or a file without a local path gives null, and the command
                // then ends silently.
                var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
                // SKBitmap.Decode returns null for a file it can't decode, which is handled below.
                using var picture = path != null ? SKBitmap.Decode(path) : null;
                if (picture != null)
                {
                    await ShowQrCodeResults(picture);
                }
                else if (path != null)
                {
                    CaptureManager.Report($"Error: {Path.GetFileName(path)} is not a readable image.");
                }
            });
        }

        /// <summary>
        /// Opened through ShowTool, so the returned task is already complete and does not wait for
        /// the dialog to close.
        /// </summary>
        private Task ShowQrCodeResults(SKBitmap picture) =>
            ShowTool(new QrCodeDecodeResultsDialog { DataContext = new QrCodeDecodeResultsViewModel(new DialogService(), picture) });
    }
}
