using System;
using SkiaSharp;

namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Action to perform when a toast notification is clicked.
    /// </summary>
    public enum ToastClickAction
    {
        /// <summary>
        /// Default click action in ToastConfig, so a toast with no action only closes.
        /// </summary>
        CloseNotification,
        /// <summary>
        /// Members are matched by value, so the alias below resolves to this member.
        /// </summary>
        AnnotateMedia,
        /// <summary>Renamed to AnnotateMedia. Kept for JSON backwards-compatibility.</summary>
        [Obsolete("Renamed to AnnotateMedia. Kept for JSON backwards-compatibility.")]
        AnnotateImage = AnnotateMedia,
        /// <summary>
        /// Inserting a member before existing ones shifts their values, which changes what stored
        /// numeric settings mean.
        /// </summary>
        CopyImageToClipboard,
        CopyFile,
        CopyFilePath,
        CopyUrl,
        OpenFile,
        OpenFolder,
        OpenUrl,
        Upload,
        PinToScreen,
        DeleteFile
    }

    /// <summary>
    /// Configuration for a toast notification.
    /// </summary>
    public class ToastConfig
    {
        /// <summary>
        /// Main title text.
        /// </summary>
        public string Title { get; set; } = "ZalviDex";

        /// <summary>
        /// Body text of the notification.
        /// </summary>
        public string Body { get; set; } = "";

        /// <summary>
        /// Thumbnail image as SKBitmap.
        /// </summary>
        public SKBitmap? Thumbnail { get; set; }

        /// <summary>
        /// Action to perform when the toast is clicked.
        /// </summary>
        public ToastClickAction ClickAction { get; set; } = ToastClickAction.CloseNotification;

        /// <summary>
        /// Data associated with the click action (e.g., file path, URL).
        /// </summary>
        public string? ClickActionData { get; set; }
    }

    /// <summary>
    /// Service for displaying platform-native toast/notification popups.
    /// </summary>
    public interface IToastService
    {
        /// <summary>
        /// Shows a toast notification with the specified configuration.
        /// </summary>
        void ShowToast(ToastConfig config);

        /// <summary>
        /// Closes any currently active toast notification.
        /// </summary>
        void CloseActiveToast();
    }
}
