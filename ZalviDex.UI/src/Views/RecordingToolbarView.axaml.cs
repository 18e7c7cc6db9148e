/*
 * Avalonia user control whose content is defined in its XAML markup; the code only loads it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ZalviDex.Core;

namespace ZalviDex.UI.Views
{
    public partial class RecordingToolbarView : UserControl
    {
        public RecordingToolbarView()
        {
            // Loads the XAML layout; named child controls can't be used until this runs.
            InitializeComponent();
        }
    }
}
