/*
 * Avalonia user control whose layout comes from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelveVik.Ftp.Plugin.Views;

public partial class FtpConfigView : UserControl
{
    public FtpConfigView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds this control's content from its XAML when the constructor runs.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
