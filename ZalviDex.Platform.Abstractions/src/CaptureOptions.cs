namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// Options passed to a capture call; callers pass null for the platform defaults.
    /// </summary>
    public class CaptureOptions
    {
        public bool ShowCursor { get; set; }
    }
}
