/*
 * Streams one update file from the checker's URL to its download path and reports progress for the
 * downloader window. StartDownloadAsync reads the response in chunks, writes each chunk to disk
 * and posts size, speed and percentage to the UI thread. When it ends, it calls RequestClose with
 * true on success, or with false on a cancel or a caught failure. Cancel and Dispose both trip the
 * one token that the request, the reads and the writes all observe.
 */
using System.Diagnostics;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Common;

namespace ZalviDex.UI.ViewModels;

/// <summary>
/// Downloads the file the update feed names into the checker's download folder; a cancelled or failed
/// download leaves no file.
/// </summary>
public partial class DownloaderWindowViewModel : ViewModelBase, IDisposable
{
    private readonly UpdateChecker _updateChecker;
    /// <summary>
    /// One token source for the whole download; cancelling it ends the pending request, read or
    /// write with OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();

    [ObservableProperty] private string _status = "Connecting...";
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _downloadedSize = FormatSize(0);
    [ObservableProperty] private string _totalSize = "?";
    [ObservableProperty] private string _downloadSpeed = string.Empty;
    [ObservableProperty] private bool _canCancel = true;

    public DownloaderWindowViewModel(UpdateChecker updateChecker)
    {
        _updateChecker = updateChecker;
    }

    public string FileName => _updateChecker.FileName;

    /// <summary>
    /// Called with true once the file is saved, and with false after a cancel or a caught failure.
    /// </summary>
    public Action<bool?>? RequestClose { get; set; }

    public async Task StartDownloadAsync()
    {
        var path = _updateChecker.DownloadPath;
        var token = _cancellation.Token;
        try
        {
            Directory.CreateDirectory(_updateChecker.DownloadFolder);
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed instead
            // of buffered whole, and Content-Length is known before any bytes are read.
            using var response = await UpdateChecker.Http.GetAsync(_updateChecker.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            // Without a Content-Length the total shows "?" and Progress stays 0.
            TotalSize = total is long size ? FormatSize(size) : "?";
            Status = "Downloading...";
            await using (var source = await response.Content.ReadAsStreamAsync(token))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                var clock = Stopwatch.StartNew();
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                    done += read;
                    // A copy per chunk, so each posted update shows its own chunk's byte count,
                    // not whatever done holds when the post runs.
                    long downloaded = done;
                    Dispatcher.UIThread.Post(() =>
                    {
                        DownloadedSize = FormatSize(downloaded);
                        // Average speed since the first read; the 0.001 s floor avoids dividing by
                        // zero. Example: 5,242,880 bytes after 2 s gives 2,621,440 B/s, shown as
                        // "2.5 MB/s".
                        DownloadSpeed = FormatSize((long)(downloaded / Math.Max(clock.Elapsed.TotalSeconds, 0.001))) + "/s";
                        Progress = total > 0 ? downloaded * 100d / total.Value : 0;
                    });
                }
            }
            CanCancel = false;
            Status = $"Saved to {path}";
            RequestClose?.Invoke(true);
        }
        catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or IOException)
        {
            // Runs whether or not File.Create was reached; File.Delete does nothing when the file
            // is absent.
            File.Delete(path);
            CanCancel = false;
            Status = ex is OperationCanceledException ? "Cancelled" : "Download failed: " + ex.Message;
            RequestClose?.Invoke(false);
        }
    }

    [RelayCommand]
    private void Cancel() => _cancellation.Cancel();

    public void Dispose()
    {
        _cancellation.Cancel();
        _cancellation.Dispose();
    }

    /// <summary>
    /// Below 1 MiB the size shows in kilobytes, otherwise in megabytes, with one decimal: 512,000
    /// gives "500.0 KB" and 3,145,728 gives "3.0 MB".
    /// </summary>
    private static string FormatSize(long bytes) =>
        bytes < 1024 * 1024 ? $"{bytes / 1024d:F1} KB" : $"{bytes / (1024d * 1024):F1} MB";
}
