using SkiaSharp;
using System.Threading.Tasks;

namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Abstraction for sampling pixels from the screen (e.g. for Magnifier).
    /// </summary>
    public interface IScreenSampler
    {
        /// <summary>
        /// Samples a small area of the screen and returns it as a bitmap.
        /// </summary>
        Task<SKBitmap> SampleScreenAsync(SKRect rect);
    }
}
