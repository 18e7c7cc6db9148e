/*
 * Avalonia user control that builds its content from its matching XAML when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelveVik.Imgur.Plugin.Views;

public partial class ImgurConfigView : UserControl
{
    public ImgurConfigView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
