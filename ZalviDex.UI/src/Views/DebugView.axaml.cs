/*
 * Loads the debug page's XAML markup, then gives the page a new DebugViewModel as its data
 * context.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views
{
    public partial class DebugView : PageView
    {
        public DebugView()
        {
            InitializeComponent();
            // Each DebugView instance creates and owns its own view model.
            DataContext = new DebugViewModel();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
