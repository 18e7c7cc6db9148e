using System;

namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Monitors the system clipboard for new images on a background thread,
    /// raising an event when fresh image content is detected.
    /// </summary>
    public interface IClipboardMonitorService : IDisposable
    {
        /// <summary>
        /// Whether the current platform supports clipboard change notifications.
        /// </summary>
        bool IsSupported { get; }

        /// <summary>
        /// Whether monitoring is currently active.
        /// </summary>
        bool IsMonitoring { get; }

        /// <summary>
        /// Raised when new image content is detected on the clipboard.
        /// The event occurs <b>off</b> the UI thread; subscribers must marshal to UI if needed.
        /// </summary>
        event EventHandler ClipboardChanged;

        /// <summary>
        /// Temporarily suppresses <see cref="ClipboardChanged"/> events for the given duration.
        /// Call this before copying image data to the clipboard so we avoid feedback loops.
        /// </summary>
        void SuppressInternalActivity(TimeSpan duration);

        /// <summary>
        /// Starts monitoring the clipboard.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops monitoring the clipboard.
        /// </summary>
        void Stop();
    }
}
