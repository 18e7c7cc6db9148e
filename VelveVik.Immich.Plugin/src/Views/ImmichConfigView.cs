using Avalonia.Controls;

namespace VelveVik.Immich.Plugin.Views
{
    public partial class ImmichConfigView : UserControl
    {
        public ImmichConfigView()
        {
            // Builds the layout in code; its controls are unavailable until this runs.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            BuildLayout();
        }
    }
}
