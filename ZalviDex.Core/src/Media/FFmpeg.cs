using System.ComponentModel;
using System.Diagnostics;

namespace ZalviDex.Media;

/// <summary>
/// Runs the ffmpeg executable and reads what it reports about itself and the machine.
/// </summary>
public static class FFmpeg
{
    public static Process Start(string path, string arguments, Action<string> onOutput)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(path, "-hide_banner " + arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            },
            EnableRaisingEvents = true
        };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) onOutput(e.Data); };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) onOutput(e.Data); };
        process.Start();
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        return process;
    }

    /// <summary>
    /// Runs ffmpeg to the end (killed on cancel) and returns its exit code.
    /// </summary>
    public static async Task<int> RunAsync(string path, string arguments, Action<string> onOutput, CancellationToken token = default)
    {
        using var process = Start(path, arguments, onOutput);
        using var registration = token.Register(() => process.Kill(true));
        await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        return process.ExitCode;
    }

    /// <summary>
    /// The first line of "ffmpeg -version", or null when the path does not run ffmpeg.
    /// </summary>
    public static string? GetVersion(string path)
    {
        var lines = new List<string>();
        try
        {
            return RunAsync(path, "-version", lines.Add).Result == 0 ? lines.FirstOrDefault(l => l.StartsWith("ffmpeg version")) : null;
        }
        catch (Exception ex) when (ex is Win32Exception or AggregateException)
        {
            return null;
        }
    }

    /// <summary>
    /// The X displays of this machine, $DISPLAY first.
    /// </summary>
    public static List<string> GetVideoSources()
    {
        var displays = Directory.Exists("/tmp/.X11-unix")
            ? Directory.GetFiles("/tmp/.X11-unix", "X*").Select(f => ":" + Path.GetFileName(f)[1..]).Order().ToList()
            : new List<string>();
        var current = Environment.GetEnvironmentVariable("DISPLAY");
        if (!string.IsNullOrEmpty(current))
        {
            displays.Remove(current);
            displays.Insert(0, current);
        }
        return displays;
    }

    /// <summary>
    /// The PulseAudio and ALSA capture devices ffmpeg finds, as "pulse:name" or "alsa:name"; PulseAudio
    /// monitor sources (".monitor") record what the machine plays.
    /// </summary>
    public static List<string> GetAudioSources(string path)
    {
        var sources = new List<string>();
        foreach (var format in new[] { "pulse", "alsa" })
        {
            var lines = new List<string>();
            try
            {
                RunAsync(path, "-sources " + format, lines.Add).Wait();
            }
            catch (Exception ex) when (ex is Win32Exception or AggregateException)
            {
                return sources;
            }
            sources.AddRange(lines.Where(l => l.StartsWith("  ") || l.StartsWith("* "))
                .Select(l => l[2..].Split(' ')[0]).Where(name => name != "null").Select(name => $"{format}:{name}"));
        }
        return sources;
    }
}
