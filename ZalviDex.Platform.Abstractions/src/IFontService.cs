namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Abstraction for platform-specific font handling, particularly for annotation tools.
    /// </summary>
    public interface IFontService
    {
        /// <summary>
        /// Gets the default font for menus.
        /// </summary>
        FontSpec GetDefaultMenuFont();

        /// <summary>
        /// Gets the default font for context menus.
        /// </summary>
        FontSpec GetDefaultContextMenuFont();
    }
}
