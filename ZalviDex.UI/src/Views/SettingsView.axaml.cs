/*
 * Settings page view that loads its XAML markup, then binds a new SettingsViewModel as its data
 * context.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views
{
    public partial class SettingsView : PageView
    {
        public SettingsView()
        {
            InitializeComponent();
            // Each view instance gets its own view model.
            DataContext = new SettingsViewModel();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
