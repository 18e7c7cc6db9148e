using System;

namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Provides information about the system theme (dark/light mode).
    /// </summary>
    public interface IThemeService
    {
        /// <summary>
        /// Gets a value indicating whether the system is in Dark mode.
        /// </summary>
        bool IsDarkModePreferred { get; }

        /// <summary>
        /// Gets a value indicating whether the system is in Light mode.
        /// </summary>
        bool IsLightModePreferred { get; }
        
        /// <summary>
        /// Gets the system color scheme (0=Unspecified/Light, 1=Dark, 2=Light).
        /// </summary>
        int ColorScheme { get; }
        
        /// <summary>
        /// Occurs when the system theme changes.
        /// </summary>
        event EventHandler<ThemeChangedEventArgs> ThemeChanged;
        
        /// <summary>
        /// Starts monitoring for theme changes.
        /// </summary>
        void StartMonitoring();
        
        /// <summary>
        /// Stops monitoring for theme changes.
        /// </summary>
        void StopMonitoring();
    }
}
