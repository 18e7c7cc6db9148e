using Avalonia.Controls;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views;

public partial class ProviderExplorerWindow : SurfaceWindow
{
    public ProviderExplorerWindow()
    {
        InitializeComponent();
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
