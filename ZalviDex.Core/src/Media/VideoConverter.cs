/*
 * Maps a converter codec to its output file extension and to the ffmpeg video and audio encoder
 * arguments for it. GetExtension and GetCodecArguments are independent, and a caller pairs them so
 * the extension names the file that the arguments write. Each call uses either the quality or the
 * bitrate, as useBitrate chooses. The image codecs drop audio with -an, and gif and apng ignore
 * both quality and bitrate.
 */
namespace ZalviDex.Media;

/// <summary>
/// Member names reach ffmpeg directly: the hardware codecs are written as "-c:v {codec}" and gif,
/// webp and apng become their own extensions, so renaming a member changes the arguments or the
/// extension.
/// </summary>
public enum ConverterVideoCodecs
{
    x264, x265, h264_nvenc, hevc_nvenc, h264_amf, hevc_amf, h264_qsv, hevc_qsv, vp8, vp9, av1, xvid, gif, webp, apng
}

/// <summary>
/// The ffmpeg arguments that convert a video into one of the converter's codecs.
/// </summary>
public static class VideoConverter
{
    /// <summary>
    /// vp8 and vp9 go into WebM and xvid into AVI. The image codecs use their member name as the
    /// extension, so gif gives "gif". Every other codec, including av1 and the hardware encoders,
    /// falls back to mp4.
    /// </summary>
    public static string GetExtension(ConverterVideoCodecs codec) => codec switch
    {
        ConverterVideoCodecs.vp8 or ConverterVideoCodecs.vp9 => "webm",
        ConverterVideoCodecs.xvid => "avi",
        ConverterVideoCodecs.gif or ConverterVideoCodecs.webp or ConverterVideoCodecs.apng => codec.ToString(),
        _ => "mp4"
    };

    /// <summary>
    /// The encoder arguments: quality is a CRF-like scale (0 best to 63 worst), bitrate is in kbps.
    /// </summary>
    public static string GetCodecArguments(ConverterVideoCodecs codec, bool useBitrate, int quality, int bitrate)
    {
        // Every codec with a bitrate mode uses this one string when useBitrate is set; a bitrate
        // of 5000 gives "-b:v 5000k".
        string rate = $"-b:v {bitrate}k";
        // vp8 pairs CRF with a 10M bitrate, which libvpx uses as a ceiling, while vp9 sets -b:v 0
        // for pure constant quality. xvid halves and clamps quality to 1..31, so 23 gives 11 and 0
        // gives 1. webp inverts it: 23 gives quality 77, and anything above 63 gives 37.
        return codec switch
        {
            ConverterVideoCodecs.x264 => "-c:v libx264 -preset medium " + (useBitrate ? rate : $"-crf {quality}") + " -pix_fmt yuv420p -c:a aac",
            ConverterVideoCodecs.x265 => "-c:v libx265 -preset medium " + (useBitrate ? rate : $"-crf {quality}") + " -pix_fmt yuv420p -tag:v hvc1 -c:a aac",
            ConverterVideoCodecs.h264_nvenc or ConverterVideoCodecs.hevc_nvenc => $"-c:v {codec} " + (useBitrate ? rate : $"-cq {quality}") + " -c:a aac",
            ConverterVideoCodecs.h264_amf or ConverterVideoCodecs.hevc_amf => $"-c:v {codec} " + (useBitrate ? rate : $"-rc cqp -qp_i {quality} -qp_p {quality}") + " -c:a aac",
            ConverterVideoCodecs.h264_qsv or ConverterVideoCodecs.hevc_qsv => $"-c:v {codec} " + (useBitrate ? rate : $"-global_quality {quality}") + " -c:a aac",
            ConverterVideoCodecs.vp8 => "-c:v libvpx " + (useBitrate ? rate : $"-crf {quality} -b:v 10M") + " -c:a libvorbis",
            ConverterVideoCodecs.vp9 => "-c:v libvpx-vp9 -row-mt 1 " + (useBitrate ? rate : $"-crf {quality} -b:v 0") + " -c:a libopus",
            ConverterVideoCodecs.av1 => "-c:v libsvtav1 " + (useBitrate ? rate : $"-crf {quality}") + " -pix_fmt yuv420p -c:a aac",
            ConverterVideoCodecs.xvid => "-c:v libxvid " + (useBitrate ? rate : $"-qscale:v {Math.Clamp(quality / 2, 1, 31)}") + " -c:a libmp3lame",
            ConverterVideoCodecs.gif => "-vf \"split[a][b];[a]palettegen[p];[b][p]paletteuse\" -an",
            ConverterVideoCodecs.webp => $"-c:v libwebp -quality {100 - Math.Min(quality, 63)} -loop 0 -an",
            _ => "-c:v apng -plays 0 -an"
        };
    }
}
