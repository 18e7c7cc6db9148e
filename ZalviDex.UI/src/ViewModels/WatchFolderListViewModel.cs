/*
 * Lists the watch folders stored in the settings as rows of display text. The user adds, edits or
 * removes them through an edit dialog that the view supplies. After any accepted change,
 * ApplyAsync saves the settings, restarts the watch folder daemon and rebuilds the rows.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Core;
using ZalviDex.Platform.Abstractions;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// Pairs the settings object with its one-line display text.
    /// </summary>
    public record WatchFolderRow(WatchFolderSettings Model, string Text);

    /// <summary>
    /// The watch folders of the settings; every change is saved with the settings and the watching restarted.
    /// </summary>
    public partial class WatchFolderListViewModel : ViewModelBase
    {
        [ObservableProperty] private WatchFolderRow? _selectedRow;

        public WatchFolderListViewModel() => Refresh();

        public ObservableCollection<WatchFolderRow> Rows { get; } = new();

        /// <summary>
        /// Shows the edit dialog; true when it was saved.
        /// </summary>
        public Func<WatchFolderEditViewModel, Task<bool>>? EditRequester { get; set; }

        private static List<WatchFolderSettings> WatchFolders => SettingsManager.Settings.WatchFolders;

        [RelayCommand]
        private async Task Add()
        {
            // The new object joins the settings list only when the dialog returns true, so a
            // cancelled add leaves nothing behind.
            var folder = new WatchFolderSettings();
            if (EditRequester != null && await EditRequester(new WatchFolderEditViewModel(folder, true)))
            {
                WatchFolders.Add(folder);
                await ApplyAsync();
            }
        }

        [RelayCommand]
        private async Task Edit()
        {
            // The edit dialog writes straight into the selected settings object, so only saving
            // and restarting remain here.
            if (SelectedRow != null && EditRequester != null && await EditRequester(new WatchFolderEditViewModel(SelectedRow.Model, false)))
            {
                await ApplyAsync();
            }
        }

        [RelayCommand]
        private async Task Remove()
        {
            // Removal is by reference, and nothing is applied if the object was not in the list.
            if (SelectedRow != null && WatchFolders.Remove(SelectedRow.Model))
            {
                await ApplyAsync();
            }
        }

        private async Task ApplyAsync()
        {
            SettingsManager.SaveSettings();
            await WatchFolderDaemonService.Instance.RestartAsync(WatchFolderDaemonScope.User, SettingsManager.PersonalFolder, false, TimeSpan.FromSeconds(5));
            Refresh();
        }

        private void Refresh()
        {
            // Rows are rebuilt from scratch as path, filter, an arrow and the workflow name, for
            // example "Shots   *.png   → Upload   (off)" for a disabled folder. An id with no
            // matching workflow shows "no workflow".
            Rows.Clear();
            foreach (var folder in WatchFolders)
            {
                var workflow = HotkeyManager.Instance.Workflows.FirstOrDefault(w => w.Id == folder.WorkflowId);
                Rows.Add(new WatchFolderRow(folder, $"{folder.FolderPath}   {folder.Filter}   → {(workflow != null ? WatchFolderWorkflow.NameOf(workflow) : "no workflow")}{(folder.Enabled ? "" : "   (off)")}"));
            }
        }
    }
}
