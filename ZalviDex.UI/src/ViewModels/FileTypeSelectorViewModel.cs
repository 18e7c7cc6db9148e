/*
 * Manages which file extensions one uploader instance takes within its category and saves each
 * choice at once. Refresh builds one item per category type and marks types held by other
 * instances of the same category. Each item's IsSelected setter calls SetSelected, which edits the
 * instance's FileTypes, saves through UploadService and calls Update. Update refreshes the
 * selected list, the conflict message and the scope text. An empty FileTypes list means the
 * instance takes every type.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalviDex.Core.Uploaders;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// HasConflict is false, with an empty Message, when no selected type is shared.
    /// </summary>
    public record FileTypeConflict(bool HasConflict, string Message);

    /// <summary>
    /// The file types of an instance: all of its category, or the picked ones. Types another instance of the
    /// category picked are blocked; picking one anyway (as a duplicate does) shows the conflict.
    /// </summary>
    public partial class FileTypeSelectorViewModel : ViewModelBase
    {
        private readonly UploaderInstanceViewModel _owner;

        [ObservableProperty] private bool _handleAllFileTypes;
        [ObservableProperty] private IReadOnlyList<FileTypeItemViewModel> _availableFileTypes = [];
        [ObservableProperty] private FileTypeConflict _fileTypeConflict = new(false, string.Empty);
        [ObservableProperty] private string _fileTypeScopeText = string.Empty;

        public FileTypeSelectorViewModel(UploaderInstanceViewModel owner)
        {
            _owner = owner;
        }

        public ObservableCollection<string> SelectedFileTypes { get; } = new();

        private DestinationInstance Instance => _owner.Instance;

        /// <summary>
        /// Maps each type held by another instance of the same category to those instances' names,
        /// ignoring case; the current instance is left out. A type that no other instance holds
        /// yields an empty sequence. Example: if instance B has "PNG" and "jpg", taken["png"] is
        /// ["B"].
        /// </summary>
        private ILookup<string, string> TakenTypes => UploadService.Instance.GetInstances(_owner.Category.Category).Where(item => item != Instance)
            .SelectMany(item => item.FileTypes.Select(type => (type, item.Name))).ToLookup(pair => pair.type, pair => pair.Name, StringComparer.OrdinalIgnoreCase);

        public void Refresh()
        {
            // Setting this to true here clears nothing, because the change handler clears only
            // when FileTypes is non-empty.
            HandleAllFileTypes = Instance.FileTypes.Count == 0;
            var taken = TakenTypes;
            AvailableFileTypes = UploadService.GetFileTypes(_owner.Category.Category).Select(type => new FileTypeItemViewModel(this, type, Instance.FileTypes.Contains(type, StringComparer.OrdinalIgnoreCase))
            {
                IsBlocked = taken[type].Any() && !Instance.FileTypes.Contains(type, StringComparer.OrdinalIgnoreCase),
                ToolTipText = taken[type].Any() ? $"Handled by {string.Join(", ", taken[type])}" : null
            }).ToList();
            Update();
        }

        internal void SetSelected(string type, bool selected)
        {
            // Removing every case-insensitive match first keeps at most one entry per type, stored
            // in the item's casing; deselecting just skips the Add.
            Instance.FileTypes.RemoveAll(item => string.Equals(item, type, StringComparison.OrdinalIgnoreCase));
            if (selected)
            {
                Instance.FileTypes.Add(type);
            }

            UploadService.Instance.Save();
            Update();
        }

        /// <summary>
        /// Only turning the flag on acts: it clears the list, saves and rebuilds the items. Turning
        /// it off stores nothing; the list stays empty, which still means all types, until a type
        /// is picked.
        /// </summary>
        partial void OnHandleAllFileTypesChanged(bool value)
        {
            if (value && Instance.FileTypes.Count > 0)
            {
                Instance.FileTypes.Clear();
                UploadService.Instance.Save();
                Refresh();
            }
        }

        private void Update()
        {
            SelectedFileTypes.Clear();
            foreach (var type in Instance.FileTypes)
            {
                SelectedFileTypes.Add(type);
            }

            var taken = TakenTypes;
            var clashes = Instance.FileTypes.Where(type => taken[type].Any()).ToList();
            // Example: this instance holds png and gif, and B also holds png; the message reads
            // ".png also handled by B; uploads use the first instance in the list."
            FileTypeConflict = new FileTypeConflict(clashes.Count > 0, clashes.Count == 0 ? string.Empty
                : $"{string.Join(", ", clashes.Select(type => "." + type))} also handled by {string.Join(", ", clashes.SelectMany(type => taken[type]).Distinct())}; uploads use the first instance in the list.");
            FileTypeScopeText = Instance.FileTypes.Count == 0
                ? $"All {_owner.Category.Name} files"
                : string.Join(", ", Instance.FileTypes.Select(type => "." + type));
        }
    }

    public partial class FileTypeItemViewModel : ViewModelBase
    {
        private readonly FileTypeSelectorViewModel _selector;
        private bool _isSelected;

        public FileTypeItemViewModel(FileTypeSelectorViewModel selector, string displayName, bool isSelected)
        {
            _selector = selector;
            DisplayName = displayName;
            // Set through the field, not the property, so building items never calls SetSelected
            // and never saves.
            _isSelected = isSelected;
        }

        public string DisplayName { get; }
        public bool IsBlocked { get; init; }
        public string? ToolTipText { get; init; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (SetProperty(ref _isSelected, value))
                {
                    _selector.SetSelected(DisplayName, value);
                }
            }
        }
    }
}
