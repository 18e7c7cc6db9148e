/*
 * Decides which Linux interactive region selectors can run, and which one Automatic resolves to.
 * It looks at environment variables, at portal definition files under the XDG data directories and
 * at executables on PATH. Every environment read goes through Env, which treats blank values as
 * unset. An injected getter can replace the process environment, but the file checks still read
 * the real disk. GetLinuxRegionSelectorDiagnostics rebuilds the whole picture on each call, and
 * the preference list is simply its available list, which is empty off Linux.
 */
using ZalviDex.Platform.Abstractions;

namespace ZalviDex.RegionCapture
{
    /// <summary>
    /// Reads the desktop session from the environment (session type, desktop, installed portal backends, tools on
    /// PATH) to tell which Linux region selectors can run and which one Automatic uses.
    /// </summary>
    public sealed class InteractiveRegionSelectorService : IInteractiveRegionSelectorService
    {
        private readonly Func<string, string?> _getEnvironmentVariable;

        /// <summary>
        /// When no getter is passed, the process environment is read.
        /// </summary>
        public InteractiveRegionSelectorService(Func<string, string?>? getEnvironmentVariable = null)
        {
            _getEnvironmentVariable = getEnvironmentVariable ?? Environment.GetEnvironmentVariable;
        }

        /// <summary>
        /// This is recomputed on every read, directory scans and PATH lookups included.
        /// </summary>
        public IReadOnlyList<LinuxInteractiveRegionSelectorPreference> LinuxRegionSelectorPreferences =>
            OperatingSystem.IsLinux() ? GetLinuxRegionSelectorDiagnostics().AvailablePreferences : [];

        public LinuxRegionSelectorDiagnostics GetLinuxRegionSelectorDiagnostics()
        {
            string sessionType = GetSessionType();
            // XDG_CURRENT_DESKTOP wins over DESKTOP_SESSION, and the result is empty when neither
            // is set. A colon-separated value such as "ubuntu:GNOME" still matches the Contains
            // checks below.
            string desktop = Env("XDG_CURRENT_DESKTOP") ?? Env("DESKTOP_SESSION") ?? string.Empty;
            bool isWayland = sessionType == "Wayland";
            bool isX11 = sessionType == "X11";
            // On Wayland the compositor is named by sway's socket or Hyprland's signature, and
            // otherwise the desktop name stands in. On X11 it is the display, such as "X server
            // :0". Any other session type leaves it empty.
            string compositor = isWayland
                ? (Env("SWAYSOCK") != null ? "sway" : Env("HYPRLAND_INSTANCE_SIGNATURE") != null ? "Hyprland" : desktop)
                : isX11 ? $"X server {Env("DISPLAY")}" : string.Empty;

            var portalBackends = GetPortalBackends();
            bool hasSessionBus = Env("DBUS_SESSION_BUS_ADDRESS") != null;
            // The summary is either the backend list, such as "gnome, gtk", or that list followed
            // by "(no D-Bus session bus)".
            string portalSummary = portalBackends.Count == 0
                ? "No xdg-desktop-portal backend installed"
                : string.Join(", ", portalBackends) + (hasSessionBus ? string.Empty : " (no D-Bus session bus)");

            // Automatic is always offered. The overlay needs X11, DesktopNative needs GNOME or KDE
            // in the desktop name, the portal dialog needs a backend and a session bus, and slurp
            // needs Wayland with slurp on PATH.
            var available = new List<LinuxInteractiveRegionSelectorPreference> { LinuxInteractiveRegionSelectorPreference.Automatic };
            if (isX11) available.Add(LinuxInteractiveRegionSelectorPreference.ZalviDexOverlay);
            if (desktop.Contains("GNOME", StringComparison.OrdinalIgnoreCase) || desktop.Contains("KDE", StringComparison.OrdinalIgnoreCase))
            {
                available.Add(LinuxInteractiveRegionSelectorPreference.DesktopNative);
            }
            if (portalBackends.Count > 0 && hasSessionBus) available.Add(LinuxInteractiveRegionSelectorPreference.PortalDialog);
            if (isWayland && IsOnPath("slurp")) available.Add(LinuxInteractiveRegionSelectorPreference.Slurp);

            // Off Wayland (X11, tty or unknown), Automatic picks the overlay even when it is not
            // in the available list. On Wayland it prefers the portal, then slurp, then falls back
            // to the overlay.
            var automatic = !isWayland ? LinuxInteractiveRegionSelectorPreference.ZalviDexOverlay
                : available.Contains(LinuxInteractiveRegionSelectorPreference.PortalDialog) ? LinuxInteractiveRegionSelectorPreference.PortalDialog
                : available.Contains(LinuxInteractiveRegionSelectorPreference.Slurp) ? LinuxInteractiveRegionSelectorPreference.Slurp
                : LinuxInteractiveRegionSelectorPreference.ZalviDexOverlay;

            return new LinuxRegionSelectorDiagnostics(sessionType, desktop, compositor, portalSummary, automatic, available);
        }

        private string GetSessionType()
        {
            string? type = Env("XDG_SESSION_TYPE");
            if (type == null)
            {
                // WAYLAND_DISPLAY is checked before DISPLAY because XWayland sessions set both;
                // with neither set, the session is "tty".
                type = Env("WAYLAND_DISPLAY") != null ? "wayland" : Env("DISPLAY") != null ? "x11" : "tty";
            }
            // Only x11 and wayland are normalized, case-insensitively. Other values such as "tty"
            // pass through as given, so both isWayland and isX11 are false for them.
            return type.ToLowerInvariant() switch
            {
                "x11" => "X11",
                "wayland" => "Wayland",
                _ => type
            };
        }

        /// <summary>
        /// Backend names of the *.portal files in the portals folder of each XDG data directory.
        /// </summary>
        private List<string> GetPortalBackends()
        {
            // An unset XDG_DATA_DIRS falls back to the XDG default. Missing folders are skipped,
            // and a backend that appears in several directories is counted once.
            string dataDirs = Env("XDG_DATA_DIRS") ?? "/usr/local/share:/usr/share";
            return dataDirs.Split(':', StringSplitOptions.RemoveEmptyEntries)
                .Select(dir => Path.Combine(dir, "xdg-desktop-portal", "portals"))
                .Where(Directory.Exists)
                .SelectMany(dir => Directory.EnumerateFiles(dir, "*.portal"))
                .Select(Path.GetFileNameWithoutExtension)
                .OfType<string>()
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// This only checks that a file named tool exists in a PATH directory, not that it can be
        /// executed; an unset PATH finds nothing.
        /// </summary>
        private bool IsOnPath(string tool) =>
            (Env("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Any(dir => File.Exists(Path.Combine(dir, tool)));

        private string? Env(string name)
        {
            string? value = _getEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }
}
