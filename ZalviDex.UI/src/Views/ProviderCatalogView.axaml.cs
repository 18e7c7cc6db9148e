/*
 * Avalonia user control with no logic of its own; the constructor builds its visual tree from the
 * paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalviDex.UI.Views
{
    public partial class ProviderCatalogView : UserControl
    {
        public ProviderCatalogView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
