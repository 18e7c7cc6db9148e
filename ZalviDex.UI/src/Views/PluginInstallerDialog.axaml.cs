/*
 * Shows the plugin installer view model in a modal window. Whenever the data context changes, the
 * window gives the view model a close callback. When the window opens, it starts the view model's
 * asynchronous setup.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using ZalviDex.UI.Services;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views;

public partial class PluginInstallerDialog : SurfaceWindow
{
    public PluginInstallerDialog()
    {
        InitializeComponent();

        DataContextChanged += (_, _) => WireCloseRequest(DataContext as PluginInstallerViewModel);
        Opened += (_, _) => InitializeViewModel(DataContext as PluginInstallerViewModel);
    }

    /// <summary>
    /// Shows the installer over the owner; true when a plugin was installed into <paramref name="pluginsFolder"/>.
    /// </summary>
    public static Task<bool> ShowAsync(Window owner, string pluginsFolder) =>
        new PluginInstallerDialog { DataContext = new PluginInstallerViewModel(new DialogService(), pluginsFolder) }.ShowDialog<bool>(owner);

    private void WireCloseRequest(PluginInstallerViewModel? viewModel)
    {
        if (viewModel == null)
        {
            return;
        }

        // Posting to the UI thread lets the view model ask to close from any thread. A null result
        // closes the dialog with false.
        viewModel.RequestClose = result => Dispatcher.UIThread.Post(() => Close(result.GetValueOrDefault()));
    }

    private static void InitializeViewModel(PluginInstallerViewModel? viewModel)
    {
        if (viewModel == null)
        {
            return;
        }

        // The task is discarded, so the Opened handler returns without waiting for setup to
        // finish.
        _ = viewModel.InitializeAsync();
    }
}
