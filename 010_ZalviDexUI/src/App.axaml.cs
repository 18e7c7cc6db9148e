using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ZalviDex.Common;
using ZalviDex.UI.Services;
using ZalviDex.Core.Uploaders;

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
            DebugHelper.WriteLine($"{AppResources.ProductNameWithVersion} started.");
            UiViewModelFactoryAccessor.Register(new UiViewModelFactory(new DialogService()));
            UploadService.Instance.Load(Path.Combine(AppContext.BaseDirectory, "Plugins"));
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow();
            }
            base.OnFrameworkInitializationCompleted();
        }
    }
}
