/*
 * Turns the input text into a QR code image that is rebuilt on every change of the text, and
 * copies that image or saves it as a PNG file. Generate encodes the text with QRCoder, keeping the
 * PNG bytes for saving and a bitmap decoded from them for display. SetImage swaps both and
 * disposes the bitmap it replaces. The copy and save commands are enabled only while an image
 * exists.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;
using ZalviDex.Common;
using ZalviDex.UI.Services;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// Encodes the input text as a QR code image, regenerated as the text changes, and copies or saves it as PNG.
    /// </summary>
    public partial class QrCodeGeneratorViewModel : ViewModelBase, IDisposable
    {
        private static readonly FilePickerFileType PngFileType = new("PNG image") { Patterns = new[] { "*.png" } };
        private readonly IDialogService _dialogService;
        /// <summary>
        /// The encoded PNG exactly as generated, which Save writes unchanged.
        /// </summary>
        private byte[]? _pngData;

        [ObservableProperty] private string _inputText = string.Empty;
        [ObservableProperty] private string _statusText = "Ready.";
        [ObservableProperty] private string? _errorMessage;

        /// <summary>
        /// Each change re-checks whether Copy and Save can run.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(CopyImageCommand), nameof(SaveImageCommand))]
        private Bitmap? _qrImage;

        public QrCodeGeneratorViewModel(IDialogService dialogService)
        {
            _dialogService = dialogService;
        }

        /// <summary>
        /// Typing or pasting regenerates the code at once, so there is no separate confirm step.
        /// </summary>
        partial void OnInputTextChanged(string value) => Generate();

        [RelayCommand]
        private void Generate()
        {
            // The old image is dropped first, so a failed or empty input never leaves an outdated
            // code showing.
            SetImage(null);
            if (string.IsNullOrEmpty(InputText))
            {
                ErrorMessage = "Enter text to encode; the QR code cannot be empty.";
                StatusText = "No QR code.";
                return;
            }
            try
            {
                using var generator = new QRCodeGenerator();
                // Uses error correction level Q, which needs more modules for the same text than
                // the lower levels.
                using var data = generator.CreateQrCode(InputText, QRCodeGenerator.ECCLevel.Q);
                // Draws ten pixels per module, so a 25-module code is 250 pixels wide before any
                // border.
                var png = new PngByteQRCode(data).GetGraphic(10);
                SetImage(png);
                ErrorMessage = null;
                StatusText = $"QR code for {InputText.Length} characters.";
            }
            catch (Exception ex) when (ex is QRCoder.Exceptions.DataTooLongException or ArgumentException)
            {
                // Text too long for the chosen level, or input QRCoder rejects, shows as an error;
                // other exceptions are not caught here.
                ErrorMessage = ex.Message;
                StatusText = "No QR code.";
            }
        }

        [RelayCommand]
        private async Task PasteFromClipboard()
        {
            var text = await _dialogService.GetClipboardTextAsync();
            if (string.IsNullOrEmpty(text))
            {
                StatusText = "The clipboard holds no text.";
                return;
            }
            // Setting the text runs Generate through OnInputTextChanged.
            InputText = text;
        }

        [RelayCommand(CanExecute = nameof(HasImage))]
        private async Task CopyImage()
        {
            await _dialogService.SetClipboardImageAsync(QrImage!);
            StatusText = "QR code copied to the clipboard.";
        }

        [RelayCommand(CanExecute = nameof(HasImage))]
        private async Task SaveImage()
        {
            var path = await _dialogService.SaveFilePickerAsync("Save QR code", "qrcode.png", new[] { PngFileType });
            // A cancelled picker returns null, and nothing is written.
            if (path == null || _pngData == null)
            {
                return;
            }
            try
            {
                await File.WriteAllBytesAsync(path, _pngData);
                StatusText = $"Saved to {path}";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DebugHelper.WriteException(ex, "QR code save failed");
                ErrorMessage = ex.Message;
            }
        }

        private bool HasImage() => QrImage != null;

        private void SetImage(byte[]? png)
        {
            var old = QrImage;
            _pngData = png;
            // The bitmap is decoded from the same PNG bytes that Save writes.
            QrImage = png == null ? null : new Bitmap(new MemoryStream(png));
            // The old bitmap is disposed only after QrImage points to the new one, so bindings
            // never hold a disposed bitmap.
            old?.Dispose();
        }

        public void Dispose()
        {
            SetImage(null);
            GC.SuppressFinalize(this);
        }
    }
}
