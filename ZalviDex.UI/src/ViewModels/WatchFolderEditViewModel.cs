/*
 * Edits one WatchFolderSettings object in a dialog. The constructor copies the model's fields into
 * observable properties, and Save writes them back only when all are valid, then closes with true.
 * Errors stay hidden until the first Save attempt. From then on, each change to the path, filter
 * or workflow raises a change for every property, so the error texts and CanSave are evaluated
 * again. Only workflows whose job is UploadFile are offered.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Core;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// A workflow a watch folder can hand its files to: one whose job takes a file.
    /// </summary>
    public record WatchFolderWorkflow(string Id, string Name)
    {
        /// <summary>
        /// Uses the description when it has any text; otherwise the job followed by the hotkey in
        /// parentheses.
        /// </summary>
        public static string NameOf(HotkeySettings workflow) => workflow.Description.Length > 0 ? workflow.Description : $"{workflow.Job} ({workflow.Hotkey})";
    }

    /// <summary>
    /// Adds or edits one watch folder; Save checks the fields, shows what is wrong, and writes them to the model.
    /// </summary>
    public partial class WatchFolderEditViewModel : ViewModelBase
    {
        private readonly WatchFolderSettings _model;
        /// <summary>
        /// Stays false until Save first runs, so a fresh dialog shows no errors while the user
        /// fills it in.
        /// </summary>
        private bool _showErrors;

        [ObservableProperty] private string _folderPath;
        [ObservableProperty] private string _filter;
        [ObservableProperty] private WatchFolderWorkflow? _selectedWorkflow;
        [ObservableProperty] private bool _includeSubdirectories;
        [ObservableProperty] private bool _moveFilesToScreenshotsFolder;
        [ObservableProperty] private bool _convertMovToMp4BeforeProcessing;
        [ObservableProperty] private bool _enabled;

        public WatchFolderEditViewModel(WatchFolderSettings model, bool isNew)
        {
            _model = model;
            Title = isNew ? "Add watch folder" : "Edit watch folder";
            // Each entry keeps the workflow's Id, which is what Save stores in the model.
            Workflows = HotkeyManager.Instance.Workflows.Where(w => w.Job == WorkflowJobs.UploadFile)
                .Select(w => new WatchFolderWorkflow(w.Id, WatchFolderWorkflow.NameOf(w))).ToList();
            // The backing fields are set directly, so no change handlers run during construction.
            _folderPath = model.FolderPath;
            _filter = model.Filter;
            // An existing folder whose stored id matches no workflow gets no selection, and Save
            // then reports it. A new folder defaults to the first workflow, or to none when the
            // list is empty.
            _selectedWorkflow = Workflows.FirstOrDefault(w => w.Id == model.WorkflowId) ?? (isNew ? Workflows.FirstOrDefault() : null);
            _includeSubdirectories = model.IncludeSubdirectories;
            _moveFilesToScreenshotsFolder = model.MoveFilesToScreenshotsFolder;
            _convertMovToMp4BeforeProcessing = model.ConvertMovToMp4BeforeProcessing;
            _enabled = model.Enabled;
        }

        public Action<bool>? CloseRequested { get; set; }
        public Func<Task<string?>>? BrowseFolderRequester { get; set; }

        public string Title { get; }
        public IReadOnlyList<WatchFolderWorkflow> Workflows { get; }

        public string? FolderPathError => !_showErrors ? null
            : string.IsNullOrWhiteSpace(FolderPath) ? "Enter the folder to watch."
            : !Directory.Exists(FolderPath) ? "This folder does not exist." : null;

        public bool HasFolderPathError => FolderPathError != null;

        /// <summary>
        /// Patterns are split on semicolons, trimmed and stripped of blanks: "*.png; *.jpg" gives
        /// two patterns, while " ; " gives none and is an error.
        /// </summary>
        public string? FilterError => _showErrors && Filter.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length == 0
            ? "Enter at least one pattern." : null;

        public bool HasFilterError => FilterError != null;

        /// <summary>
        /// When no workflow qualifies, nothing can be chosen, so the message points to the Hotkeys
        /// page instead.
        /// </summary>
        public string? WorkflowError => !_showErrors || SelectedWorkflow != null ? null
            : Workflows.Count == 0 ? $"Add a workflow with the \"{WorkflowJobs.UploadFile}\" job on the Hotkeys page first." : "Choose a workflow.";

        public bool HasWorkflowError => WorkflowError != null;

        public bool CanSave => !HasFolderPathError && !HasFilterError && !HasWorkflowError;

        /// <summary>
        /// An empty property name tells bindings that every property changed, which refreshes the
        /// computed error properties and CanSave.
        /// </summary>
        partial void OnFolderPathChanged(string value) => OnPropertyChanged(string.Empty);

        partial void OnFilterChanged(string value) => OnPropertyChanged(string.Empty);

        partial void OnSelectedWorkflowChanged(WatchFolderWorkflow? value) => OnPropertyChanged(string.Empty);

        [RelayCommand]
        private async Task BrowseFolder()
        {
            // A null result from the picker leaves the current path unchanged.
            if (BrowseFolderRequester != null && await BrowseFolderRequester() is { } folder)
            {
                FolderPath = folder;
            }
        }

        /// <summary>
        /// The model is left untouched, since the edits live only in this view model until Save.
        /// </summary>
        [RelayCommand]
        private void Cancel() => CloseRequested?.Invoke(false);

        [RelayCommand]
        private void Save()
        {
            _showErrors = true;
            // Raising every property first makes the now-visible errors appear even when the check
            // fails.
            OnPropertyChanged(string.Empty);
            if (!CanSave) return;
            // The path is stored trimmed; the filter is stored as typed.
            _model.FolderPath = FolderPath.Trim();
            _model.Filter = Filter;
            // Not null here: with errors shown, CanSave is false whenever no workflow is selected.
            _model.WorkflowId = SelectedWorkflow!.Id;
            _model.IncludeSubdirectories = IncludeSubdirectories;
            _model.MoveFilesToScreenshotsFolder = MoveFilesToScreenshotsFolder;
            _model.ConvertMovToMp4BeforeProcessing = ConvertMovToMp4BeforeProcessing;
            _model.Enabled = Enabled;
            CloseRequested?.Invoke(true);
        }
    }
}
