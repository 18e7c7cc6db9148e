using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.UI.Services;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Onboarding.ViewModels.Steps;

/// <summary>
/// A language of the OCR step; Category shows whether it is installed, else its download size.
/// </summary>
public partial class OcrLanguageOption(LanguageOption lang, int sizeMb, bool isInstalled) : ObservableObject
{
    public LanguageOption Lang { get; } = lang with { Category = isInstalled ? "Installed" : $"{sizeMb} MB" };

    public int SizeMb { get; } = sizeMb;

    public bool IsInstalled { get; } = isInstalled;

    [ObservableProperty] private bool _isSelected = isInstalled;
}

/// <summary>
/// The OCR languages: the common Tesseract languages and the installed ones; the chosen ones that are missing are
/// downloaded when the wizard finishes.
/// </summary>
public partial class OcrStepViewModel : ViewModelBase
{
    public const int SizeThresholdMb = 200;

    private static readonly (LanguageOption Lang, int SizeMb)[] Catalog =
    [
        (new("eng", "English", "English"), 23), (new("deu", "German", "Deutsch"), 15), (new("fra", "French", "Français"), 14),
        (new("spa", "Spanish", "Español"), 17), (new("ita", "Italian", "Italiano"), 15), (new("por", "Portuguese", "Português"), 15),
        (new("rus", "Russian", "Русский"), 20), (new("ara", "Arabic", "العربية"), 8), (new("hin", "Hindi", "हिन्दी"), 12),
        (new("jpn", "Japanese", "日本語"), 34), (new("kor", "Korean", "한국어"), 15), (new("chi_sim", "Chinese (Simplified)", "简体中文"), 42),
    ];

    [ObservableProperty] private bool _downloadInBackground = true;

    public OcrStepViewModel()
    {
        var installed = OcrLanguageData.CreateService().GetAvailableLanguages();
        AvailableLanguages =
        [
            .. Catalog.Select(entry => new OcrLanguageOption(entry.Lang, entry.SizeMb, installed.Any(l => l.Code == entry.Lang.Code))),
            .. installed.Where(l => Catalog.All(entry => entry.Lang.Code != l.Code)).Select(l => new OcrLanguageOption(new(l.Code, l.DisplayName, l.DisplayName), 0, true)),
        ];
    }

    public IReadOnlyList<OcrLanguageOption> AvailableLanguages { get; }

    private IEnumerable<OcrLanguageOption> Selected => AvailableLanguages.Where(o => o.IsSelected);

    public int TotalSizeMb => Selected.Where(o => !o.IsInstalled).Sum(o => o.SizeMb);

    public bool IsOverSizeThreshold => TotalSizeMb > SizeThresholdMb;

    public string Summary => $"OCR languages: {string.Join(", ", Selected.Select(o => o.Lang.DisplayName))}";

    /// <summary>
    /// The check box has already changed the selection; this only recounts the size.
    /// </summary>
    [RelayCommand]
    private void ToggleLanguage(string code)
    {
        OnPropertyChanged(nameof(TotalSizeMb));
        OnPropertyChanged(nameof(IsOverSizeThreshold));
    }

    /// <summary>
    /// Downloads the chosen languages that are not installed; the first download also copies the installed chosen
    /// ones from tesseract's folder, because OCR then reads only the downloaded folder. The main window's status line
    /// names the languages that could not be downloaded.
    /// </summary>
    public async Task DownloadAsync()
    {
        var options = Selected.Where(o => !o.IsInstalled).ToList();
        if (options.Count > 0 && !Directory.Exists(OcrLanguageData.Folder)) options = Selected.ToList();
        var failed = new List<string>();
        foreach (var option in options)
        {
            try
            {
                if (option.IsInstalled) OcrLanguageData.CopyInstalled(option.Lang.Code);
                else await OcrLanguageData.DownloadAsync(option.Lang.Code);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                DebugHelper.WriteException(ex, $"OCR language data {option.Lang.Code} could not be downloaded");
                failed.Add(option.Lang.DisplayName);
            }
        }
        if (failed.Count > 0) CaptureManager.Report($"OCR languages could not be downloaded: {string.Join(", ", failed)}");
    }
}
