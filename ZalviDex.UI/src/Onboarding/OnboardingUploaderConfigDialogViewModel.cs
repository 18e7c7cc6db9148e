/*
 * Backs a dialog for configuring one uploader: it titles the dialog from the uploader name and
 * exposes a caller-supplied settings view.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Onboarding;

public partial class OnboardingUploaderConfigDialogViewModel : ViewModelBase
{
    public string Title { get; }
    public string Description { get; }
    public object? ConfigView { get; }
    /// <summary>
    /// The host sets this to close the dialog. If it is unset, Close does nothing.
    /// </summary>
    public Action? CloseRequested { get; set; }

    public OnboardingUploaderConfigDialogViewModel(string uploaderName, object? configView)
    {
        Title = $"Configure {uploaderName}";
        Description = "Update the destination settings for this file uploader.";
        ConfigView = configView;
    }

    /// <summary>
    /// The toolkit generates a CloseCommand property from this method, which is why the class is
    /// partial.
    /// </summary>
    [RelayCommand]
    private void Close()
    {
        CloseRequested?.Invoke();
    }
}
