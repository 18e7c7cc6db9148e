/*
 * Binds the FFmpeg settings page to one FFmpegOptions object and writes every edit straight into
 * it. Each property reads from the options. On set, it uses the toolkit's SetProperty overload,
 * which compares old and new values, runs the assignment lambda on the options and raises
 * PropertyChanged only when they differ. Device lists are read once when the view model is built.
 * The ffmpeg status line is announced again whenever either CLI path setting changes.
 */
using ZalviDex.Media;

namespace ZalviDex.UI.ViewModels;

/// <summary>
/// Edits one FFmpegOptions in place (the program's, or a workflow's); the caller saves it.
/// </summary>
public class FFmpegOptionsViewModel : ViewModelBase
{
    /// <summary>
    /// The edited object itself; this view model keeps no copy, so the caller sees each change
    /// without any commit step.
    /// </summary>
    private readonly FFmpegOptions _options;

    public FFmpegOptionsViewModel(FFmpegOptions options)
    {
        _options = options;
        // Both source lists are captured once here. AudioSources uses the ffmpeg path held at
        // construction, and neither list is queried again when CLIPath or OverrideCLIPath changes.
        VideoSources = FFmpeg.GetVideoSources();
        AudioSources = FFmpeg.GetAudioSources(options.FFmpegPath);
    }

    public List<string> VideoSources { get; }
    public List<string> AudioSources { get; }
    /// <summary>
    /// These forward the static choice lists of FFmpegOptions so the view can bind them through
    /// this view model; they hold no state of their own.
    /// </summary>
    public string[] VideoCodecs => FFmpegOptions.VideoCodecs;
    public string[] AudioCodecs => FFmpegOptions.AudioCodecs;
    public string[] X264Presets => FFmpegOptions.X264Presets;
    public string[] NvencPresets => FFmpegOptions.NvencPresets;
    public string[] NvencTunes => FFmpegOptions.NvencTunes;
    public string[] GifStatsModes => FFmpegOptions.GifStatsModes;
    public string[] GifDithers => FFmpegOptions.GifDithers;
    public string[] AmfUsages => FFmpegOptions.AmfUsages;
    public string[] AmfQualities => FFmpegOptions.AmfQualities;
    public string[] QsvPresets => FFmpegOptions.QsvPresets;

    public bool OverrideCLIPath
    {
        get => _options.OverrideCLIPath;
        set
        {
            // SetProperty returns true only on a real change, and only then is CLIPathStatus
            // announced, so the view reruns the version check against the options' FFmpegPath.
            if (SetProperty(_options.OverrideCLIPath, value, _options, (o, v) => o.OverrideCLIPath = v)) OnPropertyChanged(nameof(CLIPathStatus));
        }
    }

    public string CLIPath
    {
        get => _options.CLIPath;
        set
        {
            // Same rule as OverrideCLIPath: every edit that changes the path text announces
            // CLIPathStatus again, so a fresh check runs when the view reads it.
            if (SetProperty(_options.CLIPath, value, _options, (o, v) => o.CLIPath = v)) OnPropertyChanged(nameof(CLIPathStatus));
        }
    }

    /// <summary>
    /// Calls FFmpeg.GetVersion on every read. A non-null version gives the "Found" line with path
    /// and version; null gives the not-found message naming the same path.
    /// </summary>
    public string CLIPathStatus => FFmpeg.GetVersion(_options.FFmpegPath) is { } version
        ? $"Found {_options.FFmpegPath}: {version}"
        : $"Not found: {_options.FFmpegPath} does not run ffmpeg.";

