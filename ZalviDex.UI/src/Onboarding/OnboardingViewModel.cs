/*
 * Drives the first-start wizard by moving StepIndex through a fixed list of four step objects, in
 * which this view model stands as the last, complete step. Back and Next clamp the index. Finish
 * applies the save-location and hotkey steps, writes the tips and completed flags, saves the
 * settings, then starts the OCR download. The two shortcut commands run Finish first and then ask
 * the host to run a named command through the constructor's delegate.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Core;
using ZalviDex.Core.Uploaders;
using ZalviDex.UI.Onboarding.ViewModels.Steps;
using ZalviDex.UI.ViewModels;
using ZalviDex.Uploaders.PluginSdk;
using ZalviDex.Uploaders.PluginSdk.Platform;

namespace ZalviDex.UI.Onboarding;

/// <summary>
/// The first-start wizard: save location, hotkeys, OCR languages, then the complete step (this view model itself).
/// Nothing is kept until Finish.
/// </summary>
public partial class OnboardingViewModel(Func<string, Task> runCommand) : ViewModelBase
{
    /// <summary>
    /// Every property that reads StepIndex is listed here. A new derived property that reads it
    /// must be added to this list, or the view will keep its old value.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentStep), nameof(CanGoBack), nameof(IsLastStep), nameof(StepText), nameof(ConfigurationSummary))]
    private int _stepIndex;

    [ObservableProperty] private bool _showTipsOnStartup = SettingsManager.Settings.ShowTipsOnStartup;

    public SaveLocationStepViewModel SaveLocation { get; } = new();

    public HotkeyStepViewModel Hotkeys { get; } = new();

    public OcrStepViewModel Ocr { get; } = new();

    /// <summary>
    /// A new list is built on each read. Its order is the wizard's order, so index 3 is this view
    /// model and shows the complete page.
    /// </summary>
    public IReadOnlyList<object> Steps => [SaveLocation, Hotkeys, Ocr, this];

    public object CurrentStep => Steps[StepIndex];

    public bool CanGoBack => StepIndex > 0;

    public bool IsLastStep => StepIndex == Steps.Count - 1;

    public string StepText => $"Step {StepIndex + 1} of {Steps.Count}";

    /// <summary>
    /// Counts every step except the complete one, so with four steps it is 3.
    /// </summary>
    public int CompletedStepCount => Steps.Count - 1;

    public List<string> ConfigurationSummary => [SaveLocation.Summary, Hotkeys.Summary, Ocr.Summary];

    /// <summary>
    /// The default image destination, when its plugin has a settings view for the wizard to offer.
    /// </summary>
    public DestinationInstance? Uploader { get; } = UploadService.Instance.GetDefaultInstance(UploaderCategory.Image) is { } instance
        && UploadService.Instance.FindProvider(instance.ProviderName)?.Uploader is IUploaderConfigView ? instance : null;

    public Action? CloseRequested { get; set; }

    [RelayCommand]
    private void Back() => StepIndex = Math.Max(0, StepIndex - 1);

    [RelayCommand]
    private void Next() => StepIndex = Math.Min(Steps.Count - 1, StepIndex + 1);

    [RelayCommand]
    private async Task Finish()
    {
        SaveLocation.Apply();
        Hotkeys.Apply();
        SettingsManager.Settings.ShowTipsOnStartup = ShowTipsOnStartup;
        SettingsManager.Settings.OnboardingCompleted = true;
        SettingsManager.SaveSettings();
        // The download starts before the wait is decided. With DownloadInBackground set, the task
        // is not awaited and the wizard closes while the download continues.
        var download = Ocr.DownloadAsync();
        if (!Ocr.DownloadInBackground) await download;
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private async Task TakeFirstScreenshot()
    {
        await Finish();
        await runCommand("Capture region");
    }

    [RelayCommand]
    private async Task OpenSettings()
    {
        await Finish();
        await runCommand("Settings");
    }
}
