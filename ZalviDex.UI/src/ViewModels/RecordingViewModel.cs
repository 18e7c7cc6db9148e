/*
 * Backs the Screen Recording page on top of the toolbar base. It supplies the recorder from the
 * saved FFmpeg options plus this page's frame rate, cursor, audio and intent choices. Codec and
 * bitrate are read and written directly on the shared settings, and SettingsWarning explains which
 * choices cannot take effect. Audio sources are asked of ffmpeg once and cached until Refresh.
 * ToggleRecordingAsync lets a workflow hotkey start a recording with its own settings: it holds
 * the task in _task only while the start command runs, and CreateRecorder applies the task to a
 * copy of the options.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Core;
using ZalviDex.Media;
using ZalviDex.Platform.Abstractions;
using ZalviDex.RegionCapture.ScreenRecording;

namespace ZalviDex.UI.ViewModels;

/// <summary>
/// The Screen Recording page: the recording's settings, what records and why an option does not apply.
/// The codec and its bitrate are the FFmpeg options' own, so both places show one setting.
/// </summary>
public partial class RecordingViewModel : RecordingToolbarViewModel
{
    private readonly IDiagnosticService _diagnostics;
    private List<string>? _audioSources;
    /// <summary>
    /// Set only while ToggleRecordingAsync runs the start command, so CreateRecorder can tell a
    /// hotkey start from a start on the page.
    /// </summary>
    private TaskSettings? _task;
    /// <summary>
    /// The recorder most recently created; a timed stop uses it to check that it still concerns the
    /// recording it started.
    /// </summary>
    private ScreenRecorder? _lastRecorder;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SettingsWarning))] private bool _captureSystemAudio;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SettingsWarning))] private bool _captureMicrophone;
    [ObservableProperty] private int _selectedFrameRate = 30;
    [ObservableProperty] private bool _showCursor = true;
    [ObservableProperty] private RecordingIntent _selectedIntent;
    [ObservableProperty] private string? _linuxDiagnosticsResult;

    public RecordingViewModel(IDiagnosticService diagnostics)
    {
        _diagnostics = diagnostics;
    }

    private static FFmpegOptions Options => SettingsManager.Settings.FFmpegOptions;

    public string[] AvailableCodecs => FFmpegOptions.VideoCodecs;
    public int[] AvailableFrameRates { get; } = { 10, 15, 24, 30, 60 };
    public int[] AvailableBitrates { get; } = { 1000, 2500, 5000, 8000, 16000 };
    public RecordingIntent[] AvailableIntents { get; } = Enum.GetValues<RecordingIntent>();
    public bool ShowLinuxDiagnostics => OperatingSystem.IsLinux();

    public string SelectedCodec
    {
        get => Options.VideoCodec;
        set
        {
            // Writes into the saved settings, so later recordings use the new codec too.
            Options.VideoCodec = value;
            OnPropertyChanged();
            // The bitrate and the warning are read from the same options, so their notices are
            // raised again to show the current values.
            OnPropertyChanged(nameof(SelectedBitrate));
            OnPropertyChanged(nameof(SettingsWarning));
        }
    }

    public int? SelectedBitrate
    {
        get => Options.Bitrate;
        set
        {
            Options.Bitrate = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Queried from ffmpeg on first use and cached until Refresh.
    /// </summary>
    private List<string> AudioSources => _audioSources ??= FFmpeg.GetAudioSources(Options.FFmpegPath);
    /// <summary>
    /// System audio is the first PulseAudio monitor source, recognised by its .monitor ending.
    /// </summary>
    private string? SystemAudioSource => AudioSources.FirstOrDefault(source => source.EndsWith(".monitor"));
    /// <summary>
    /// The configured AudioSource wins if ffmpeg lists it; otherwise the first source that is not a
    /// monitor is used.
    /// </summary>
    private string? MicrophoneSource => AudioSources.Contains(Options.AudioSource) ? Options.AudioSource : AudioSources.FirstOrDefault(source => !source.EndsWith(".monitor"));

    public string? SettingsWarning
    {
        get
        {
            var warnings = new List<string>();
            if (Options.Bitrate == null)
            {
                warnings.Add($"{Options.VideoCodec} does not use the bitrate; its quality is set in FFmpeg options.");
            }
            // When the format holds no audio, one warning covers both audio choices and the
            // per-source checks are skipped.
            if ((CaptureSystemAudio || CaptureMicrophone) && !Options.SupportsAudio)
            {
                warnings.Add($"{Options.Extension} files hold no audio, so none is recorded.");
            }
            else
            {
                if (CaptureSystemAudio && SystemAudioSource == null)
                {
                    warnings.Add("System audio needs a PulseAudio monitor source, and ffmpeg finds none on this machine.");
                }
                if (CaptureMicrophone && MicrophoneSource == null)
                {
                    warnings.Add("ffmpeg finds no microphone (PulseAudio or ALSA capture device) on this machine.");
                }
            }
            // Null when nothing applies, so the warning can be hidden; several warnings go on
            // separate lines.
            return warnings.Count == 0 ? null : string.Join(Environment.NewLine, warnings);
        }
    }

    /// <summary>
    /// The portal note is added when the portal backend is preferred or the session is Wayland. The
    /// display named is the configured VideoSource, or the DISPLAY variable when that is empty.
    /// </summary>
    public string CaptureMethodInfo =>
        (SettingsManager.Settings.LinuxRecordingBackendPreference == LinuxRecordingBackendPreference.XdgPortalScreenCast || Environment.GetEnvironmentVariable("XDG_SESSION_TYPE") == "wayland"
            ? "The XDG portal screencast is not available here; " : string.Empty) +
        $"FFmpeg x11grab records the screen of display {(string.IsNullOrEmpty(Options.VideoSource) ? Environment.GetEnvironmentVariable("DISPLAY") : Options.VideoSource)} with {Options.FFmpegPath}.";

    public string RecordingHint => $"Recordings are saved in {SettingsManager.Settings.DefaultFolderDestinationPath} and added to the history.";

    /// <summary>
    /// Shows the FFmpeg options anew after they were edited elsewhere.
    /// </summary>
    public void Refresh()
    {
        _audioSources = null;
        // An empty property name tells bindings that every property changed, so all values are
        // read again.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// A recording workflow's hotkey: stops the recording that runs; else, after the task's start delay, records with its
    /// frame rate and codec (GIF records a gif), unless a press during the delay started one, and stops by itself after
    /// its duration when that is not 0.
    /// </summary>
    public async Task ToggleRecordingAsync(TaskSettings task)
    {
        if (IsRecording)
        {
            await StopRecordingCommand.ExecuteAsync(null);
            return;
        }
        await Task.Delay(TimeSpan.FromSeconds(task.VideoStartDelay));
        // A hotkey press during the delay may already have started a recording, and this call then
        // does nothing.
        if (IsRecording) return;
        // StartRecording runs synchronously, so CreateRecorder sees _task during Execute, and
        // _task can be cleared right after.
        _task = task;
        StartRecordingCommand.Execute(null);
        _task = null;
        // Remembered for a check after the wait. If the recording was stopped and a new one
        // started, _lastRecorder differs and the timed stop is skipped. For example, with a
        // duration of 10, a stop at 5 s and a new start at 7 s, the new recording keeps running.
        var recorder = _lastRecorder;
        // IsRecording is false here when starting failed, so no timed wait follows.
        if (task.VideoDuration > 0 && IsRecording)
        {
            await Task.Delay(TimeSpan.FromSeconds(task.VideoDuration));
            if (IsRecording && _lastRecorder == recorder) await StopRecordingCommand.ExecuteAsync(null);
        }
    }

    protected override ScreenRecorder CreateRecorder()
    {
        var folder = SettingsManager.Settings.DefaultFolderDestinationPath;
        // Creating the folder may throw, and the base class reports that as a save folder error.
        Directory.CreateDirectory(folder);
        var options = Options;
        if (_task != null)
        {
            // A JSON round trip gives a separate copy, so the task's codec never changes the saved
            // settings.
            options = JsonSerializer.Deserialize<FFmpegOptions>(JsonSerializer.Serialize(Options))!;
            options.VideoCodec = _task.RecordingIntent == "GIF" ? "gif" : _task.VideoCodec;
        }
        var audio = new List<string>();
        // Audio is added only when the format can hold it, with the system source before the
        // microphone.
        if (options.SupportsAudio && CaptureSystemAudio && SystemAudioSource is { } system) audio.Add(system);
        if (options.SupportsAudio && CaptureMicrophone && MicrophoneSource is { } microphone) audio.Add(microphone);
        // The file name carries the time to the second and the format's extension. The frame rate
        // comes from the task when one is set.
        return _lastRecorder = new ScreenRecorder(options, Path.Combine(folder, $"Recording_{DateTime.Now:yyyyMMdd_HHmmss}.{options.Extension}"),
            _task?.VideoFPS ?? SelectedFrameRate, ShowCursor, audio, SelectedIntent);
    }

    [RelayCommand]
    private async Task RunLinuxDiagnostics()
    {
        LinuxDiagnosticsResult = "Running...";
        // The diagnostics run off the UI thread; the written file is then read back and shown with
        // its path.
        var path = await Task.Run(() => _diagnostics.WriteRecordingDiagnostics(SettingsManager.PersonalFolder));
        LinuxDiagnosticsResult = File.ReadAllText(path) + $"Saved to {path}";
    }
}
