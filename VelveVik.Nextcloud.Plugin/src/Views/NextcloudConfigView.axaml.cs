/*
 * Code-behind for an Avalonia user control whose layout lives in XAML.
 */
using Avalonia.Controls;

namespace VelveVik.Nextcloud.Plugin.Views
{
    public partial class NextcloudConfigView : UserControl
    {
        public NextcloudConfigView()
        {
            // Builds the XAML-defined content.
            InitializeComponent();
        }
    }
}
