using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelveVik.Immich.Plugin.Views
{
    public partial class ImmichConfigView : UserControl
    {
        public ImmichConfigView()
        {
            // Builds the panel from its markup; its controls exist only after this.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
