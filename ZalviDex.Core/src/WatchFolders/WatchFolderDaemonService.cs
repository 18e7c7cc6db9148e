/*
 * Keeps one FileSystemWatcher for each enabled watch folder that exists, and runs each file
 * created there through a fixed pipeline. It waits until the file's size stops changing,
 * optionally converts a .mov to .mp4 with ffmpeg, and optionally moves the file into the default
 * destination folder. It then uploads the file, but only when its workflow's job is UploadFile.
 * StartAsync reads the config once to build the watchers, while HandleAsync rereads it for each
 * file to get the ffmpeg path and the destination. The _written set is shared by the pipeline and
 * the event check: a path is recorded before the pipeline creates it, so that path's own Created
 * event is dropped once. Only the User scope is accepted; any other scope gets the Unsupported
 * result.
 */
using System.ComponentModel;
using Avalonia.Threading;
using ZalviDex.Common;
using ZalviDex.Core.Uploaders;
using ZalviDex.Media;
using ZalviDex.Platform.Abstractions;

namespace ZalviDex.Core
{
    /// <summary>
    /// Watches the enabled watch folders of ApplicationConfig.json while the program runs (User scope, in this process;
    /// the program starts it each time, so startAtStartup adds nothing). A new file that matches is converted from .mov
    /// to .mp4 and moved to the screenshots folder as its settings say, then handed to its workflow.
    /// </summary>
    public sealed class WatchFolderDaemonService : IWatchFolderDaemonService
    {
        /// <summary>
        /// The watchers of the current run; Stop disposes and clears them, so every start builds
        /// from an empty list.
        /// </summary>
        private readonly List<FileSystemWatcher> _watchers = new();

        // Files this service writes itself; they are not handled again.
        private readonly HashSet<string> _written = new();
        /// <summary>
        /// Set once StartAsync has built the watchers and cleared by Stop; GetStatusAsync reports
        /// Running only while this is true and the scope is User.
        /// </summary>
        private bool _running;

        public static WatchFolderDaemonService Instance { get; } = new();

        public bool IsSupported => true;

        public bool SupportsScope(WatchFolderDaemonScope scope) => scope == WatchFolderDaemonScope.User;

        public Task<WatchFolderDaemonStatus> GetStatusAsync(WatchFolderDaemonScope scope, CancellationToken cancellationToken = default) =>
            Task.FromResult(new WatchFolderDaemonStatus(_running && SupportsScope(scope) ? WatchFolderDaemonState.Running : WatchFolderDaemonState.Stopped, scope));

