/*
 * Lists the interactive region selector choices for Linux and macOS; each value carries a
 * Description attribute holding a readable label, and both enums begin with Automatic.
 */
using System.ComponentModel;

namespace ZalviDex.Platform.Abstractions
{
    public enum LinuxInteractiveRegionSelectorPreference
    {
        [Description("Automatic (recommended)")]
        Automatic,
        [Description("ZalviDex overlay crosshair")]
        ZalviDexOverlay,
        [Description("Desktop native selector")]
        DesktopNative,
        [Description("Portal dialog")]
        PortalDialog,
        [Description("slurp (wlroots)")]
        Slurp
    }

    /// <summary>
    /// macOS has three choices, with no portal dialog or slurp option.
    /// </summary>
    public enum MacOSInteractiveRegionSelectorPreference
    {
        [Description("Automatic (recommended)")]
        Automatic,
        [Description("ZalviDex overlay crosshair")]
        ZalviDexOverlay,
        [Description("macOS native crosshair")]
        NativeCrosshair
    }
}
