using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelveVik.Pastebin.Plugin.Views;

public partial class PastebinConfigView : UserControl
{
    public PastebinConfigView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
