using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelveVik.Immich.Plugin.Views
{
    public partial class ImmichConfigView : UserControl
    {
        public ImmichConfigView()
        {
            // Loads the markup layout; named controls are unavailable until this runs.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
