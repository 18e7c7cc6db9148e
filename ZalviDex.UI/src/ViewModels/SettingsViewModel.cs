/*
 * Root partial of the settings view model. It exposes the live ApplicationConfig and pass-through
 * properties for proxy, capture, and platform-specific region selection and recording options.
 * Most of these read and write Settings directly, return early when the value is unchanged, and
 * raise PropertyChanged only after storing a new value; UseModernCapture uses SettingsManager
 * instead. PopulateLinuxRegionSelectorDiagnostics fills five text properties from the platform's
 * region-selector diagnostics, and SaveHistoryItemsAsync moves the history save onto the thread
 * pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Core.Managers;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.UI.Controls;
using ZalviDex.History;
using ZalviDex.UI.Services;
using ZalviDex.UploaderPluginSdk;
using ZalviDex.Platform.Abstractions;
using ZalviDex.RegionCapture;
using ZalviDex.RegionCapture.ScreenRecording;
using ZalviDex.Indexer;
using System.ComponentModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Material.Icons;
using Material.Icons.Avalonia;
using SkiaSharp;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// ViewModel for SettingsView - backs the Settings dialog with full data binding.
    /// </summary>
    public sealed partial class SettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Returns the same Settings instance, so bindings through it edit the live configuration.
        /// </summary>
        public ApplicationConfig ApplicationConfig => Settings;

        private async Task SaveHistoryItemsAsync()
        {
            // The synchronous save runs via Task.Run so the caller's thread is not blocked; any
            // exception it throws surfaces when the task is awaited.
            await Task.Run(() => HistoryManager.Instance.SaveHistoryItems());
        }

        #region Custom Uploaders Settings Properties

        /// <summary>
        /// Enum.GetValues builds a new array on every read.
        /// </summary>
        public ProxyMethod[] ProxyMethods => Enum.GetValues<ProxyMethod>();

        public ProxyMethod ProxyMethod
        {
            get => Settings.ProxyMethod;
            set
            {
                if (EqualityComparer<ProxyMethod>.Default.Equals(Settings.ProxyMethod, value)) return;
                Settings.ProxyMethod = value;
                OnPropertyChanged();
                // IsManualProxy depends on the method, so it is re-announced along with it.
                OnPropertyChanged(nameof(IsManualProxy));
            }
        }

        public bool IsManualProxy => Settings.ProxyMethod == ProxyMethod.Manual;

        public string ProxyHost
        {
            get => Settings.ProxyServer;
            set
            {
                // Equality is checked before null is coalesced, so assigning null while the stored
                // host is empty still stores an empty string and raises PropertyChanged.
                if (Settings.ProxyServer == value) return;
                Settings.ProxyServer = value ?? string.Empty;
                OnPropertyChanged();
            }
        }

        public int ProxyPort
        {
            get => Settings.ProxyPort;
            set
            {
                // Any int is stored; no port range check is applied here.
                if (Settings.ProxyPort == value) return;
                Settings.ProxyPort = value;
                OnPropertyChanged();
            }
        }

        public string ProxyUsername
        {
            get => Settings.ProxyUsername;
            set
            {
                if (Settings.ProxyUsername == value) return;
                Settings.ProxyUsername = value ?? string.Empty;
                OnPropertyChanged();
            }
        }

        public string ProxyPassword
        {
            get => Settings.ProxyPassword;
            set
            {
                if (Settings.ProxyPassword == value) return;
                Settings.ProxyPassword = value ?? string.Empty;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Read on each access with no change notification, so the view sees a new value only when
        /// it re-reads the property.
        /// </summary>
        public bool ShowUseModernCaptureSetting => SettingsManager.ShowUseModernCaptureSetting;

        public bool UseModernCapture
        {
            get => SettingsManager.UseModernCapture;
            set
            {
                // Stored in SettingsManager rather than in Settings.
                if (SettingsManager.UseModernCapture == value) return;
                SettingsManager.UseModernCapture = value;
                OnPropertyChanged();
            }
        }

        public bool IsMacOSPlatform => OperatingSystem.IsMacOS();

        /// <summary>
        /// Captured once when the view model is constructed.
        /// </summary>
        public MacOSInteractiveRegionSelectorPreference[] MacOSRegionSelectorPreferences { get; } =
            Enum.GetValues<MacOSInteractiveRegionSelectorPreference>();

        public MacOSInteractiveRegionSelectorPreference MacOSRegionSelectorPreference
        {
            get => Settings.MacOSRegionSelectorPreference;
            set
            {
                if (Settings.MacOSRegionSelectorPreference == value) return;
                Settings.MacOSRegionSelectorPreference = value;
                OnPropertyChanged();
            }
        }

        public bool MacOSPlayCaptureSound
        {
            get => Settings.MacOSPlayCaptureSound;
            set
            {
                if (Settings.MacOSPlayCaptureSound == value) return;
                Settings.MacOSPlayCaptureSound = value;
                // Also pushed to the shared capture sound service instance, keeping it in step
                // with the stored setting.
                RegionSelectCaptureSoundService.Instance.MacOSPlayCaptureSound = value;
                OnPropertyChanged();
            }
        }

        public bool IsLinuxPlatform => OperatingSystem.IsLinux();

        /// <summary>
        /// Read from PlatformServices once when the view model is constructed.
        /// </summary>
        public IReadOnlyList<LinuxInteractiveRegionSelectorPreference> LinuxRegionSelectorPreferences { get; } =
            PlatformServices.InteractiveRegionSelector.LinuxRegionSelectorPreferences;

        public LinuxInteractiveRegionSelectorPreference LinuxRegionSelectorPreference
        {
            get => Settings.LinuxRegionSelectorPreference;
            set
            {
                if (Settings.LinuxRegionSelectorPreference == value) return;
                Settings.LinuxRegionSelectorPreference = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Diagnostic strings for the Linux region selector, empty until
        /// PopulateLinuxRegionSelectorDiagnostics fills them.
        /// </summary>
        [ObservableProperty] private string _linuxRegionSelectorCurrentSessionText = string.Empty;

        [ObservableProperty] private string _linuxRegionSelectorPortalBackendText = string.Empty;

        [ObservableProperty] private string _linuxRegionSelectorAvailableText = string.Empty;

        [ObservableProperty] private string _linuxRegionSelectorAutomaticText = string.Empty;

        [ObservableProperty] private string _linuxRegionSelectorLastDecisionText = string.Empty;

        private async Task PopulateLinuxRegionSelectorDiagnostics()
        {
            // Diagnostics are read synchronously; only the last-decision lookup is awaited.
            var diagnostics = PlatformServices.InteractiveRegionSelector.GetDiagnostics();
            LinuxRegionSelectorCurrentSessionText = diagnostics.SessionType;
            LinuxRegionSelectorPortalBackendText = diagnostics.PortalBackendSummary;
            // Display names are joined with ", ", so two available preferences give "A, B" and
            // none gives an empty string.
            LinuxRegionSelectorAvailableText = string.Join(
                ", ",
                diagnostics.AvailablePreferences.Select(descriptor => descriptor.DisplayName));
            LinuxRegionSelectorAutomaticText = diagnostics.AutomaticPreference.GetDisplayName();
            // A null decision and a null Summary both fall back to the placeholder message.
            LinuxRegionSelectorLastDecisionText = (await InteractiveRegionSelectorFactory.TakeLastDecisionAsync())?.Summary
                ?? "No Linux region-selector decision has been recorded yet.";
        }

        /// <summary>
        /// The options come from VelveVikRecordingController and are captured once at construction.
        /// </summary>
        public LinuxRecordingBackendPreference[] LinuxRecordingBackendPreferences { get; } =
            VelveVikRecordingController.LinuxBackendPreferences;

        public LinuxRecordingBackendPreference LinuxRecordingBackendPreference
        {
            get => Settings.LinuxRecordingBackendPreference;
            set
            {
                // Like the other pass-through setters, an unchanged value returns before Settings
                // is touched or any notification is raised.
                if (Settings.LinuxRecordingBackendPreference == value) return;
                Settings.LinuxRecordingBackendPreference = value;
                OnPropertyChanged();
            }
        }

        public bool LinuxUseWaylandPortalServices
        {
            get => Settings.LinuxUseWaylandPortalServices;
            set
            {
                if (Settings.LinuxUseWaylandPortalServices == value) return;
                Settings.LinuxUseWaylandPortalServices = value;
                OnPropertyChanged();
            }
        }

        #endregion
    }
}
