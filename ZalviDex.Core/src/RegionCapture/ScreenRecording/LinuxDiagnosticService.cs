/*
 * Writes two plain-text diagnostic reports into a Logs folder under the given personal folder and
 * returns the path of the new file. The region report is the selector diagnostics' text. The
 * recording report lists the session environment variables, the recording settings, the ffmpeg
 * path and version, the X displays and the audio capture devices.
 */
using ZalviDex.Core;
using ZalviDex.Media;
using ZalviDex.Platform.Abstractions;

namespace ZalviDex.RegionCapture.ScreenRecording;

/// <summary>
/// Writes what decides how this machine records and selects regions into a text file under the personal
/// folder's Logs, and returns that file's path.
/// </summary>
public class LinuxDiagnosticService : IDiagnosticService
{
    public string WriteRegionCaptureDiagnostics(string personalFolder) =>
        Write(personalFolder, "RegionCaptureDiagnostics", PlatformServices.InteractiveRegionSelector.GetDiagnostics().ToString());

    public string WriteRecordingDiagnostics(string personalFolder)
    {
        var settings = SettingsManager.Settings;
        var ffmpeg = settings.FFmpegOptions.FFmpegPath;
        // The audio sources are fetched once, so the empty check and the joined list below see the
        // same devices.
        var audio = FFmpeg.GetAudioSources(ffmpeg);
        return Write(personalFolder, "RecordingDiagnostics",
            $"Session type: {Environment.GetEnvironmentVariable("XDG_SESSION_TYPE") ?? "not set"}",
            $"DISPLAY: {Environment.GetEnvironmentVariable("DISPLAY") ?? "not set"}",
            $"WAYLAND_DISPLAY: {Environment.GetEnvironmentVariable("WAYLAND_DISPLAY") ?? "not set"}",
            $"Backend preference: {settings.LinuxRecordingBackendPreference}; Wayland portal services: {settings.LinuxUseWaylandPortalServices}",
            $"FFmpeg: {ffmpeg}: {FFmpeg.GetVersion(ffmpeg) ?? "not found"}",
            $"X displays: {string.Join(", ", FFmpeg.GetVideoSources())}",
            $"Audio capture devices: {(audio.Count == 0 ? "none" : string.Join(", ", audio))}");
    }

    private static string Write(string personalFolder, string name, params string[] lines)
    {
        // Each report's name carries a local-time stamp down to the second, in the form
        // name-yyyyMMdd-HHmmss.txt.
        var path = Path.Combine(personalFolder, "Logs", $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        // CreateDirectory does nothing when Logs already exists, so every call can make sure of it
        // before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, lines);
        return path;
    }
}
