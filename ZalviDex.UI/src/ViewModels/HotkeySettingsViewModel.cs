/*
 * Presents HotkeyManager's workflow list as rows and edits that list in place. Each command
 * changes _manager.Workflows. Apply then rebuilds every row, reselects the given workflow,
 * re-registers all hotkeys and saves, so the rows always follow the list order. Rows reread their
 * text when the manager raises HotkeysRegistered.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Core;
using ZalviDex.Platform.Abstractions;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// One workflow row: its job, its hotkey and the state of that hotkey's registration.
    /// </summary>
    public class HotkeyItemViewModel(HotkeySettings model) : ViewModelBase
    {
        public HotkeySettings Model { get; } = model;

        /// <summary>
        /// Falls back from the description to the job name, then to a placeholder when both are
        /// empty.
        /// </summary>
        public string Description =>
            !string.IsNullOrEmpty(Model.Description) ? Model.Description : Model.Job.Length > 0 ? Model.Job : "New workflow (Edit to choose a job)";

        public string HotkeyText => Model.Hotkey.ToString();

        public HotkeyStatus Status => Model.Hotkey.Status;

        public string StatusText => Status switch
        {
            HotkeyStatus.Registered => "Registered",
            HotkeyStatus.Failed => "Failed: the hotkey is already in use",
            HotkeyStatus.UnsupportedPlatform => "Global hotkeys are not available here",
            HotkeyStatus.Recording => "Recording...",
            _ => "No hotkey"
        };

        /// <summary>
        /// An empty property name tells bindings that every property may have changed, so the
        /// hotkey text and status are read again.
        /// </summary>
        public void Refresh() => OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// The hotkeys page: the workflow list of HotkeyManager; every change is registered and saved at once.
    /// </summary>
    public partial class HotkeySettingsViewModel : ViewModelBase
    {
        private readonly HotkeyManager _manager = HotkeyManager.Instance;

        [ObservableProperty] private HotkeyItemViewModel? _selectedHotkey;

        public HotkeySettingsViewModel()
        {
            Hotkeys = new(_manager.Workflows.Select(w => new HotkeyItemViewModel(w)));
            _manager.HotkeysRegistered += () =>
            {
                foreach (var item in Hotkeys) item.Refresh();
            };
        }

        public ObservableCollection<HotkeyItemViewModel> Hotkeys { get; }

        /// <summary>
        /// Appends at the end of the list and selects the new workflow.
        /// </summary>
        [RelayCommand]
        private void AddHotkey() => Insert(_manager.Workflows.Count, new HotkeySettings());

        [RelayCommand]
        private void RemoveHotkey()
        {
            if (SelectedHotkey == null) return;
            _manager.Workflows.Remove(SelectedHotkey.Model);
            // Passing null leaves no row selected after the rebuild.
            Apply(null);
        }

        [RelayCommand]
        private void DuplicateHotkey()
        {
            if (SelectedHotkey == null) return;
            var copy = SelectedHotkey.Model.Clone();
            // The clone takes the Id of a fresh HotkeySettings, so the copy does not share the
            // source's Id; it is placed right after the source.
            copy.Id = new HotkeySettings().Id;
            Insert(_manager.Workflows.IndexOf(SelectedHotkey.Model) + 1, copy);
        }

        [RelayCommand]
        private void MoveUp() => Move(-1);

        [RelayCommand]
        private void MoveDown() => Move(1);

        [RelayCommand]
        private void ResetHotkeys()
        {
            _manager.Workflows = HotkeyManager.CreateDefaults();
            Apply(null);
        }

        private void Move(int offset)
        {
            if (SelectedHotkey == null) return;
            var workflow = SelectedHotkey.Model;
            int index = _manager.Workflows.IndexOf(workflow) + offset;
            // Example: with three workflows and the last one selected, MoveDown gives index 3,
            // which is out of range, so nothing moves. Removing before inserting works in both
            // directions: moving index 0 down removes it, then inserts it at 1, after the former
            // second item.
            if (index < 0 || index >= _manager.Workflows.Count) return;
            _manager.Workflows.Remove(workflow);
            Insert(index, workflow);
        }

        private void Insert(int index, HotkeySettings workflow)
        {
            _manager.Workflows.Insert(index, workflow);
            Apply(workflow);
        }

        private void Apply(HotkeySettings? select)
        {
            Hotkeys.Clear();
            foreach (var workflow in _manager.Workflows) Hotkeys.Add(new HotkeyItemViewModel(workflow));
            // Matched by reference to the model, because the rows are new objects after the
            // rebuild.
            SelectedHotkey = Hotkeys.FirstOrDefault(h => h.Model == select);
            // Every change re-registers all hotkeys, then saves the list.
            _manager.RegisterHotkeys();
            _manager.Save();
        }
    }
}
