using SkiaSharp;
using System.Threading.Tasks;

namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Cross-platform OCR service abstraction.
    /// </summary>
    public interface IOcrService
    {
        /// <summary>
        /// Whether the current platform supports OCR.
        /// </summary>
        bool IsSupported { get; }

        /// <summary>
        /// Recognizes text in the provided image.
        /// </summary>
        Task<OcrResult> RecognizeAsync(SKBitmap image, OcrOptions options);

        /// <summary>
        /// Returns available OCR languages on this platform.
        /// </summary>
        OcrLanguage[] GetAvailableLanguages();
    }
}
