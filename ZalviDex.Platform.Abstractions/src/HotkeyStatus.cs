/*
 * Lists the states a hotkey can report, from unconfigured through recording.
 */
namespace ZalviDex.Platform.Abstractions
{
    public enum HotkeyStatus
    {
        NotConfigured,
        Registered,
        Failed,
        UnsupportedPlatform,
        Recording
    }
}
