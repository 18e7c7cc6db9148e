/*
 * Avalonia user control whose content is loaded from its XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelveVik.Bitly.Plugin.Views;

public partial class BitlyConfigView : UserControl
{
    public BitlyConfigView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Populates this instance from the XAML associated with its class.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
