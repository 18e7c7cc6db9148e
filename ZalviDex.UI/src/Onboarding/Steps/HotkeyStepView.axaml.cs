/*
 * Handles a change event from a hotkey control in the onboarding step by refreshing that control's
 * bound item, then refreshing the step's view model.
 */
using System;
using Avalonia.Controls;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Onboarding.Steps;

public partial class HotkeyStepView : UserControl
{
    public HotkeyStepView()
    {
        InitializeComponent();
    }

    private void OnOnboardingHotkeyChanged(object? sender, EventArgs e)
    {
        // Other senders skip the item refresh, but the step still refreshes.
        if (sender is Control control && control.DataContext is HotkeyItemViewModel item)
        {
            item.Refresh();
        }

        if (DataContext is ZalviDex.UI.Onboarding.ViewModels.Steps.HotkeyStepViewModel vm)
        {
            vm.RefreshFromHotkeyItems();
        }
    }
}
