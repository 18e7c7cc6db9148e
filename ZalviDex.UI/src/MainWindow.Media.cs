/*
 * Adds the video converter and update check buttons to the command panel. The update check runs
 * UpdateChecker against the configured feed, writes its progress and outcome into a status text
 * block below the buttons, and shows a modal DownloaderWindow when a newer version is found.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views;

namespace ZalviDex.UI;

/// <summary>
/// The main window's video converter and update check.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Created by AddMediaCommands; CheckForUpdatesAsync relies on it through the null-forgiving
    /// operator, so that method must run first.
    /// </summary>
    private SelectableTextBlock? _updateResultText;

    private void AddMediaCommands()
    {
        // The converter window opens without an owner dialog wait, so the command finishes at
        // once.
        AddCommand("Video converter", () =>
        {
            var window = new VideoConverterWindow();
            window.Initialize(new VideoConverterViewModel());
            return ShowTool(window);
        });
        AddCommand("Check for updates", CheckForUpdatesAsync);
        _updateResultText = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 0) };
        CommandPanel.Children.Add(_updateResultText);
    }

    private async Task CheckForUpdatesAsync()
    {
        // A new checker is built on each click, so a changed UpdateFeedUrl takes effect without a
        // restart; downloads go to an Updates folder under the personal folder.
        var checker = new UpdateChecker(SettingsManager.Settings.UpdateFeedUrl, AppResources.Version, Path.Combine(SettingsManager.PersonalFolder, "Updates"));
        _updateResultText!.Text = "Checking for updates...";
        try
        {
            await checker.CheckUpdateAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or System.Text.Json.JsonException or KeyNotFoundException or UriFormatException)
        {
            _updateResultText.Text = $"Could not read the update feed \"{checker.FeedUrl}\" (UpdateFeedUrl in ApplicationConfig.json): {ex.Message}";
            return;
        }
        // An up-to-date result still names the feed's latest version, which helps tell an old feed
        // from a current build.
        if (!checker.IsUpdateAvailable)
        {
            _updateResultText.Text = $"{AppResources.ProductNameWithVersion} is up to date (the feed names {checker.LatestVersion}).";
            return;
        }
        // This text stays visible while the modal download dialog is open.
        _updateResultText.Text = $"Downloading version {checker.LatestVersion}...";
        // The dialog's bool result chooses the final text: true reports the download path, false
        // or a closed dialog reports an unfinished download.
        _updateResultText.Text = await new DownloaderWindow(checker).ShowDialog<bool>(this)
            ? $"Version {checker.LatestVersion} downloaded to {checker.DownloadPath}"
            : $"The download of version {checker.LatestVersion} did not finish.";
    }
}
