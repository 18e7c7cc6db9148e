/*
 * Starts the desktop program. It points logging and the secret store at the personal folder, loads
 * settings, installs the Avalonia and X11 platform services, registers the view-model factory and
 * loads upload plugins, all before the main window is built. With a classic desktop lifetime it
 * then creates the main window and starts hotkeys and watch folders. Onboarding and the handling
 * of command-line paths wait until that window has opened.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Core.Capture;
using ZalviDex.Core.Uploaders;
using ZalviDex.Platform.Abstractions;
using ZalviDex.RegionCapture;
using ZalviDex.UI.Services;
using ZalviDex.UI.Views;

namespace ZalviDex.UI
{
    public partial class App : Application
    {
        /// <summary>
        /// The main window, the owner of the program's dialogs; null before it is shown (and in headless tests).
        /// </summary>
        internal static Window? MainWindow => (Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Settings and platform services come before any view model is built.
            DebugHelper.LogFolder = Path.Combine(SettingsManager.PersonalFolder, "Logs");
            SecretStore.Folder = SettingsManager.PersonalFolder;
            SettingsManager.LoadSettings();
            PlatformServices.Runtime = new AvaloniaPlatformRuntime();
            PlatformServices.InteractiveRegionSelector = new InteractiveRegionSelectorService();
            // Region capture is given the overlay's selection method, so a region pick goes
            // through the UI layer's overlay.
            PlatformServices.ScreenCapture = new X11ScreenCaptureService { RegionSelector = RegionSelectorOverlay.SelectAsync };
            PlatformServices.Window = new X11WindowService();
            DebugHelper.WriteLine($"{AppResources.ProductNameWithVersion} started.");
            UiViewModelFactoryAccessor.Register(new UiViewModelFactory(new DialogService()));
            // Plugins come from a Plugins folder beside the program's own files, not from the
            // personal folder.
            UploadService.Instance.Load(Path.Combine(AppContext.BaseDirectory, "Plugins"));
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var mainWindow = new MainWindow();
                desktop.MainWindow = mainWindow;
                mainWindow.StartHotkeys();
                // Watch folders read ApplicationConfig.json from the personal folder; the start
                // task is discarded, so startup does not wait for it.
                _ = WatchFolderDaemonService.Instance.StartAsync(WatchFolderDaemonScope.User, SettingsManager.PersonalFolder, false);
                // Deferred to Opened so onboarding has a shown window to own it; it is attached
                // only while onboarding is not yet completed.
                if (!SettingsManager.Settings.OnboardingCompleted) mainWindow.Opened += (_, _) => mainWindow.ShowOnboarding();
                // Only arguments naming an existing file or folder are kept, made absolute and
                // stripped of any trailing separator: "shots/" becomes the full path of shots
                // without the slash.
                var sent = desktop.Args?.Where(path => File.Exists(path) || Directory.Exists(path)).Select(path => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))).ToList();
                if (sent is { Count: > 0 })
                {
                    // Runs only when at least one path survived the filter, and after the window
                    // has opened.
                    mainWindow.Opened += async (_, _) => await mainWindow.HandleSendToAsync(sent);
                }
            }
            base.OnFrameworkInitializationCompleted();
        }
    }
}
