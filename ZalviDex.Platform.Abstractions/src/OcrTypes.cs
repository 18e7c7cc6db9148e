using SkiaSharp;
using System;

namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Represents an OCR recognition result with text, confidence, and bounding boxes.
    /// </summary>
    public class OcrResult
    {
        /// <summary>
        /// Full recognized text (all lines joined with newlines).
        /// </summary>
        public string Text { get; init; } = "";

        /// <summary>
        /// Overall confidence score (0.0 to 1.0). 1.0 for Windows native, actual avg for Tesseract.
        /// </summary>
        public double Confidence { get; init; }

        /// <summary>
        /// Whether recognition completed without errors.
        /// </summary>
        public bool Success { get; init; }

        /// <summary>
        /// Error message if recognition failed.
        /// </summary>
        public string? ErrorMessage { get; init; }

        /// <summary>
        /// Detected text lines with bounding boxes.
        /// </summary>
        public OcrTextLine[] Lines { get; init; } = Array.Empty<OcrTextLine>();
    }

    /// <summary>
    /// Represents a recognized text line with its bounding box and word-level details.
    /// </summary>
    public class OcrTextLine
    {
        /// <summary>
        /// Full text of this line.
        /// </summary>
        public string Text { get; init; } = "";

        /// <summary>
        /// Bounding box in image pixel coordinates.
        /// </summary>
        public SKRectI BoundingBox { get; init; }

        /// <summary>
        /// Confidence score for this line (0.0 to 1.0). 1.0 for Windows native.
        /// </summary>
        public double Confidence { get; init; }

        /// <summary>
        /// Individual words detected within this line.
        /// </summary>
        public OcrWord[] Words { get; init; } = Array.Empty<OcrWord>();
    }

    /// <summary>
    /// Represents a recognized word with its bounding box.
    /// </summary>
    public class OcrWord
    {
        /// <summary>
        /// Text content of this word.
        /// </summary>
        public string Text { get; init; } = "";

        /// <summary>
        /// Bounding box in image pixel coordinates.
        /// </summary>
        public SKRectI BoundingBox { get; init; }

        /// <summary>
        /// Confidence score (0.0 to 1.0). 1.0 for Windows native.
        /// </summary>
        public double Confidence { get; init; }
    }

    /// <summary>
    /// Represents an OCR language pack available on the current platform.
    /// </summary>
    public class OcrLanguage
    {
        /// <summary>
        /// ISO 639-1 language code (e.g., "en", "de", "fr").
        /// </summary>
        public string Code { get; init; } = "";

        /// <summary>
        /// Human-readable display name.
        /// </summary>
        public string DisplayName { get; init; } = "";
    }

    /// <summary>
    /// Options to control OCR recognition behavior.
    /// </summary>
    public class OcrOptions
    {
        /// <summary>
        /// ISO 639-1 language code to use. On Windows, must match an installed Windows language pack.
        /// </summary>
        public string Language { get; set; } = "en";

        /// <summary>
        /// Whether to apply image preprocessing (upscale, grayscale, threshold) before recognition.
        /// </summary>
        public bool Preprocess { get; set; } = true;
    }
}
