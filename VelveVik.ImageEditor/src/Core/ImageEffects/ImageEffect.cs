/*
 * Defines image effects that each return a new SkiaSharp bitmap, plus a list of them that the
 * effect browser offers. Presets serialize polymorphically through System.Text.Json, with type
 * discriminators equal to the Registry ids. ApplyAll runs a chain of effects and owns every
 * intermediate bitmap, so the caller's input is never disposed and the caller owns only the final
 * result. The Draw and Filter helpers allocate the output bitmap and draw into it, which keeps
 * each Apply free of its own canvas handling.
 */
using System.Text.Json.Serialization;
using SkiaSharp;

namespace VelveVik.ImageEditor.Core.ImageEffects
{
    /// <summary>
    /// One step of an effects preset; its public settable properties are what the property grid edits.
    /// </summary>
    [JsonPolymorphic]
    [JsonDerivedType(typeof(ResizeEffect), "Resize")]
    [JsonDerivedType(typeof(BorderEffect), "Border")]
    [JsonDerivedType(typeof(GrayscaleEffect), "Grayscale")]
    [JsonDerivedType(typeof(BrightnessEffect), "Brightness")]
    [JsonDerivedType(typeof(TextWatermarkEffect), "TextWatermark")]
    public abstract class ImageEffect
    {
        /// <summary>
        /// The effects the browser offers: id, then a factory, name and description.
        /// </summary>
        public static IReadOnlyList<(string Id, Func<ImageEffect> Create, string Description)> Registry { get; } =
        [
            ("Resize", () => new ResizeEffect(), "Scales the image; a size of 0 keeps the aspect ratio."),
            ("Border", () => new BorderEffect(), "Draws a solid border around the image."),
            ("Grayscale", () => new GrayscaleEffect(), "Removes the colours."),
            ("Brightness", () => new BrightnessEffect(), "Lightens or darkens the image (-100 to 100)."),
            ("TextWatermark", () => new TextWatermarkEffect(), "Writes a text in the bottom-right corner."),
        ];

        /// <summary>
        /// The display name, which can differ from the Registry id: TextWatermarkEffect has the id
        /// "TextWatermark" and the name "Text watermark".
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Returns the result as a new bitmap; the input is left as it was.
        /// </summary>
        public abstract SKBitmap Apply(SKBitmap bitmap);

        public static SKBitmap ApplyAll(SKBitmap bitmap, IEnumerable<ImageEffect> effects)
        {
            // Starting from a copy means the loop can dispose each step's input without touching
            // the caller's bitmap. With no effects, the result is just that copy.
            var result = bitmap.Copy();
            foreach (var effect in effects)
            {
                var next = effect.Apply(result);
                // Each effect returns a fresh bitmap, so the previous step's bitmap is released
                // here once its successor exists.
                result.Dispose();
                result = next;
            }
            return result;
        }

        /// <summary>
        /// A colour string that does not parse becomes black instead of failing.
        /// </summary>
        protected static SKColor ParseColor(string color) => SKColor.TryParse(color, out var parsed) ? parsed : SKColors.Black;

        /// <summary>
        /// Allocates a width by height bitmap and hands its canvas to draw. The canvas is disposed
        /// on return and the bitmap stays with the caller.
        /// </summary>
        protected static SKBitmap Draw(int width, int height, Action<SKCanvas> draw)
        {
            var result = new SKBitmap(width, height);
            using var canvas = new SKCanvas(result);
            draw(canvas);
            return result;
        }

        /// <summary>
        /// Takes ownership of filter and disposes it together with the paint after drawing, so
        /// callers pass a newly created filter.
        /// </summary>
        protected static SKBitmap Filter(SKBitmap bitmap, SKColorFilter filter)
        {
            using (filter)
            using (var paint = new SKPaint { ColorFilter = filter })
            {
                return Draw(bitmap.Width, bitmap.Height, c => c.DrawBitmap(bitmap, 0, 0, paint));
            }
        }
    }

