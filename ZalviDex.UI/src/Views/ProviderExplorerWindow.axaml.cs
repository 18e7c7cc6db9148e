using Avalonia.Controls;
using ZalviDex.Core.Uploaders;
using ZalviDex.UI.Services;
using ZalviDex.UI.ViewModels;
using ZalviDex.Uploaders.PluginSdk.Platform;

namespace ZalviDex.UI.Views;

public partial class ProviderExplorerWindow : SurfaceWindow
{
    public ProviderExplorerWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Opens the explorer over the destination's provider with the destination's settings (the provider's own
    /// settings when null); null when the provider has no media browser, so "Browse Files" stays hidden.
    /// </summary>
    public static ProviderExplorerWindow? Open(UploaderProviderInfo provider, DestinationInstance? instance, Window? owner)
    {
        if (provider.Uploader is not IUploaderMediaBrowser browser)
        {
            return null;
        }

        if (instance != null)
        {
            UploadService.Instance.ExportInstanceSettings(instance);
            UploadService.Instance.ImportInstanceSettings(instance);
        }

        var viewModel = new ProviderExplorerViewModel(browser, instance?.Name ?? provider.Name, new DialogService());
        var window = new ProviderExplorerWindow { DataContext = viewModel };
        if (owner != null)
        {
            window.Show(owner);
        }
        else
        {
            window.Show();
        }

        viewModel.RefreshCommand.Execute(null);
        return window;
    }

    /// <summary>
    /// The view model is disposed only when it is this type; any other DataContext is left
    /// untouched.
    /// </summary>
    protected override void OnClosed(System.EventArgs e)
    {
        base.OnClosed(e);
        if (DataContext is ProviderExplorerViewModel vm)
        {
            vm.Dispose();
        }
    }
}
