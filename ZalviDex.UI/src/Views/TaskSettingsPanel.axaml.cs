/*
 * A user control whose constructor does nothing beyond the generated InitializeComponent call.
 */
using Avalonia.Controls;

namespace ZalviDex.UI.Views;

public partial class TaskSettingsPanel : UserControl
{
    public TaskSettingsPanel()
    {
        InitializeComponent();
    }
}
