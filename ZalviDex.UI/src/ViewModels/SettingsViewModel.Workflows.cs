using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// Settings for workflows, hotkeys, apps, and tools
    /// </summary>
    public sealed partial class SettingsViewModel
    {
    }
}
