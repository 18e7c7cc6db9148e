/*
 * Tools page view, a PageView subclass, that builds its content by loading its XAML markup on
 * construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZalviDex.UI.Views
{
    public partial class ToolsView : PageView
    {
        public ToolsView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
