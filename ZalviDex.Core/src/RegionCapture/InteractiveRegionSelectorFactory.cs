using ZalviDex.Platform.Abstractions;

namespace ZalviDex.RegionCapture
{
    /// <summary>
    /// Keeps the last decision about which interactive region selector ran, for the diagnostics.
    /// </summary>
    public static class InteractiveRegionSelectorFactory
    {
        private static LinuxRegionSelectorRuntimeDecision? _lastDecision;

        public static event Action? DecisionRecorded;

        public static void RecordDecision(LinuxRegionSelectorRuntimeDecision decision)
        {
            _lastDecision = decision;
            DecisionRecorded?.Invoke();
        }

        /// <summary>
        /// Returns the last recorded decision, or null when none was recorded. It is not cleared: the settings page
        /// builds two view models (the shared Instance and its own), and both show it.
        /// </summary>
        public static Task<LinuxRegionSelectorRuntimeDecision?> TakeLastDecisionAsync()
        {
            return Task.FromResult(_lastDecision);
        }
    }
}
