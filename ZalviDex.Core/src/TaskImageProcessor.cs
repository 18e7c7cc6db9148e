using SkiaSharp;
using VelveVik.ImageEditor.Core.ImageEffects;

namespace ZalviDex.Core
{
    /// <summary>
    /// The image settings of a workflow applied to a capture: its effects preset, its format and its thumbnail.
    /// </summary>
    public static class TaskImageProcessor
    {
        /// <summary>
        /// Runs the workflow's effects preset on the image and writes it in the workflow's format to
        /// pathWithoutExtension plus the format's extension, with the thumbnail beside it; returns the image's path.
        /// </summary>
        public static string Save(SKBitmap image, TaskSettings settings, string pathWithoutExtension)
        {
            var preset = SettingsManager.Settings.ImageEffectPresets?.FirstOrDefault(p => p.Name == settings.ImageEffectPreset);
            using var result = ImageEffect.ApplyAll(image, preset?.Effects ?? []);
            string path = Encode(result, settings, pathWithoutExtension);
            if (settings.ThumbnailWidth > 0 || settings.ThumbnailHeight > 0)
            {
                var resize = new ResizeEffect { Width = settings.ThumbnailWidth, Height = settings.ThumbnailHeight };
                using var thumbnail = resize.Apply(result);
                if (!settings.ThumbnailIfSmaller || thumbnail.Width * thumbnail.Height < result.Width * result.Height)
                {
                    Encode(thumbnail, settings, pathWithoutExtension + settings.ThumbnailName);
                }
            }
            return path;
        }

        private static string Encode(SKBitmap bitmap, TaskSettings settings, string pathWithoutExtension)
        {
            var (format, extension) = settings.ImageFormat switch
            {
                ImageFileFormat.JPEG => (SKEncodedImageFormat.Jpeg, ".jpg"),
                ImageFileFormat.WEBP => (SKEncodedImageFormat.Webp, ".webp"),
                _ => (SKEncodedImageFormat.Png, ".png")
            };
            string path = pathWithoutExtension + extension;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            using var data = bitmap.Encode(format, settings.ImageJpegQuality);
            using var file = File.Create(path);
            data.SaveTo(file);
            return path;
        }
    }
}
