/*
 * Avalonia user control that loads its markup when constructed and holds a chosen file type.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZalviDex.Uploaders;

namespace ZalviDex.UI.Controls;

public partial class FileTypeSelectorControl : UserControl
{
    public FileTypeSelectorControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Plain property that raises no change notification when set.
    /// </summary>
    public GenericFileType SelectedFileType { get; set; }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
