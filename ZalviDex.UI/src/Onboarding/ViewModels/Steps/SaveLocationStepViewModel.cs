using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Core;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Onboarding.ViewModels.Steps;

/// <summary>
/// Where captures are saved: a folder, with a subfolder named after today's date when chosen.
/// </summary>
public partial class SaveLocationStepViewModel : ViewModelBase
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPreview), nameof(PreviewPath), nameof(IsPathWritable))]
    private string _screenshotsFolder = SettingsManager.Settings.DefaultFolderDestinationPath;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewPath), nameof(IsPathWritable))]
    private bool _useDateSubfolder;

    public Func<Task<string?>>? BrowseFolderCallback { get; set; }

    public bool ShowPreview => !string.IsNullOrWhiteSpace(ScreenshotsFolder);

    public string PreviewPath => UseDateSubfolder ? Path.Combine(ScreenshotsFolder, DateTime.Now.ToString("yyyy-MM-dd")) : ScreenshotsFolder;

    /// <summary>
    /// Whether a file can be made in the folder, or in its nearest existing parent when it does not exist yet.
    /// </summary>
    public bool IsPathWritable
    {
        get
        {
            try
            {
                var folder = Path.GetFullPath(PreviewPath);
                while (!Directory.Exists(folder)) folder = Path.GetDirectoryName(folder)!;
                using (File.Create(Path.Combine(folder, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose)) { }
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return false;
            }
        }
    }

    public string Summary => $"Screenshots are saved in {PreviewPath}";

    [RelayCommand]
    private async Task BrowseFolder()
    {
        if (BrowseFolderCallback != null && await BrowseFolderCallback() is { } folder) ScreenshotsFolder = folder;
    }

    /// <summary>
    /// Makes the folder the default save folder of captures.
    /// </summary>
    public void Apply()
    {
        SettingsManager.Settings.DefaultFolderDestinationPath = PreviewPath;
        if (IsPathWritable) Directory.CreateDirectory(PreviewPath);
    }
}
