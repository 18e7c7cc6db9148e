/*
 * Builds an ffmpeg command line for one input video and runs it with FFmpeg.RunAsync, using the
 * executable path from the settings. The command comes from the codec, quality or bitrate options,
 * or from custom arguments. Every option raises a change for ArgumentsPreview, and Convert passes
 * that same string to ffmpeg, so the preview is exactly what runs. Convert reads ffmpeg's output
 * lines for the total duration and the current time to drive Progress. Stop cancels the token
 * source that the latest Convert created.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Core;
using ZalviDex.Media;

namespace ZalviDex.UI.ViewModels;

/// <summary>
/// Converts one video with ffmpeg (the FFmpeg options' executable) into the chosen codec, in the output folder.
/// </summary>
public partial class VideoConverterViewModel : ViewModelBase
{
    /// <summary>
    /// Each Convert creates a new one, and Stop cancels whichever is current. Before the first
    /// conversion Stop does nothing.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ArgumentsPreview), nameof(CanConvert))] private string _inputFilePath = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ArgumentsPreview))] private ConverterVideoCodecs _videoCodec;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ArgumentsPreview))] private bool _useBitrate;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ArgumentsPreview))] private int _videoQuality = 23;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ArgumentsPreview))] private int _videoBitrate = 5000;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ArgumentsPreview))] private bool _useCustomArguments;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ArgumentsPreview))] private string _customArguments = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ArgumentsPreview), nameof(CanConvert))] private string? _outputFolder;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _isConverting;
    [ObservableProperty] private string _statusText = "Select a video to convert.";

    public event EventHandler? FilePickerRequested;
    public event EventHandler? FolderPickerRequested;

    public bool CanConvert => File.Exists(InputFilePath) && !string.IsNullOrEmpty(OutputFolder);

    /// <summary>
    /// The file name is the input's base name, an underscore, the codec's enum name and
    /// GetExtension's result, placed in OutputFolder. It ignores the input's folder, so converting
    /// twice with one codec into one folder targets the same file, which -y overwrites.
    /// </summary>
    public string OutputFilePath => Path.Combine(OutputFolder ?? string.Empty,
        $"{Path.GetFileNameWithoutExtension(InputFilePath)}_{VideoCodec}.{VideoConverter.GetExtension(VideoCodec)}");

    /// <summary>
    /// Custom arguments replace only the codec part; -y, the input and the quoted output path are
    /// always added around them.
    /// </summary>
    public string ArgumentsPreview => $"-y -i \"{InputFilePath}\" " +
        (UseCustomArguments ? CustomArguments : VideoConverter.GetCodecArguments(VideoCodec, UseBitrate, VideoQuality, VideoBitrate)) + $" \"{OutputFilePath}\"";

    public void SetInputFile(string path)
    {
        InputFilePath = path;
        // Only the first file sets the output folder; later files keep whatever folder is already
        // set.
        OutputFolder ??= Path.GetDirectoryName(path);
        StatusText = "Ready";
    }

    [RelayCommand]
    private void BrowseInputFile() => FilePickerRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void BrowseOutputFolder() => FolderPickerRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private async Task Convert()
    {
        _cancellation = new CancellationTokenSource();
        IsConverting = true;
        Progress = 0;
        StatusText = "Converting...";
        TimeSpan duration = TimeSpan.Zero;
        var lines = new List<string>();
        // Every output line is kept so that a failure can report the last one.
        void OnOutput(string line)
        {
            // The lock guards the list against concurrent calls.
            lock (lines) lines.Add(line);
            if (Regex.Match(line, @"Duration: (\d+:\d+:\d+\.\d+)") is { Success: true } total)
            {
                // Parsed with the invariant culture, so a value like 00:02:00.00 reads as two
                // minutes under any locale.
                duration = TimeSpan.Parse(total.Groups[1].Value, CultureInfo.InvariantCulture);
            }
            else if (Regex.Match(line, @"time=(\d+:\d+:\d+\.\d+)") is { Success: true } time && duration > TimeSpan.Zero)
            {
                // Time lines are ignored until a duration has been seen. With a duration of
                // 00:02:00.00 and time=00:00:30.00, progress is 30 / 120 * 100 = 25, and Math.Min
                // holds it at 100 if time runs past the duration.
                var done = TimeSpan.Parse(time.Groups[1].Value, CultureInfo.InvariantCulture);
                // Posted to the UI thread, so the Progress change is raised there whichever thread
                // delivers the line.
                Dispatcher.UIThread.Post(() => Progress = Math.Min(100, done / duration * 100));
            }
        }
        try
        {
            // Creates the output folder, and any missing parents, before ffmpeg writes there.
            Directory.CreateDirectory(OutputFolder!);
            int exitCode = await FFmpeg.RunAsync(SettingsManager.Settings.FFmpegOptions.FFmpegPath, ArgumentsPreview, OnOutput, _cancellation.Token);
            // Only exit code 0 counts as success. On failure Progress stays where parsing left it,
            // and the last output line becomes the message.
            Progress = exitCode == 0 ? 100 : Progress;
            StatusText = exitCode == 0 ? $"Saved {OutputFilePath}" : "ffmpeg failed: " + lines.LastOrDefault();
        }
        catch (OperationCanceledException)
        {
            // A cancelled run removes the partial output file.
            File.Delete(OutputFilePath);
            StatusText = "Stopped";
        }
        catch (Win32Exception ex)
        {
            StatusText = "Could not run ffmpeg: " + ex.Message;
        }
        finally
        {
            // Runs on every outcome, so the converting state ends even when an exception escapes.
            IsConverting = false;
        }
    }

    [RelayCommand]
    private void Stop() => _cancellation?.Cancel();
}