    public class ResizeEffect : ImageEffect
    {
        public override string Name => "Resize";
        public int Width { get; set; } = 800;
        public int Height { get; set; }

        public override SKBitmap Apply(SKBitmap bitmap)
        {
            // If Width is 0, it is derived from Height so the aspect ratio is kept. For a
            // 1600x1200 image, Width 0 and Height 300 give 1600*300/1200 = 400. With both at 0 the
            // width stays 1600.
            int width = Width > 0 ? Width : Height > 0 ? bitmap.Width * Height / bitmap.Height : bitmap.Width;
            // For a 1600x1200 image, Width 800 and Height 0 give 1200*800/1600 = 600. Integer
            // division truncates, and Math.Max below keeps both sides at least 1 pixel.
            int height = Height > 0 ? Height : bitmap.Height * width / bitmap.Width;
            return bitmap.Resize(new SKImageInfo(Math.Max(1, width), Math.Max(1, height)), new SKSamplingOptions(SKCubicResampler.Mitchell));
        }
    }

    public class BorderEffect : ImageEffect
    {
        public override string Name => "Border";
        public int Size { get; set; } = 10;
        public string Color { get; set; } = "#000000";

        /// <summary>
        /// The output grows by Size on each side: a 100x50 image with Size 10 becomes 120x70. The
        /// border colour fills everything, and the image is drawn at (10,10) on top of it.
        /// </summary>
        public override SKBitmap Apply(SKBitmap bitmap) =>
            Draw(bitmap.Width + 2 * Size, bitmap.Height + 2 * Size, c =>
            {
                c.Clear(ParseColor(Color));
                c.DrawBitmap(bitmap, Size, Size);
            });
    }

    public class GrayscaleEffect : ImageEffect
    {
        public override string Name => "Grayscale";

        /// <summary>
        /// Each of R, G and B becomes the same weighted sum of the input channels, so every pixel
        /// turns grey. The weights add up to 1, so white stays white, and the last row keeps alpha
        /// unchanged.
        /// </summary>
        public override SKBitmap Apply(SKBitmap bitmap) => Filter(bitmap, SKColorFilter.CreateColorMatrix(
        [
            0.21f, 0.72f, 0.07f, 0, 0,
            0.21f, 0.72f, 0.07f, 0, 0,
            0.21f, 0.72f, 0.07f, 0, 0,
            0, 0, 0, 1, 0
        ]));
    }

    public class BrightnessEffect : ImageEffect
    {
        public override string Name => "Brightness";
        public int Amount { get; set; } = 20;

        public override SKBitmap Apply(SKBitmap bitmap)
        {
            // Amount is scaled by 1/100, so 20 gives 0.2 and -50 gives -0.5. The matrix adds this
            // value to R, G and B and leaves alpha alone.
            float offset = Amount / 100f;
            return Filter(bitmap, SKColorFilter.CreateColorMatrix(
            [
                1, 0, 0, 0, offset,
                0, 1, 0, 0, offset,
                0, 0, 1, 0, offset,
                0, 0, 0, 1, 0
            ]));
        }
    }

    public class TextWatermarkEffect : ImageEffect
    {
        public override string Name => "Text watermark";
        public string Text { get; set; } = "ZalviDex";
        public int FontSize { get; set; } = 24;
        public string Color { get; set; } = "#C0FFFFFF";
        public int Margin { get; set; } = 10;

        public override SKBitmap Apply(SKBitmap bitmap) =>
            Draw(bitmap.Width, bitmap.Height, c =>
            {
                c.DrawBitmap(bitmap, 0, 0);
                using var font = new SKFont(SKTypeface.Default, FontSize);
                using var paint = new SKPaint { Color = ParseColor(Color), IsAntialias = true };
                float width = font.MeasureText(Text);
                // Right-aligns the text by hand. For an 800x600 image, a text 90 wide and Margin
                // 10, drawing starts at x 700 with the baseline at y 590, so descenders reach into
                // the margin.
                c.DrawText(Text, bitmap.Width - width - Margin, bitmap.Height - Margin, SKTextAlign.Left, font, paint);
            });
    }
}
