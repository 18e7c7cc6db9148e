/*
 * Avalonia user control whose constructor loads its visual tree from the matching XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalviDex.UI.Views;

public partial class WindowSelectorDialog : UserControl
{
    public WindowSelectorDialog()
    {
        this.InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
