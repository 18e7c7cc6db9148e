/*
 * Backs the workflow settings dialog by editing a clone of the given workflow. The category and
 * job lists, the description, the hotkey and the task and index-folder view models all work on
 * that clone. The chosen job is stored as its title in the clone's Job. Save copies the edited
 * fields back into the original and saves the settings, but does not register hotkeys.
 */
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Core;
using ZalviDex.UI.Services;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// Groups the jobs of one category for the category list.
    /// </summary>
    public class JobCategoryViewModel(string name, IEnumerable<HotkeyItemViewModel> jobs)
    {
        public string Name { get; } = name;
        public IReadOnlyList<HotkeyItemViewModel> Jobs { get; } = jobs.ToList();
    }

    /// <summary>
    /// Edits a copy of a workflow; Save copies it back, so a cancelled dialog leaves the workflow as it was.
    /// </summary>
    public partial class WorkflowEditorViewModel : ViewModelBase
    {
        private readonly HotkeySettings _workflow;
        private readonly HotkeySettings _edit;

        [ObservableProperty] private JobCategoryViewModel? _selectedCategory;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HotkeyText))]
        private bool _isRecording;

        public WorkflowEditorViewModel(HotkeySettings workflow)
        {
            _workflow = workflow;
            _edit = workflow.Clone();
            TaskSettings = new TaskSettingsViewModel(_edit);
            IndexFolderSettings = UiViewModelFactoryAccessor.GetRequired().CreateIndexFolderViewModel(_edit.IndexFolderSettings, true);
            // Each job is wrapped around a new HotkeySettings holding only its title. These items
            // serve only for display and selection and are matched to the clone by Job.
            Categories = WorkflowJobs.All.GroupBy(j => j.Category)
                .Select(g => new JobCategoryViewModel(g.Key, g.Select(j => new HotkeyItemViewModel(new HotkeySettings { Job = j.Title }))))
                .ToList();
            // Starts on the category that holds the current job, or on none when no category has
            // it.
            _selectedCategory = Categories.FirstOrDefault(c => c.Jobs.Any(j => j.Model.Job == _edit.Job));
        }

        public string Title => "Workflow settings";
        public string WorkflowId => _edit.Id;
        public IReadOnlyList<JobCategoryViewModel> Categories { get; }
        public TaskSettingsViewModel TaskSettings { get; }
        public IndexFolderViewModel IndexFolderSettings { get; }

        public string Description
        {
            get => _edit.Description;
            // SetProperty compares with the clone's value, and writes and notifies only on a
            // change.
            set => SetProperty(_edit.Description, value, v => _edit.Description = v);
        }

        public HotkeyItemViewModel? SelectedJob
        {
            // Null when the selected category does not contain the current job, for example right
            // after switching category.
            get => SelectedCategory?.Jobs.FirstOrDefault(j => j.Model.Job == _edit.Job);
            set
            {
                // A null from the list is ignored, so the job already chosen is kept.
                if (value == null) return;
                _edit.Job = value.Model.Job;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SelectedJobDescription));
                // The task settings depend on the job, so they are refreshed after it changes.
                TaskSettings.Refresh();
            }
        }

        public string SelectedJobDescription => WorkflowJobs.Find(_edit.Job)?.Description ?? "Choose a category, then a task.";

        public string HotkeyText => IsRecording ? "Press a key combination..." : _edit.Hotkey.ToString();

        public Key SelectedKey
        {
            get => _edit.Hotkey.Key;
            set
            {
                // Writes into the clone's hotkey and refreshes HotkeyText, which is what the view
                // shows.
                _edit.Hotkey.Key = value;
                OnPropertyChanged(nameof(HotkeyText));
            }
        }

        public KeyModifiers SelectedModifiers
        {
            get => _edit.Hotkey.Modifiers;
            set
            {
                _edit.Hotkey.Modifiers = value;
                OnPropertyChanged(nameof(HotkeyText));
            }
        }

        partial void OnIsRecordingChanged(bool value)
        {
            // The global hotkeys are suspended while a combination is recorded and registered
            // again when recording ends.
            if (value) HotkeyManager.Instance.Suspend();
            else HotkeyManager.Instance.RegisterHotkeys();
        }

        /// <summary>
        /// The job list follows the category, so SelectedJob is read again.
        /// </summary>
        partial void OnSelectedCategoryChanged(JobCategoryViewModel? value) => OnPropertyChanged(nameof(SelectedJob));

        [RelayCommand]
        private void ClearHotkey()
        {
            SelectedKey = Key.None;
            SelectedModifiers = KeyModifiers.None;
        }

        /// <summary>
        /// Copies the edits into the workflow and saves the effects presets they may have changed.
        /// </summary>
        public void Save()
        {
            // Fields are copied one by one, so the clone's other fields, such as its Id, are not
            // written back. Hotkey, TaskSettings and IndexFolderSettings are handed over as the
            // clone's objects.
            _workflow.Job = _edit.Job;
            _workflow.Description = _edit.Description;
            _workflow.Hotkey = _edit.Hotkey;
            _workflow.TaskSettings = _edit.TaskSettings;
            _workflow.IndexFolderSettings = _edit.IndexFolderSettings;
            _workflow.LinuxRecordingBackend = _edit.LinuxRecordingBackend;
            SettingsManager.SaveSettings();
        }
    }
}