        public Task<WatchFolderDaemonResult> StartAsync(WatchFolderDaemonScope scope, string settingsFolder, bool startAtStartup, CancellationToken cancellationToken = default)
        {
            if (!SupportsScope(scope)) return Task.FromResult(Unsupported);
            // Stopping first makes a second start replace the watchers instead of adding to them.
            Stop();
            foreach (var folder in ReadConfig(settingsFolder).WatchFolders.Where(folder => folder.Enabled))
            {
                if (!Directory.Exists(folder.FolderPath))
                {
                    DebugHelper.WriteLine($"Watch folder {folder.FolderPath} does not exist.");
                    continue;
                }
                var watcher = new FileSystemWatcher(folder.FolderPath) { IncludeSubdirectories = folder.IncludeSubdirectories };
                // A filter of "*.png; *.jpg" gives the two patterns "*.png" and "*.jpg"; empty
                // pieces from ";;" or a trailing ';' are dropped.
                foreach (var pattern in folder.Filter.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    watcher.Filters.Add(pattern);
                }
                // Each handler captures that folder's settings as they were at this start, so
                // edits to a folder take effect only on the next start; the returned task is
                // discarded, so several files can be handled at once.
                watcher.Created += (_, e) => _ = HandleAsync(folder, e.FullPath, settingsFolder);
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            _running = true;
            DebugHelper.WriteLine($"Watching {_watchers.Count} folder(s).");
            return Task.FromResult(new WatchFolderDaemonResult(true));
        }

        /// <summary>
        /// Stops watching; files already being handled finish on their own.
        /// </summary>
        public Task<WatchFolderDaemonResult> StopAsync(WatchFolderDaemonScope scope, TimeSpan gracefulTimeout, CancellationToken cancellationToken = default)
        {
            if (!SupportsScope(scope)) return Task.FromResult(Unsupported);
            Stop();
            return Task.FromResult(new WatchFolderDaemonResult(true));
        }

        public async Task<WatchFolderDaemonResult> RestartAsync(WatchFolderDaemonScope scope, string settingsFolder, bool startAtStartup, TimeSpan gracefulTimeout, CancellationToken cancellationToken = default)
        {
            var stopped = await StopAsync(scope, gracefulTimeout, cancellationToken);
            // StopAsync fails only for an unsupported scope, and then that result is returned
            // without starting.
            return stopped.Success ? await StartAsync(scope, settingsFolder, startAtStartup, cancellationToken) : stopped;
        }

        private static WatchFolderDaemonResult Unsupported { get; } =
            new(false, WatchFolderDaemonErrorCode.UnsupportedScope, "Watch folders run inside the program, for its user only.");

        private static ApplicationConfig ReadConfig(string settingsFolder) =>
            SettingsManager.ReadApplicationConfig(Path.Combine(settingsFolder, "ApplicationConfig.json")) ?? new ApplicationConfig();

        private void Stop()
        {
            _watchers.ForEach(watcher => watcher.Dispose());
            _watchers.Clear();
            _running = false;
        }

        private async Task HandleAsync(WatchFolderSettings folder, string path, string settingsFolder)
        {
            lock (_written)
            {
                // Events arrive on thread-pool threads, so the set is locked. Remove both tests
                // and clears a path this service created, so that path is skipped once; created
                // directories are skipped too.
                if (_written.Remove(path) || Directory.Exists(path)) return;
            }
            try
            {
                var config = ReadConfig(settingsFolder);
                // A file still being copied grows; it is taken once its size holds for half a second.
                for (long size = -1, length; (length = new FileInfo(path).Length) != size; size = length)
                {
                    await Task.Delay(500);
                }
                if (folder.ConvertMovToMp4BeforeProcessing && Path.GetExtension(path).Equals(".mov", StringComparison.OrdinalIgnoreCase))
                {
                    var mp4 = Path.ChangeExtension(path, ".mp4");
                    // Recorded before ffmpeg runs, so the Created event of the new file in a
                    // watched folder is dropped; clip.MOV gives clip.mp4 in the same folder.
                    lock (_written) _written.Add(mp4);
                    var arguments = $"-y -i \"{path}\" {VideoConverter.GetCodecArguments(ConverterVideoCodecs.x264, false, 23, 0)} \"{mp4}\"";
                    // A non-zero exit code counts as failure and leaves the .mov neither moved nor
                    // uploaded.
                    if (await FFmpeg.RunAsync(config.FFmpegOptions.FFmpegPath, arguments, _ => { }) != 0)
                    {
                        DebugHelper.WriteLine($"Watch folder: ffmpeg could not convert {path} to MP4.");
                        return;
                    }
                    path = mp4;
                }
                if (folder.MoveFilesToScreenshotsFolder)
                {
                    var moved = Path.Combine(config.DefaultFolderDestinationPath, Path.GetFileName(path));
                    Directory.CreateDirectory(config.DefaultFolderDestinationPath);
                    // Recorded before the move for the same reason; a file with that name already
                    // in the destination makes File.Move throw an IOException, which is logged
                    // below.
                    lock (_written) _written.Add(moved);
                    File.Move(path, moved);
                    path = moved;
                }
                var workflow = HotkeyManager.Instance.Workflows.FirstOrDefault(workflow => workflow.Id == folder.WorkflowId);
                // A missing workflow gives null here, which also fails the test, so only
                // UploadFile workflows receive the file.
                if (workflow?.Job != WorkflowJobs.UploadFile)
                {
                    DebugHelper.WriteLine($"Watch folder: {path} is left, its workflow \"{workflow?.Job}\" takes no file.");
                    return;
                }
                // The upload service hands settings to the uploader's open settings view, so it runs on the UI thread.
                await Dispatcher.UIThread.InvokeAsync(() => UploadService.Instance.UploadFileAsync(path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
            {
                // The logged path is whichever the pipeline reached: the .mp4 or the moved path
                // once those steps succeeded.
                DebugHelper.WriteException(ex, $"Watch folder could not handle {path}");
            }
        }
    }
}
