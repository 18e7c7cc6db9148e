/*
 * Loads the panel's XAML layout, then hooks the effect grid so each edited value refreshes the
 * bound settings view model's image effects preview.
 */
using Avalonia.Controls;
using ZalviDex.UI.Controls;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views
{
    public partial class TaskImageSettingsPanel : UserControl
    {
        public TaskImageSettingsPanel()
        {
            InitializeComponent();
            
            // When a grid value changes, refresh the effects preview
            var grid = this.FindControl<PropertyGrid>("EffectPropertyGrid");
            // With no control of that name, no refresh handler is attached.
            if (grid != null)
            {
                grid.PropertyValueChanged += (s, e) =>
                {
                    // DataContext is checked when each change fires, so a view model bound after
                    // construction still gets refreshed.
                    if (DataContext is TaskSettingsViewModel vm)
                    {
                        vm.ImageEffects.UpdatePreview();
                    }
                };
            }
        }
    }
}
