using System.Text.Json.Serialization;

namespace ZalviDex.Media;

/// <summary>
/// The FFmpeg settings the recorder and the converter use, kept in ApplicationConfig.
/// </summary>
public class FFmpegOptions
{
    public static string[] VideoCodecs { get; } = { "libx264", "libx265", "libvpx", "libvpx-vp9", "libxvid", "h264_nvenc", "hevc_nvenc", "h264_amf", "hevc_amf", "h264_qsv", "hevc_qsv", "gif", "libwebp", "apng" };
    public static string[] AudioCodecs { get; } = { "aac", "libopus", "libvorbis", "libmp3lame" };
    public static string[] X264Presets { get; } = { "ultrafast", "superfast", "veryfast", "faster", "fast", "medium", "slow", "slower", "veryslow" };
    public static string[] NvencPresets { get; } = { "p1", "p2", "p3", "p4", "p5", "p6", "p7" };
    public static string[] NvencTunes { get; } = { "hq", "ll", "ull", "lossless" };
    public static string[] GifStatsModes { get; } = { "full", "diff", "single" };
    public static string[] GifDithers { get; } = { "none", "bayer", "heckbert", "floyd_steinberg", "sierra2", "sierra2_4a" };
    public static string[] AmfUsages { get; } = { "transcoding", "ultralowlatency", "lowlatency", "webcam" };
    public static string[] AmfQualities { get; } = { "speed", "balanced", "quality" };
    public static string[] QsvPresets { get; } = { "veryfast", "faster", "fast", "medium", "slow", "slower", "veryslow" };

    public bool OverrideCLIPath { get; set; }
    public string CLIPath { get; set; } = string.Empty;
    /// <summary>
    /// The X display to record; empty records $DISPLAY.
    /// </summary>
    public string VideoSource { get; set; } = string.Empty;
    /// <summary>
    /// The microphone ("pulse:name" or "alsa:name"); empty takes the first one found.
    /// </summary>
    public string AudioSource { get; set; } = string.Empty;
    public string VideoCodec { get; set; } = "libx264";
    public string AudioCodec { get; set; } = "aac";
    public string UserArgs { get; set; } = string.Empty;
    public bool UseCustomCommands { get; set; }
    /// <summary>
    /// Every argument after "ffmpeg"; $output$ stands for the file being written.
    /// </summary>
    public string CustomCommands { get; set; } = string.Empty;
    public string X264Preset { get; set; } = "veryfast";
    public int X264Crf { get; set; } = 23;
    public int X264Bitrate { get; set; } = 5000;
    public bool X264UseBitrate { get; set; } = true;
    public int VpxBitrate { get; set; } = 5000;
    public int XviDQScale { get; set; } = 3;
    public string NvencPreset { get; set; } = "p4";
    public string NvencTune { get; set; } = "ll";
    public int NvencBitrate { get; set; } = 5000;
    public string GifStatsMode { get; set; } = "full";
    public string GifDither { get; set; } = "sierra2_4a";
    public int GifBayerScale { get; set; } = 2;
    public string AmfUsage { get; set; } = "transcoding";
    public string AmfQuality { get; set; } = "balanced";
    public int AmfBitrate { get; set; } = 5000;
    public string QsvPreset { get; set; } = "fast";
    public int QsvBitrate { get; set; } = 5000;
    public int AacBitrate { get; set; } = 128;
    public int OpusBitrate { get; set; } = 128;
    public int VorbisQScale { get; set; } = 3;
    public int Mp3QScale { get; set; } = 4;

    [JsonIgnore]
    public string FFmpegPath => OverrideCLIPath && !string.IsNullOrWhiteSpace(CLIPath) ? CLIPath : "ffmpeg";

    /// <summary>
    /// The file extension of the container that the video codec is written in.
    /// </summary>
    [JsonIgnore]
    public string Extension => VideoCodec switch
    {
        "libvpx" or "libvpx-vp9" => "webm",
        "libxvid" => "avi",
        "gif" => "gif",
        "libwebp" => "webp",
        "apng" => "apng",
        _ => "mp4"
    };

    [JsonIgnore]
    public bool SupportsAudio => Extension is "mp4" or "webm" or "avi";

    /// <summary>
    /// The bitrate (kbps) of the video codec, or null for codecs that take a quality scale or none.
    /// </summary>
    [JsonIgnore]
    public int? Bitrate
    {
        get => VideoCodec switch
        {
            "libx264" or "libx265" => X264UseBitrate ? X264Bitrate : null,
            "libvpx" or "libvpx-vp9" => VpxBitrate,
            "h264_nvenc" or "hevc_nvenc" => NvencBitrate,
            "h264_amf" or "hevc_amf" => AmfBitrate,
            "h264_qsv" or "hevc_qsv" => QsvBitrate,
            _ => null
        };
        set
        {
            // A list that does not hold the value shows no item and hands back null; that keeps the value.
            if (value is not int v) return;
            switch (VideoCodec)
            {
                case "libx264" or "libx265": X264Bitrate = v; break;
                case "libvpx" or "libvpx-vp9": VpxBitrate = v; break;
                case "h264_nvenc" or "hevc_nvenc": NvencBitrate = v; break;
                case "h264_amf" or "hevc_amf": AmfBitrate = v; break;
                case "h264_qsv" or "hevc_qsv": QsvBitrate = v; break;
            }
        }
    }

    /// <summary>
    /// The encoder arguments of the video codec and its options; a filter chain goes before them.
    /// </summary>
    public string GetVideoArgs(string? filter)
    {
        string yuv = " -pix_fmt yuv420p";
        string codec = VideoCodec switch
        {
            "libx264" or "libx265" => $"-preset {X264Preset} " + (X264UseBitrate ? $"-b:v {X264Bitrate}k" : $"-crf {X264Crf}") + yuv,
            "libvpx" or "libvpx-vp9" => $"-deadline realtime -cpu-used 8 -b:v {VpxBitrate}k" + yuv,
            "libxvid" => $"-qscale:v {XviDQScale}" + yuv,
            "h264_nvenc" or "hevc_nvenc" => $"-preset {NvencPreset} -tune {NvencTune} -b:v {NvencBitrate}k" + yuv,
            "h264_amf" or "hevc_amf" => $"-usage {AmfUsage} -quality {AmfQuality} -b:v {AmfBitrate}k",
            "h264_qsv" or "hevc_qsv" => $"-preset {QsvPreset} -b:v {QsvBitrate}k",
            "libwebp" => "-loop 0",
            "apng" => "-plays 0",
            _ => string.Empty
        };
        if (VideoCodec == "gif")
        {
            filter = (filter == null ? string.Empty : filter + ",") +
                $"split[a][b];[a]palettegen=stats_mode={GifStatsMode}[p];[b][p]paletteuse=dither={GifDither}:bayer_scale={GifBayerScale}";
        }
        return (filter == null ? string.Empty : $"-vf \"{filter}\" ") + $"-c:v {VideoCodec} {codec}".TrimEnd();
    }

    public string GetAudioArgs() => AudioCodec switch
    {
        "libopus" => $"-c:a libopus -b:a {OpusBitrate}k",
        "libvorbis" => $"-c:a libvorbis -qscale:a {VorbisQScale}",
        "libmp3lame" => $"-c:a libmp3lame -qscale:a {Mp3QScale}",
        _ => $"-c:a aac -b:a {AacBitrate}k"
    };
}
