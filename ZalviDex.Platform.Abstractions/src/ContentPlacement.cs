namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Placement of content within an area.
    /// </summary>
    public enum ContentPlacement
    {
        /// <summary>
        /// Row-major order: top, middle, bottom rows, each left to right.
        /// </summary>
        TopLeft,
        TopCenter,
        TopRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight
    }
}
