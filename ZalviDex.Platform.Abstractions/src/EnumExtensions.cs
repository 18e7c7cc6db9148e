using System.ComponentModel;
using System.Reflection;

namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Display texts of enum values and the names the settings page reads off the Linux selector records.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// The value's [Description] text, or its name when it has none.
        /// </summary>
        public static string GetDisplayName(this Enum value)
        {
            string name = value.ToString();
            return value.GetType().GetField(name)?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
        }

        extension(LinuxInteractiveRegionSelectorPreference preference)
        {
            public string DisplayName => preference.GetDisplayName();
        }

        extension(LinuxRegionSelectorDiagnostics diagnostics)
        {
            public string CurrentSessionType => diagnostics.SessionType;

            public LinuxPortalBackend PortalBackend => new(diagnostics.PortalBackendSummary);

            public IReadOnlyList<LinuxInteractiveRegionSelectorPreference> AvailableSelectors => diagnostics.AvailablePreferences;

            public LinuxInteractiveRegionSelectorPreference RecommendedPreference => diagnostics.AutomaticPreference;
        }

        extension(LinuxRegionSelectorRuntimeDecision decision)
        {
            public string Summary =>
                $"{decision.Operation}: {decision.ProviderDisplayName} ({decision.EffectivePreference.GetDisplayName()}, " +
                $"requested {decision.RequestedPreference.GetDisplayName()}) {decision.Outcome} at {decision.TimestampUtc:yyyy-MM-dd HH:mm:ss} UTC";
        }
    }

    /// <summary>
    /// The xdg-desktop-portal backend as the diagnostics summarise it.
    /// </summary>
    public readonly record struct LinuxPortalBackend(string DisplayName);
}
