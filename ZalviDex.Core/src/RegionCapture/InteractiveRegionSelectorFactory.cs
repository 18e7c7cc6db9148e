using ZalviDex.Platform.Abstractions;

namespace ZalviDex.RegionCapture
{
    /// <summary>
    /// Keeps the last decision about which interactive region selector ran, for the diagnostics.
    /// </summary>
    public static class InteractiveRegionSelectorFactory
    {
        private static LinuxRegionSelectorRuntimeDecision? _lastDecision;

        public static void RecordDecision(LinuxRegionSelectorRuntimeDecision decision)
        {
            Interlocked.Exchange(ref _lastDecision, decision);
        }

        /// <summary>
        /// Returns the last recorded decision and clears it; null when none was recorded since.
        /// </summary>
        public static Task<LinuxRegionSelectorRuntimeDecision?> TakeLastDecisionAsync()
        {
            return Task.FromResult(Interlocked.Exchange(ref _lastDecision, null));
        }
    }
}
