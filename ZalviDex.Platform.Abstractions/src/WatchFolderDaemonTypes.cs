/*
 * Lists the scopes, states and error codes for watch-folder daemon operations.
 */
namespace ZalviDex.Platform.Abstractions
{
    public enum WatchFolderDaemonScope
    {
        User,
        System
    }

    public enum WatchFolderDaemonState
    {
        Stopped,
        Running,
        NotInstalled,
        Unknown
    }

    /// <summary>
    /// None is value 0, so an unset error code reads as None.
    /// </summary>
    public enum WatchFolderDaemonErrorCode
    {
        None,
        RequiresElevation,
        UnsupportedScope,
        CommandFailed,
        ValidationError
    }
}
