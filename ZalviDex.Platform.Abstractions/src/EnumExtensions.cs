using System.ComponentModel;
using System.Reflection;

namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Display texts of enum values and of the Linux selector records.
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

        extension(LinuxRegionSelectorRuntimeDecision decision)
        {
            public string Summary =>
                $"{decision.Operation}: {decision.ProviderDisplayName} ({decision.EffectivePreference.GetDisplayName()}, " +
                $"requested {decision.RequestedPreference.GetDisplayName()}) {decision.Outcome} at {decision.TimestampUtc:yyyy-MM-dd HH:mm:ss} UTC";
        }
    }
}
