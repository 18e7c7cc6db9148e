/*
 * Avalonia view that loads its XAML layout and, when given a catalog view model, sets it as the
 * data context after loading.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views;

public partial class ProviderCatalogDialog : UserControl
{
    public ProviderCatalogDialog()
    {
        InitializeComponent();
    }

    public ProviderCatalogDialog(ProviderCatalogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