    /// <summary>
    /// The string, int and bool properties below share one pattern: read from the options, write
    /// through SetProperty, notify only on a change. None of them checks its value against the
    /// choice lists.
    /// </summary>
    public string VideoSource { get => _options.VideoSource; set => SetProperty(_options.VideoSource, value, _options, (o, v) => o.VideoSource = v); }
    public string AudioSource { get => _options.AudioSource; set => SetProperty(_options.AudioSource, value, _options, (o, v) => o.AudioSource = v); }
    public string VideoCodec { get => _options.VideoCodec; set => SetProperty(_options.VideoCodec, value, _options, (o, v) => o.VideoCodec = v); }
    public string AudioCodec { get => _options.AudioCodec; set => SetProperty(_options.AudioCodec, value, _options, (o, v) => o.AudioCodec = v); }
    public string UserArgs { get => _options.UserArgs; set => SetProperty(_options.UserArgs, value, _options, (o, v) => o.UserArgs = v); }
    public string CustomCommands { get => _options.CustomCommands; set => SetProperty(_options.CustomCommands, value, _options, (o, v) => o.CustomCommands = v); }
    public string X264Preset { get => _options.X264Preset; set => SetProperty(_options.X264Preset, value, _options, (o, v) => o.X264Preset = v); }
    public string NvencPreset { get => _options.NvencPreset; set => SetProperty(_options.NvencPreset, value, _options, (o, v) => o.NvencPreset = v); }
    public string NvencTune { get => _options.NvencTune; set => SetProperty(_options.NvencTune, value, _options, (o, v) => o.NvencTune = v); }
    public string GifStatsMode { get => _options.GifStatsMode; set => SetProperty(_options.GifStatsMode, value, _options, (o, v) => o.GifStatsMode = v); }
    public string GifDither { get => _options.GifDither; set => SetProperty(_options.GifDither, value, _options, (o, v) => o.GifDither = v); }
    public string AmfUsage { get => _options.AmfUsage; set => SetProperty(_options.AmfUsage, value, _options, (o, v) => o.AmfUsage = v); }
    public string AmfQuality { get => _options.AmfQuality; set => SetProperty(_options.AmfQuality, value, _options, (o, v) => o.AmfQuality = v); }
    public string QsvPreset { get => _options.QsvPreset; set => SetProperty(_options.QsvPreset, value, _options, (o, v) => o.QsvPreset = v); }
    /// <summary>
    /// Numeric settings pass through unchanged; nothing here clamps them, so a bitrate or scale
    /// reaches FFmpegOptions exactly as the view sends it.
    /// </summary>
    public int X264Crf { get => _options.X264Crf; set => SetProperty(_options.X264Crf, value, _options, (o, v) => o.X264Crf = v); }
    public int X264Bitrate { get => _options.X264Bitrate; set => SetProperty(_options.X264Bitrate, value, _options, (o, v) => o.X264Bitrate = v); }
    public int VpxBitrate { get => _options.VpxBitrate; set => SetProperty(_options.VpxBitrate, value, _options, (o, v) => o.VpxBitrate = v); }
    public int XviDQScale { get => _options.XviDQScale; set => SetProperty(_options.XviDQScale, value, _options, (o, v) => o.XviDQScale = v); }
    public int NvencBitrate { get => _options.NvencBitrate; set => SetProperty(_options.NvencBitrate, value, _options, (o, v) => o.NvencBitrate = v); }
    public int GifBayerScale { get => _options.GifBayerScale; set => SetProperty(_options.GifBayerScale, value, _options, (o, v) => o.GifBayerScale = v); }
    public int AmfBitrate { get => _options.AmfBitrate; set => SetProperty(_options.AmfBitrate, value, _options, (o, v) => o.AmfBitrate = v); }
    public int QsvBitrate { get => _options.QsvBitrate; set => SetProperty(_options.QsvBitrate, value, _options, (o, v) => o.QsvBitrate = v); }
    public int AacBitrate { get => _options.AacBitrate; set => SetProperty(_options.AacBitrate, value, _options, (o, v) => o.AacBitrate = v); }
    public int OpusBitrate { get => _options.OpusBitrate; set => SetProperty(_options.OpusBitrate, value, _options, (o, v) => o.OpusBitrate = v); }
    public int VorbisQScale { get => _options.VorbisQScale; set => SetProperty(_options.VorbisQScale, value, _options, (o, v) => o.VorbisQScale = v); }
    public int Mp3QScale { get => _options.Mp3QScale; set => SetProperty(_options.Mp3QScale, value, _options, (o, v) => o.Mp3QScale = v); }
    /// <summary>
    /// These toggles only store the choice; CustomCommands and X264Bitrate keep their values
    /// whichever way the toggles are set.
    /// </summary>
    public bool UseCustomCommands { get => _options.UseCustomCommands; set => SetProperty(_options.UseCustomCommands, value, _options, (o, v) => o.UseCustomCommands = v); }
    public bool X264UseBitrate { get => _options.X264UseBitrate; set => SetProperty(_options.X264UseBitrate, value, _options, (o, v) => o.X264UseBitrate = v); }
}
