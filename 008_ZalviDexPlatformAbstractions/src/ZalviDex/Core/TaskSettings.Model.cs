namespace ZalviDex.Core
{
    /// <summary>
    /// Settings of one task (a workflow's or a hotkey's).
    /// </summary>
    public class TaskSettings
    {
        public AfterUploadTasks AfterUploadJob { get; set; } = AfterUploadTasks.CopyURLToClipboard;

        public SendToBatchExecutionPolicy SendToBatchPolicy { get; set; } = SendToBatchExecutionPolicy.OpenAllImmediately;

        public SendToFolderPolicy SendToFolderPolicy { get; set; } = SendToFolderPolicy.DoNotExpandFolders;

        /// <summary>
        /// The send-to action remembered per selection kind, so the prompt is skipped next time.
        /// </summary>
        public Dictionary<SendToRememberScope, SendToAction> RememberedSendToActions { get; set; } = new();

        public bool ShowAfterCaptureWindow { get; set; } = true;

        public AfterCaptureTasks AfterCaptureJob { get; set; } = AfterCaptureTasks.SaveImageToFile;
    }
}
