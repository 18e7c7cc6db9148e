using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Core.Uploaders;
using ZalviDex.Platform.Abstractions;
using ZalviDex.RegionCapture;
using ZalviDex.UI.Services;

namespace ZalviDex.UI
{
    public partial class App : Application
    {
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
            PlatformServices.Interactive = new InteractiveRegionSelectorService();
            DebugHelper.WriteLine($"{AppResources.ProductNameWithVersion} started.");
            UiViewModelFactoryAccessor.Register(new UiViewModelFactory(new DialogService()));
            UploadService.Instance.Load(Path.Combine(AppContext.BaseDirectory, "Plugins"));
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow();
                ((MainWindow)desktop.MainWindow).StartHotkeys();
            }
            base.OnFrameworkInitializationCompleted();
        }
    }
}
