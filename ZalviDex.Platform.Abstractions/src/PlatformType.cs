namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Represents the operating system platform.
    /// </summary>
    public enum PlatformType
    {
        /// <summary>
        /// Unknown or unsupported platform.
        /// </summary>
        Unknown,

        /// <summary>
        /// Microsoft Windows (7, 10, 11, or Server editions).
        /// </summary>
        Windows,

        /// <summary>
        /// Linux (any distribution).
        /// </summary>
        Linux,

        /// <summary>
        /// Apple macOS.
        /// </summary>
        MacOS,

        /// <summary>
        /// FreeBSD.
        /// </summary>
        FreeBSD,

        /// <summary>
        /// Android (future mobile support).
        /// </summary>
        Android,

        /// <summary>
        /// Apple iOS (future mobile support).
        /// </summary>
        iOS
    }
}
