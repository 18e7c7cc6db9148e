/*
 * Avalonia user control whose constructor loads its XAML markup into itself.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalviDex.UI.Views
{
    public partial class ThemeShowcaseView : UserControl
    {
        public ThemeShowcaseView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Populates this instance from its paired XAML.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
