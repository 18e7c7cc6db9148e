namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Wallpaper layout/fit mode for desktop wallpaper
    /// </summary>
    public enum DesktopWallpaperLayout
    {
        /// <summary>
        /// Scale to fill screen, crop if needed (maintains aspect ratio)
        /// </summary>
        Fill,

        /// <summary>
        /// Scale to fit within screen, letterbox if needed (maintains aspect ratio)
        /// </summary>
        Fit,

        /// <summary>
        /// Stretch to fill screen exactly (may distort aspect ratio)
        /// </summary>
        Stretch,

        /// <summary>
        /// Center image at actual size
        /// </summary>
        Center,

        /// <summary>
        /// Tile image across entire screen at actual size
        /// </summary>
        Tile,

        /// <summary>
        /// Span across multiple monitors (Windows 8+)
        /// Linux/macOS: Falls back to Stretch
        /// </summary>
        Span
    }
}
