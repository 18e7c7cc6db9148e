/*
 * Covers loading, saving, exporting and importing the application settings, the settings page view
 * model, and the Linux region-selector diagnostics. UseFreshPersonalFolder points SettingsManager
 * at a new empty folder under TestApp.TempRoot and reloads, so each test starts from defaults and
 * can read back the files it writes there. Some tests change process-wide state such as
 * SettingsManager.Settings, UseModernCapture, the proxy on UploaderHttpFactory and the platform
 * region selector. The diagnostics test swaps the selector and restores it in a finally block.
 */
using System.Net;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ZalviDex.Common;
using ZalviDex.Common.UnifiedHttp;
using ZalviDex.Core;
using ZalviDex.Platform.Abstractions;
using ZalviDex.RegionCapture;
using ZalviDex.UI.Controls.SettingsSections;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views;

namespace ZalviDex.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Points the personal folder at a new empty temp folder and loads the (default) settings from it.
        /// </summary>
        internal static string NewTempFolder() =>
            Directory.CreateDirectory(Path.Combine(TestApp.TempRoot, Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Returns the new folder so callers can read the ApplicationConfig.json, Flags.json and
        /// History.json files written into it.
        /// </summary>
        private static string UseFreshPersonalFolder()
        {
            SettingsManager.PersonalFolder = NewTempFolder();
            SettingsManager.LoadSettings();
            return SettingsManager.PersonalFolder;
        }

        [AvaloniaFact]
        public void Load_MissingOrBrokenFile_GivesDefaults()
        {
            var folder = UseFreshPersonalFolder();
            var defaults = new ApplicationConfig();
            // Changes made in memory before a reload must be thrown away when the folder holds no
            // settings file.
            SettingsManager.Settings.ProxyServer = "changed";
            SettingsManager.UseModernCapture = true;
            SettingsManager.LoadSettings();
            Assert.Equal(defaults.ProxyServer, SettingsManager.Settings.ProxyServer);
            Assert.False(SettingsManager.UseModernCapture);

            // Truncated JSON must also fall back to defaults instead of leaving the earlier
            // in-memory values in place.
            File.WriteAllText(Path.Combine(folder, "ApplicationConfig.json"), "{ \"ProxyServer\": ");
            SettingsManager.Settings.RecentTasksMaxCount = 99;
            SettingsManager.LoadSettings();
            Assert.Equal(defaults.RecentTasksMaxCount, SettingsManager.Settings.RecentTasksMaxCount);
        }

        [AvaloniaFact]
        public void SaveThenLoad_RoundTrips_EnumsByName_ModernCaptureApart()
        {
            var folder = UseFreshPersonalFolder();
            var settings = SettingsManager.Settings;
            settings.ProxyMethod = ProxyMethod.Manual;
            settings.ProxyServer = "proxy.test";
            settings.LinuxRegionSelectorPreference = LinuxInteractiveRegionSelectorPreference.Slurp;
            // UseModernCapture is not stored in ApplicationConfig.json; the asserts below find it
            // only in Flags.json.
            SettingsManager.UseModernCapture = true;
            SettingsManager.SaveSettings();

            string json = File.ReadAllText(Path.Combine(folder, "ApplicationConfig.json"));
            // Enums are written as names, so the file holds "Manual" and not a number.
            Assert.Contains("\"ProxyMethod\": \"Manual\"", json);
            Assert.DoesNotContain("UseModernCapture", json);
            Assert.Contains("UseModernCapture", File.ReadAllText(Path.Combine(folder, "Flags.json")));

            // Every saved value is overwritten in memory first, so the asserts after LoadSettings
            // can only pass if the values come back from disk.
            settings.ProxyMethod = ProxyMethod.None;
            settings.ProxyServer = string.Empty;
            settings.LinuxRegionSelectorPreference = LinuxInteractiveRegionSelectorPreference.Automatic;
            SettingsManager.UseModernCapture = false;
            SettingsManager.LoadSettings();
            Assert.Equal(ProxyMethod.Manual, settings.ProxyMethod);
            Assert.Equal("proxy.test", settings.ProxyServer);
            Assert.Equal(LinuxInteractiveRegionSelectorPreference.Slurp, settings.LinuxRegionSelectorPreference);
            Assert.True(SettingsManager.UseModernCapture);
            // Loading also applies the proxy: the shared HTTP factory now holds a WebProxy whose
            // host is the saved server.
            Assert.Equal("proxy.test", Assert.IsType<WebProxy>(UploaderHttpFactory.Instance.Proxy).Address!.Host);

            settings.ProxyMethod = ProxyMethod.None;
            // With the method set to None, applying the settings removes the proxy again.
            SettingsManager.ApplyProxySettings();
            Assert.Null(UploaderHttpFactory.Instance.Proxy);
        }

        [AvaloniaFact]
        public async Task SettingsPage_ShowsCategories_SavesAndReverts()
        {
            var folder = UseFreshPersonalFolder();
            var view = new SettingsView();
            var window = new Window { Content = view };
            window.Show();
            var vm = (SettingsViewModel)view.DataContext!;
            var content = view.FindControl<ScrollViewer>("SettingsContentScrollViewer")!;
            var placeholder = content.Content;
            // Before any category is chosen, the scroll viewer shows a Grid placeholder; the same
            // instance returns when the selection is cleared with -1.
            Assert.IsType<Grid>(placeholder);

            // Tab index 4 is the proxy category.
            vm.SelectedTabIndex = 4;
            Assert.IsType<ProxySettingsSection>(content.Content);
            vm.SelectedTabIndex = -1;
            Assert.Same(placeholder, content.Content);

            Assert.False(vm.IsUnsavedChanges);
            vm.ProxyMethod = ProxyMethod.Manual;
            vm.ProxyHost = "proxy.test";
            vm.RecentTasksMaxCount = 25;
            // Any edited field sets the unsaved flag, and Manual switches on the manual proxy
            // fields.
            Assert.True(vm.IsUnsavedChanges);
            Assert.True(vm.IsManualProxy);

            // The save command takes the status text as its parameter, looked up here through the
            // view model's localisation table.
            await vm.SaveSettingsCommand.ExecuteAsync(vm.Lang["Settings_SettingsSaved_Message"]);
            Assert.False(vm.IsUnsavedChanges);
            Assert.Equal("Settings saved.", vm.StatusMessage);
            var saved = SettingsManager.ReadApplicationConfig(Path.Combine(folder, "ApplicationConfig.json"))!;
            Assert.Equal("proxy.test", saved.ProxyServer);
            Assert.Equal(25, saved.RecentTasksMaxCount);
            // Saving writes the history file as well as the configuration.
            Assert.True(File.Exists(Path.Combine(folder, "History.json")));

            vm.ProxyHost = "other.test";
            vm.RecentTasksMaxCount = 3;
            // Reset goes back to the last saved values, 25 and "proxy.test", not to the defaults,
            // and clears the unsaved flag.
            vm.ResetSettingsCommand.Execute(null);
            Assert.Equal("proxy.test", vm.ProxyHost);
            Assert.Equal("proxy.test", SettingsManager.Settings.ProxyServer);
            Assert.Equal(25, vm.RecentTasksMaxCount);
            Assert.False(vm.IsUnsavedChanges);
            window.Close();
        }

        [AvaloniaFact]
        public void FolderPresets_SetTheSaveFolder()
        {
            UseFreshPersonalFolder();
            var vm = new SettingsViewModel();
            // A fresh folder gives the default preset, the images folder.
            Assert.True(vm.UseMyImagesFolder);

            vm.UseMyPicturesAppFolder = true;
            // Choosing the app pictures preset writes its path straight into the live settings.
            Assert.Equal(vm.PredefinedPath2, SettingsManager.Settings.DefaultFolderDestinationPath);

            string custom = Path.Combine(TestApp.TempRoot, "Custom shots");
            vm.UseCustomFolder = true;
            vm.CustomFolderPathText = custom;
            Assert.Equal(custom, vm.DefaultFolderDestinationPath);

            // A second view model reads the same live settings, so the custom preset and its path
            // must come back as the selected state.
            var reopened = new SettingsViewModel();
            Assert.True(reopened.UseCustomFolder);
            Assert.False(reopened.UseMyPicturesAppFolder);
            Assert.Equal(custom, reopened.CustomFolderPathText);
        }

        [AvaloniaFact]
        public async Task ExportThenImport_MovesSettingsThroughAFile()
        {
            UseFreshPersonalFolder();
            string file = Path.Combine(TestApp.TempRoot, "exported-settings.json");
            // The file pickers are replaced with delegates that return the same path, so export
            // and import meet at one file.
            var vm = new SettingsViewModel
            {
                PickExportFile = () => Task.FromResult<string?>(file),
                PickImportFile = () => Task.FromResult<string?>(file),
            };
            vm.ProxyHost = "exported.test";
            await vm.ExportSettingsCommand.ExecuteAsync(null);

            vm.ProxyHost = "changed.test";
            await vm.ImportSettingsCommand.ExecuteAsync(null);
            Assert.Equal("exported.test", vm.ProxyHost);
            // Importing loads values into the page without saving them, so the page reports
            // unsaved changes.
            Assert.True(vm.IsUnsavedChanges);

            File.WriteAllText(file, "not json");
            await vm.ImportSettingsCommand.ExecuteAsync(null);
            // A file that is not JSON leaves the settings as they were and reports that it holds
            // no settings.
            Assert.Equal("exported.test", SettingsManager.Settings.ProxyServer);
            Assert.Contains("holds no settings", vm.StatusMessage);
        }

        [AvaloniaFact]
        public void Search_NarrowsTheCategories()
        {
            var vm = new SettingsViewModel();
            int all = vm.NavigationItems.Count;
            vm.ToggleSearchCommand.Execute(null);
            // The filter ignores case: "PRO" matches only the Proxy category.
            vm.SearchText = "PRO";
            Assert.Equal(["Proxy"], vm.NavigationItems.Select(i => i.DisplayName));
            // Toggling search off brings back the full category list.
            vm.ToggleSearchCommand.Execute(null);
            Assert.Equal(all, vm.NavigationItems.Count);
        }

        /// <summary>
        /// GetDiagnostics is reached through the interface; the environment reader passed to the
        /// constructor takes the place of real environment variables.
        /// </summary>
        private static LinuxRegionSelectorDiagnostics Diagnose(Func<string, string?> environment) =>
            ((IInteractiveRegionSelectorService)new InteractiveRegionSelectorService(environment)).GetDiagnostics();

        [AvaloniaFact]
        public void LinuxSelectorDiagnostics_ReadTheSession()
        {
            // With only DISPLAY set, the session counts as X11, the overlay is chosen
            // automatically, and no portal backend is found.
            var x11 = Diagnose(name => name == "DISPLAY" ? ":13" : null);
            Assert.Equal("X11", x11.SessionType);
            Assert.Equal(LinuxInteractiveRegionSelectorPreference.ZalviDexOverlay, x11.AutomaticPreference);
            Assert.Equal("No xdg-desktop-portal backend installed", x11.PortalBackendSummary);

            string data = NewTempFolder();
            Directory.CreateDirectory(Path.Combine(data, "xdg-desktop-portal", "portals"));
            // A gtk.portal file under XDG_DATA_DIRS/xdg-desktop-portal/portals is what makes "gtk"
            // appear as the backend summary.
            File.WriteAllText(Path.Combine(data, "xdg-desktop-portal", "portals", "gtk.portal"), "");
            // An empty file named slurp in the folder that PATH points to is enough for Slurp to
            // be offered.
            File.WriteAllText(Path.Combine(data, "slurp"), "");
            var env = new Dictionary<string, string>
            {
                ["XDG_SESSION_TYPE"] = "wayland",
                ["XDG_CURRENT_DESKTOP"] = "sway",
                ["XDG_DATA_DIRS"] = data,
                ["DBUS_SESSION_BUS_ADDRESS"] = "unix:path=/run/user/1000/bus",
                ["PATH"] = data,
            };
            var wayland = Diagnose(name => env.GetValueOrDefault(name));
            Assert.Equal("Wayland", wayland.SessionType);
            Assert.Equal("gtk", wayland.PortalBackendSummary);
            Assert.Equal(
                [LinuxInteractiveRegionSelectorPreference.Automatic, LinuxInteractiveRegionSelectorPreference.PortalDialog, LinuxInteractiveRegionSelectorPreference.Slurp],
                wayland.AvailablePreferences);
            // On Wayland with a portal backend, the portal dialog comes before slurp as the
            // automatic choice.
            Assert.Equal(LinuxInteractiveRegionSelectorPreference.PortalDialog, wayland.AutomaticPreference);

            // The view-model part reads the global selector and the recorded decisions, so it runs
            // only on Linux.
            if (!OperatingSystem.IsLinux()) return;
            var previous = PlatformServices.InteractiveRegionSelector;
            try
            {
                PlatformServices.InteractiveRegionSelector = new InteractiveRegionSelectorService(name => name == "DISPLAY" ? ":13" : null);
                Assert.Equal("No Linux region-selector decision has been recorded yet.", new SettingsViewModel().LinuxRegionSelectorLastDecisionText);
                // A recorded decision is listed in the settings page as "<operation>: <selector
                // name>...", which the StartsWith assert below checks.
                InteractiveRegionSelectorFactory.RecordDecision(new LinuxRegionSelectorRuntimeDecision(
                    "Region capture", "overlay", "ZalviDex overlay", LinuxInteractiveRegionSelectorPreference.Automatic,
                    LinuxInteractiveRegionSelectorPreference.ZalviDexOverlay, "completed", DateTimeOffset.UtcNow));
                var vm = new SettingsViewModel();
                Assert.Equal("X11", vm.LinuxRegionSelectorCurrentSessionText);
                Assert.Equal("Automatic (recommended), ZalviDex overlay crosshair", vm.LinuxRegionSelectorAvailableText);
                Assert.Equal("ZalviDex overlay crosshair", vm.LinuxRegionSelectorAutomaticText);
                Assert.StartsWith("Region capture: ZalviDex overlay", vm.LinuxRegionSelectorLastDecisionText);
            }
            finally
            {
                // The global selector is restored even when an assert fails, so later tests see
                // the original service.
                PlatformServices.InteractiveRegionSelector = previous;
            }
        }
    }
}
