namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Provides information about the current platform and runtime environment.
    /// Used by ZalviDex to adjust UI, feature availability, and capture behavior
    /// based on the target platform.
    /// </summary>
    public interface IPlatformInfo
    {
        /// <summary>
        /// Gets the current platform type.
        /// </summary>
        PlatformType Platform { get; }

        /// <summary>
        /// Gets the operating system version string (e.g., "10.0.22621" for Windows 11).
        /// </summary>
        string OSVersion { get; }

        /// <summary>
        /// Gets the runtime architecture (e.g., "x64", "ARM64").
        /// </summary>
        string Architecture { get; }

        /// <summary>
        /// Gets a value indicating whether the current platform is Windows.
        /// </summary>
        bool IsWindows { get; }

        /// <summary>
        /// Gets a value indicating whether the current platform is Linux.
        /// </summary>
        bool IsLinux { get; }

        /// <summary>
        /// Gets a value indicating whether the current platform is macOS.
        /// </summary>
        bool IsMacOS { get; }

        /// <summary>
        /// Gets a value indicating whether the system is Windows 10 or later.
        /// </summary>
        bool IsWindows10OrGreater { get; }

        /// <summary>
        /// Gets a value indicating whether the system is Windows 11 or later.
        /// </summary>
        bool IsWindows11OrGreater { get; }

        /// <summary>
        /// Gets the runtime version string.
        /// </summary>
        string RuntimeVersion { get; }

        /// <summary>
        /// Gets a value indicating whether the process runs with elevated rights.
        /// </summary>
        bool IsElevated { get; }
    }
}
