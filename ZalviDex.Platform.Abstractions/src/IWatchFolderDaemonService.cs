/*
 * Controls a watch-folder daemon per scope: IsSupported and SupportsScope tell what may be used,
 * GetStatusAsync reports status, and StartAsync, StopAsync and RestartAsync each return a result.
 * Every async call takes an optional cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviDex.Platform.Abstractions
{
    public interface IWatchFolderDaemonService
    {
        bool IsSupported { get; }

        bool SupportsScope(WatchFolderDaemonScope scope);

        Task<WatchFolderDaemonStatus> GetStatusAsync(
            WatchFolderDaemonScope scope,
            CancellationToken cancellationToken = default);

        Task<WatchFolderDaemonResult> StartAsync(
            WatchFolderDaemonScope scope,
            string settingsFolder,
            bool startAtStartup,
            CancellationToken cancellationToken = default);

        Task<WatchFolderDaemonResult> StopAsync(
            WatchFolderDaemonScope scope,
            TimeSpan gracefulTimeout,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes Start's settings folder and startup flag together with Stop's graceful timeout.
        /// </summary>
        Task<WatchFolderDaemonResult> RestartAsync(
            WatchFolderDaemonScope scope,
            string settingsFolder,
            bool startAtStartup,
            TimeSpan gracefulTimeout,
            CancellationToken cancellationToken = default);
    }
}
