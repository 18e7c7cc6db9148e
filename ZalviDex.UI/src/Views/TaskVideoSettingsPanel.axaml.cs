/*
 * Avalonia user control whose constructor only loads the layout declared in its markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views;

public partial class TaskVideoSettingsPanel : UserControl
{
    public TaskVideoSettingsPanel()
    {
        InitializeComponent();
    }
}
