namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Raised by IThemeService when the system colour scheme changes.
    /// </summary>
    public class ThemeChangedEventArgs : EventArgs
    {
        public ThemeChangedEventArgs(bool isDarkMode, int colorScheme)
        {
            IsDarkMode = isDarkMode;
            ColorScheme = colorScheme;
        }

        public bool IsDarkMode { get; }
        public int ColorScheme { get; }
    }
}
