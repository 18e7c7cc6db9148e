/*
 * Runs a screen recording toolbar over one ScreenRecorder at a time, which a subclass creates
 * through CreateRecorder. Start builds and starts the recorder, then starts a stopwatch and a 250
 * ms timer that refreshes the shown duration. Pausing stops the stopwatch, so paused time is not
 * counted. Stop, abort and a reported ffmpeg failure all go through End, which detaches the
 * current recorder and resets the state before the recorder is finished.
 */
using System.ComponentModel;
using System.Diagnostics;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.History;
using ZalviDex.Media;

namespace ZalviDex.UI.ViewModels;

/// <summary>
/// Start, pause/resume, stop and abort of one screen recording at a time, with its duration and status.
/// </summary>
public abstract partial class RecordingToolbarViewModel : ViewModelBase
{
    private readonly Stopwatch _elapsed = new();
    private readonly DispatcherTimer _timer;
    private ScreenRecorder? _recorder;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRecordingActive))] private bool _isRecording;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRecordingActive))] private bool _isPaused;
    [ObservableProperty] private string _durationText = "00:00";
    [ObservableProperty] private string _statusText = "Ready";
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _outputFilePath;

    protected RecordingToolbarViewModel()
    {
        // Shows elapsed recording time as mm:ss; for example, 65 seconds shows 01:05.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Normal, (_, _) => DurationText = _elapsed.Elapsed.ToString(@"mm\:ss"));
    }

    public bool IsRecordingActive => IsRecording && !IsPaused;

    protected abstract ScreenRecorder CreateRecorder();

    [RelayCommand]
    private void StartRecording()
    {
        ErrorMessage = null;
        OutputFilePath = null;
        ScreenRecorder recorder;
        try
        {
            recorder = CreateRecorder();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            ErrorMessage = "Could not use the save folder: " + ex.Message;
            return;
        }
        // Failure reports are posted to the UI thread. The check ignores a recorder that End has
        // already detached or that a newer recording has replaced.
        recorder.Failed += output => Dispatcher.UIThread.Post(async () =>
        {
            if (_recorder == recorder)
            {
                End("Failed");
                ErrorMessage = "ffmpeg stopped recording:" + Environment.NewLine + output;
                await recorder.AbortAsync();
            }
        });
        try
        {
            // _recorder stays unset until Start succeeds, so a recorder whose process could not
            // launch leaves the toolbar idle.
            recorder.Start();
        }
        catch (Win32Exception ex)
        {
            ErrorMessage = "Could not run ffmpeg: " + ex.Message;
            return;
        }
        _recorder = recorder;
        _elapsed.Restart();
        _timer.Start();
        IsRecording = true;
        StatusText = "Recording";
    }

    [RelayCommand]
    private async Task StopRecording()
    {
        // The state resets before the stop is awaited, so the toolbar shows Saving... while ffmpeg
        // finishes the file.
        var recorder = End("Saving...");
        try
        {
            await recorder.StopAsync();
            OutputFilePath = recorder.OutputPath;
            // Only a recording that stopped without error goes into the history.
            HistoryManager.Instance.AddHistoryItem(new HistoryItem { FilePath = recorder.OutputPath, DateTime = DateTime.Now });
            StatusText = "Saved";
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            ErrorMessage = ex.Message;
            StatusText = "Failed";
        }
    }

    [RelayCommand]
    private async Task TogglePause()
    {
        if (IsPaused)
        {
            // Resuming starts the same recorder again instead of making a new one.
            _recorder!.Start();
            _elapsed.Start();
            IsPaused = false;
            StatusText = "Recording";
        }
        else
        {
            // The stopwatch stops before the await, so the time spent pausing is not counted.
            _elapsed.Stop();
            IsPaused = true;
            StatusText = "Paused";
            await _recorder!.PauseAsync();
        }
    }

    [RelayCommand]
    private async Task AbortRecording()
    {
        await End("Aborted").AbortAsync();
    }

    private ScreenRecorder End(string status)
    {
        // Requires an active recording. End hands the detached recorder to the caller, which stops
        // or aborts it.
        var recorder = _recorder!;
        _recorder = null;
        _timer.Stop();
        _elapsed.Stop();
        IsRecording = false;
        IsPaused = false;
        StatusText = status;
        return recorder;
    }
}
