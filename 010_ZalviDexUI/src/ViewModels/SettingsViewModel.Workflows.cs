using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Core.ActionsRunner;
using ZalviDex.Core.Services;
using ZalviDex.UI.Subscriptions;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// Settings for workflows, hotkeys, apps, and tools
    /// </summary>
    public sealed partial class SettingsViewModel
    {
    }
}
