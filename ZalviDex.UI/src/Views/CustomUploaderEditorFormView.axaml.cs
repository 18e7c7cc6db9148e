/*
 * Avalonia user control whose constructor builds its content from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalviDex.UI.Views;

public partial class CustomUploaderEditorFormView : UserControl
{
    public CustomUploaderEditorFormView()
    {
        InitializeComponent();
    }
}
