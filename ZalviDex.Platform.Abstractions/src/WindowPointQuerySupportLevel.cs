namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// How well the platform supports querying windows at a point.
    /// </summary>
    public enum WindowPointQuerySupportLevel
    {
        /// <summary>
        /// Lets callers choose between an exact window hit test and a fallback.
        /// </summary>
        Full,
        Partial,
        Unsupported
    }
}
