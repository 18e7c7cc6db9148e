using Avalonia.Controls;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// One category of the settings page: its name in the list and the section view it shows.
    /// </summary>
    public sealed class SettingsNavigationItemViewModel
    {
        public SettingsNavigationItemViewModel(string displayName, Func<Control> createView)
        {
            DisplayName = displayName;
            CreateView = createView;
        }

        public string DisplayName { get; }

        public Func<Control> CreateView { get; }
    }
}
