namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// The platform services of the running program; startup sets them before the first view model is built.
    /// </summary>
    public static class PlatformServices
    {
        public static IPlatformRuntime Runtime { get; set; } = null!;

        public static IInteractiveRegionSelectorService InteractiveRegionSelector { get; set; } = null!;

        public static IScreenCaptureService ScreenCapture { get; set; } = null!;

        public static IWindowService Window { get; set; } = null!;
    }

    /// <summary>
    /// Facts about the UI runtime that host logic needs without referencing the UI toolkit.
    /// </summary>
    public interface IPlatformRuntime
    {
        bool IsUIThread { get; }
    }

    /// <summary>
    /// The interactive region selectors this machine offers, and the diagnostics of that choice.
    /// </summary>
    public interface IInteractiveRegionSelectorService : ILinuxRegionSelectorDiagnosticsProvider
    {
        /// <summary>
        /// Choices for the Linux region selector; empty on other systems.
        /// </summary>
        IReadOnlyList<LinuxInteractiveRegionSelectorPreference> LinuxRegionSelectorPreferences { get; }

        LinuxRegionSelectorDiagnostics GetDiagnostics() => GetLinuxRegionSelectorDiagnostics();
    }
}
