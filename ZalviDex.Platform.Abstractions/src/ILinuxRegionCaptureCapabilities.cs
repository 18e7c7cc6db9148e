/*
 * Declares two provider contracts: one returns Linux region selector diagnostics, the other a
 * region capture capability.
 */
namespace ZalviDex.Platform.Abstractions
{
    public interface ILinuxRegionSelectorDiagnosticsProvider
    {
        LinuxRegionSelectorDiagnostics GetLinuxRegionSelectorDiagnostics();
    }

    public interface ILinuxRegionCaptureCapabilityProvider
    {
        /// <summary>
        /// Callers may omit the options, which then arrive as null.
        /// </summary>
        LinuxRegionCaptureCapability GetLinuxRegionCaptureCapability(CaptureOptions options = null);
    }
}
