using Avalonia.Controls;
using ZalviDex.Core.Uploaders;
using ZalviDex.Uploaders.PluginSdk.Platform;

namespace ZalviDex.UI.Onboarding;

public partial class OnboardingUploaderConfigDialog : Window
{
    public OnboardingUploaderConfigDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows the provider's settings view filled with its destination's settings, and stores them back
    /// into the destination when the dialog closes.
    /// </summary>
    public static async Task ShowAsync(Window owner, DestinationInstance instance)
    {
        var provider = UploadService.Instance.FindProvider(instance.ProviderName)!;
        UploadService.Instance.ImportInstanceSettings(instance);
        var viewModel = new OnboardingUploaderConfigDialogViewModel(provider.Name, ((IUploaderConfigView)provider.Uploader).CreateConfigView());
        var dialog = new OnboardingUploaderConfigDialog { DataContext = viewModel };
        viewModel.CloseRequested = dialog.Close;
        dialog.Closing += (_, _) => UploadService.Instance.ExportInstanceSettings(instance);
        await dialog.ShowDialog(owner);
        UploadService.Instance.ImportInstanceSettings(instance);
    }
}
