using System;
using ZalviDex.Platform.Abstractions;

namespace ZalviDex.Core
{
    /// <summary>
    /// How a batch of send-to items is opened when several files arrive at once.
    /// </summary>
    public enum SendToBatchExecutionPolicy
    {
        OpenAllImmediately,
        OpenSequentially,
        ConfirmBeforeOpeningMoreThanThreshold
    }

    /// <summary>
    /// Classifies a send-to selection by whether it holds files, folders or both.
    /// </summary>
    public enum SendToSelectionKind
    {
        AllFiles,
        AllFolders,
        Mixed
    }

    /// <summary>
    /// Controls whether folders in a send-to selection are expanded into their files.
    /// </summary>
    public enum SendToFolderPolicy
    {
        DoNotExpandFolders,
        IncludeTopLevelFiles,
        IncludeFilesRecursively
    }

    /// <summary>
    /// Selection kinds for which a chosen send-to action can be remembered.
    /// </summary>
    public enum SendToRememberScope
    {
        AllFiles,
        AllFolders,
        MixedFilesAndFolders,
        ImageOnlyFiles
    }

    /// <summary>
    /// Represents a single selection action revealed when the user right-clicks
    /// an image file and selects "Send to ZalviDex".
    /// </summary>
    public enum SendToAction
    {
        /// <summary>Upload the file to the configured destination immediately (headless).</summary>
        UploadNow,
        /// <summary>Open the main window and navigate to the uploader.</summary>
        OpenUploadContent,
        /// <summary>Open the image editor with the file/folder.</summary>
        OpenImageEditor,
        /// <summary>Open the pin-to-screen window with an image file.</summary>
        PinToScreen,
        /// <summary>Open a window showing all images within the folder recursively.</summary>
        IndexFolders,
        /// <summary>Cancel the Send to action and show nothing.</summary>
        Cancel
    }

    /// <summary>
    /// Per-post-task actions shown after a capture or upload completes.
    /// </summary>
    [System.Flags]
    public enum AfterUploadTasks
    {
        /// <summary>
        /// None is zero so a cleared mask means no action runs after upload.
        /// </summary>
        None = 0,
        ShowAfterUploadWindow = 1,
        UseURLShortener = 2,
        ShareURL = 4,
        CopyURLToClipboard = 8,
        /// <summary>
        /// Each value is a single bit so several post-upload actions can be combined; new members
        /// must use the next unused power of two.
        /// </summary>
        OpenURL = 16,
        ShowQRCode = 32,
    }

    /// <summary>
    /// The tasks run on a capture, before any upload.
    /// </summary>
    [System.Flags]
    public enum AfterCaptureTasks
    {
        None = 0,
        SaveImageToFile = 1,
        CopyImageToClipboard = 2,
        CopyFilePathToClipboard = 4,
        AnnotateImage = 8,
        UploadImageToHost = 16,
    }
}
