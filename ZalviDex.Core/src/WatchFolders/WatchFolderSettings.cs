namespace ZalviDex.Core
{
    /// <summary>
    /// A folder whose new files that match Filter go to the workflow of WorkflowId.
    /// </summary>
    public class WatchFolderSettings
    {
        public string FolderPath { get; set; } = string.Empty;

        /// <summary>
        /// Patterns separated by ';' (*.png;*.jpg).
        /// </summary>
        public string Filter { get; set; } = "*";
        public string WorkflowId { get; set; } = string.Empty;
        public bool IncludeSubdirectories { get; set; }
        public bool MoveFilesToScreenshotsFolder { get; set; }
        public bool ConvertMovToMp4BeforeProcessing { get; set; }
        public bool Enabled { get; set; } = true;
    }
}
