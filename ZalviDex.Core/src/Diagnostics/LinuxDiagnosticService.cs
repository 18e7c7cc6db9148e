using System.Text;
using ZalviDex.Platform.Abstractions;

namespace ZalviDex.Core.Diagnostics
{
    /// <summary>
    /// Writes what this session offers for capture and recording (display server, portal, tools) to a text file
    /// in the personal folder; returns the report.
    /// </summary>
    public class LinuxDiagnosticService : IDiagnosticService
    {
        public string WriteRegionCaptureDiagnostics(string personalFolder) =>
            Write(personalFolder, "RegionCaptureDiagnostics.txt", "import", "xdotool", "xwininfo");

        public string WriteRecordingDiagnostics(string personalFolder) =>
            Write(personalFolder, "RecordingDiagnostics.txt", "ffmpeg", "xdg-desktop-portal", "pipewire");

        private static string Write(string personalFolder, string fileName, params string[] tools)
        {
            var report = new StringBuilder();
            foreach (var name in new[] { "XDG_SESSION_TYPE", "DISPLAY", "WAYLAND_DISPLAY" })
            {
                report.AppendLine($"{name}: {Environment.GetEnvironmentVariable(name) ?? "(not set)"}");
            }
            foreach (var tool in tools)
            {
                report.AppendLine($"{tool}: {FindOnPath(tool) ?? "not found"}");
            }
            string path = Path.Combine(personalFolder, fileName);
            Directory.CreateDirectory(personalFolder);
            File.WriteAllText(path, report.ToString());
            return report.ToString();
        }

        public static string? FindOnPath(string tool) =>
            (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator)
                .Concat(["/usr/libexec"]).Select(dir => Path.Combine(dir, tool)).FirstOrDefault(File.Exists);
    }
}
