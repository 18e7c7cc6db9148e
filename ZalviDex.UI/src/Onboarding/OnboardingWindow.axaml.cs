/*
 * Hosts the onboarding view model and wires its close request to this window's Close. It opens the
 * uploader settings dialog only when the view model offers a destination.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace ZalviDex.UI.Onboarding;

public partial class OnboardingWindow : Window
{
    public OnboardingWindow()
    {
        InitializeComponent();
    }

    public OnboardingWindow(OnboardingViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.CloseRequested = Close;
    }

    private async void OnConfigureUploader(object? sender, RoutedEventArgs e)
    {
        if (DataContext is OnboardingViewModel { Uploader: { } uploader })
        {
            await OnboardingUploaderConfigDialog.ShowAsync(this, uploader);
        }
    }
}
