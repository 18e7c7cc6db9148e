namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Represents the result status of a scrolling capture operation.
    /// </summary>
    public enum ScrollingCaptureStatus
    {
        /// <summary>
        /// Failed is the zero value, so an unset status reads as failure.
        /// </summary>
        Failed,
        PartiallySuccessful,
        Successful
    }

    /// <summary>
    /// Scroll method for scrolling capture.
    /// </summary>
    public enum ScrollMethod
    {
        /// <summary>
        /// Description texts label each choice; the message variants scroll without moving the
        /// cursor.
        /// </summary>
        [System.ComponentModel.Description("Mouse wheel")]
        MouseWheel,
        [System.ComponentModel.Description("Mouse wheel message (no cursor movement)")]
        MouseWheelMessage,
        [System.ComponentModel.Description("Down arrow key")]
        DownArrow,
        [System.ComponentModel.Description("Page down key")]
        PageDown,
        [System.ComponentModel.Description("Scroll message")]
        ScrollMessage
    }
}
