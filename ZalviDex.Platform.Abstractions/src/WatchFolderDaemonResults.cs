namespace ZalviDex.Platform.Abstractions
{
    /// <summary>
    /// The state of the watch-folder daemon in one scope.
    /// </summary>
    public sealed record WatchFolderDaemonStatus(WatchFolderDaemonState State, WatchFolderDaemonScope Scope, string? Message = null);

    /// <summary>
    /// The outcome of starting, stopping or restarting the watch-folder daemon.
    /// </summary>
    public sealed record WatchFolderDaemonResult(bool Success, WatchFolderDaemonErrorCode ErrorCode = WatchFolderDaemonErrorCode.None, string? Message = null);
}
