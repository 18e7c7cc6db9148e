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

        public ImageFileFormat ImageFormat { get; set; } = ImageFileFormat.PNG;
        public int ImageJpegQuality { get; set; } = 90;

        /// <summary>
        /// A thumbnail is saved beside the image when its width or height is above 0 (0 keeps the aspect ratio).
        /// </summary>
        public int ThumbnailWidth { get; set; }
        public int ThumbnailHeight { get; set; }
        public string ThumbnailName { get; set; } = "-thumbnail";
        public bool ThumbnailIfSmaller { get; set; }

        /// <summary>
        /// Name of the effects preset (ApplicationConfig.ImageEffectPresets) the images go through; empty for none.
        /// </summary>
        public string ImageEffectPreset { get; set; } = string.Empty;

        public int VideoFPS { get; set; } = 30;
        public int VideoDuration { get; set; }
        public double VideoStartDelay { get; set; }
        public string RecordingIntent { get; set; } = "Video";
        public string VideoCodec { get; set; } = "libx264";
    }

    public enum ImageFileFormat
    {
        PNG,
        JPEG,
        WEBP
    }
}
