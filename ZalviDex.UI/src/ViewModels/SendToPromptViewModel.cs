/*
 * Sorts the paths the program was started with into folders and files, then derives everything the
 * prompt shows from that split and the task's folder policy: the selection kind, the remember
 * scope, the expanded file and image lists, which actions are enabled, and the summary texts. All
 * of it is computed once in the constructor and never changes afterwards. Each command only
 * records a SendToAction in ChosenAction and raises RequestClose, so the caller reads the choice
 * after the prompt closes.
 */
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Core;
using ZalviDex.Core.Uploaders;
using ZalviDex.Uploaders.PluginSdk;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// The files and folders the program was started with ("Send to" / "Open with") and the action chosen for them.
    /// </summary>
    public partial class SendToPromptViewModel : ViewModelBase
    {
        public SendToPromptViewModel(IReadOnlyList<string> paths, TaskSettings settings)
        {
            // A path counts as a folder only if it exists as a directory at this moment; every
            // other path, including one that no longer exists, is treated as a file.
            Folders = paths.Where(Directory.Exists).ToList();
            // Except also drops duplicates, so a file sent twice is counted once, both in the
            // summary and in Files.
            var files = paths.Except(Folders).ToList();
            // With no folders the kind is AllFiles, even when the path list is empty.
            Kind = Folders.Count == 0 ? SendToSelectionKind.AllFiles : files.Count == 0 ? SendToSelectionKind.AllFolders : SendToSelectionKind.Mixed;
            // This needs at least one file, so a selection of only folders is never "all images".
            var allImages = files.Count > 0 && files.All(IsImage);
            Scope = Kind switch
            {
                SendToSelectionKind.AllFolders => SendToRememberScope.AllFolders,
                SendToSelectionKind.Mixed => SendToRememberScope.MixedFilesAndFolders,
                _ => allImages ? SendToRememberScope.ImageOnlyFiles : SendToRememberScope.AllFiles,
            };
            var option = settings.SendToFolderPolicy == SendToFolderPolicy.IncludeFilesRecursively ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Loose files come first, then the files of each folder in the order the folders were
            // sent, sorted within each folder; ToList runs the enumeration now.
            Files = settings.SendToFolderPolicy == SendToFolderPolicy.DoNotExpandFolders
                ? files
                : files.Concat(Folders.SelectMany(folder => Directory.EnumerateFiles(folder, "*", option).Order())).ToList();
            Images = Files.Where(IsImage).ToList();
            // Only the sent items themselves decide this, so images found inside a folder do not
            // enable the editor or pinning.
            CanOpenInImageEditor = CanPinToScreen = allImages && Kind == SendToSelectionKind.AllFiles;
            CanIndexFolder = Kind == SendToSelectionKind.AllFolders;
            // Parts with a count of zero are left out, and the noun gets an "s" unless its count
            // is 1: 2 files and 1 folder give "2 files and 1 folder", and 3 folders alone give "3
            // folders".
            SelectionSummary = string.Join(" and ", new[] { (files.Count, "file"), (Folders.Count, "folder") }
                .Where(part => part.Item1 > 0).Select(part => $"{part.Item1} {part.Item2}{(part.Item1 == 1 ? "" : "s")}"));
            SelectionDetail = string.Join(", ", paths.Select(Path.GetFileName));
            SelectionKindDisplay = Kind switch
            {
                SendToSelectionKind.AllFiles => allImages ? "Images only" : "Files only",
                SendToSelectionKind.AllFolders => "Folders only",
                _ => "Files and folders",
            };
            // The count is taken after expansion; the default branch covers
            // IncludeFilesRecursively.
            ActionScopeDescription = $"Upload takes {Files.Count} file(s); folders are {settings.SendToFolderPolicy switch
            {
                SendToFolderPolicy.DoNotExpandFolders => "not expanded",
                SendToFolderPolicy.IncludeTopLevelFiles => "expanded to their top-level files",
                _ => "expanded to all their files",
            }}.";
            IndexFolderButtonText = Folders.Count == 1 ? "Index folder" : $"Index {Folders.Count} folders";
        }

        public event Action? RequestClose;

        public SendToSelectionKind Kind { get; }
        public SendToRememberScope Scope { get; }
        public IReadOnlyList<string> Folders { get; }

        /// <summary>The sent files plus those of the sent folders, as the folder policy says.</summary>
        public IReadOnlyList<string> Files { get; }
        public IReadOnlyList<string> Images { get; }
        /// <summary>
        /// Stays Cancel if the prompt is closed without a command.
        /// </summary>
        public SendToAction ChosenAction { get; private set; } = SendToAction.Cancel;

        public string SelectionSummary { get; }
        public string SelectionDetail { get; }
        public string SelectionKindDisplay { get; }
        public string ActionScopeDescription { get; }
        public bool CanOpenInImageEditor { get; }
        public bool CanPinToScreen { get; }
        public bool CanIndexFolder { get; }
        public string IndexFolderButtonText { get; }
        public string UploadNowDescription => "Upload each file to its default destination, then run the after-upload tasks.";
        public string UploadContentDescription => "Upload the files from the main window's upload part.";
        public string ImageEditorDescription => "Open the images in the desktop's image editor.";
        public string PinToScreenDescription => "Show each image in a window that stays on top.";
        public string IndexFolderDescription => "Open the folder index window with each folder.";

        private static bool IsImage(string path) => UploadService.GetCategory(path) == UploaderCategory.Image;

        [RelayCommand]
        private void UploadContent() => Choose(SendToAction.UploadNow);

        [RelayCommand]
        private void ShowInUploadContent() => Choose(SendToAction.OpenUploadContent);

        [RelayCommand]
        private void OpenInImageEditor() => Choose(SendToAction.OpenImageEditor);

        [RelayCommand]
        private void PinToScreen() => Choose(SendToAction.PinToScreen);

        [RelayCommand]
        private void IndexFolder() => Choose(SendToAction.IndexFolders);

        [RelayCommand]
        private void Cancel() => Choose(SendToAction.Cancel);

        /// <summary>
        /// The action is stored before RequestClose fires, so a handler already sees it.
        /// </summary>
        private void Choose(SendToAction action)
        {
            ChosenAction = action;
            RequestClose?.Invoke();
        }
    }
}
