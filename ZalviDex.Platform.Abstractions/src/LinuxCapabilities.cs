namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Native and legacy overlay support are separate flags, so both, either or neither may be
    /// true. Reason is a free-form string stored alongside them, not derived from either flag.
    /// </summary>
    public readonly record struct LinuxRegionCaptureCapability(
        bool SupportsNativeRegionCapture,
        bool SupportsLegacyOverlayCapture,
        string Reason);

    /// <summary>
    /// Captures the runtime decision for which interactive region selector implementation was used.
    /// </summary>
    public sealed record LinuxRegionSelectorRuntimeDecision(
        string Operation,
        string ProviderId,
        string ProviderDisplayName,
        LinuxInteractiveRegionSelectorPreference RequestedPreference,
        LinuxInteractiveRegionSelectorPreference EffectivePreference,
        string Outcome,
        DateTimeOffset TimestampUtc);

    /// <summary>
    /// Provides effective runtime information about the Linux native region selection path without
    /// exposing provider-specific types to the brokered capture plugin boundary.
    /// </summary>
    public sealed record LinuxRegionSelectorDiagnostics(
        string SessionType,
        string Desktop,
        string Compositor,
        string PortalBackendSummary,
        LinuxInteractiveRegionSelectorPreference AutomaticPreference,
        IReadOnlyList<LinuxInteractiveRegionSelectorPreference> AvailablePreferences,
        LinuxRegionSelectorRuntimeDecision? LastDecision = null);
}
