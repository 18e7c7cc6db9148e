/*
 * Code-behind for a settings section view; its constructor only loads the section's markup.
 */
using Avalonia.Controls;

namespace ZalviDex.UI.Controls.SettingsSections
{
    public partial class ProxySettingsSection : UserControl
    {
        public ProxySettingsSection()
        {
            InitializeComponent();
        }
    }
}
