using System.Diagnostics;

namespace ZalviDex.Media;

/// <summary>
/// What a recording is for; Presentation drops the frames in which nothing changed.
/// </summary>
public enum RecordingIntent
{
    Standard,
    Presentation
}

/// <summary>
/// Records the X screen with ffmpeg (x11grab). Each pause ends one part file and each resume starts the next;
/// Stop joins the parts into the output file, so it holds no paused time; Abort deletes them. A GIF's parts are
/// lossless H.264 videos that Stop makes the GIF of, with the extra arguments: its palette is made only when its input ends.
/// </summary>
public sealed class ScreenRecorder
{
    private readonly FFmpegOptions _options;
    private readonly string _inputArgs;
    private readonly string _outputArgs;
    private readonly bool _toGif;
    private readonly List<string> _parts = new();
    private readonly List<string> _output = new();
    private Process? _process;

    /// <param name="audioSources">"pulse:name" or "alsa:name" capture devices; more than one are mixed.</param>
    public ScreenRecorder(FFmpegOptions options, string outputPath, int fps, bool showCursor, IReadOnlyList<string> audioSources, RecordingIntent intent)
    {
        _options = options;
        OutputPath = outputPath;
        _toGif = options.VideoCodec == "gif" && !options.UseCustomCommands;
        var filter = intent == RecordingIntent.Presentation ? "mpdecimate" : null;
        var display = string.IsNullOrEmpty(options.VideoSource) ? Environment.GetEnvironmentVariable("DISPLAY") : options.VideoSource;
        // A selected region would add "-video_size WxH" here and "+X,Y" after the display.
        _inputArgs = $"-y -f x11grab -framerate {fps} -draw_mouse {(showCursor ? 1 : 0)} -i {display} " +
            string.Concat(audioSources.Select(source => $"-f {source[..source.IndexOf(':')]} -i {source[(source.IndexOf(':') + 1)..]} "));
        _outputArgs = (audioSources.Count switch
        {
            0 => string.Empty,
            1 => "-map 0:v -map 1:a ",
            _ => $"-filter_complex \"{string.Concat(audioSources.Select((_, i) => $"[{i + 1}:a]"))}amix=inputs={audioSources.Count}[a]\" -map 0:v -map \"[a]\" "
        }) + (_toGif ? (filter == null ? string.Empty : $"-vf {filter} ") + "-c:v libx264rgb -preset ultrafast -qp 0" : options.GetVideoArgs(filter)) +
            (filter == null ? string.Empty : " -fps_mode vfr") +
            (audioSources.Count > 0 ? " " + options.GetAudioArgs() : string.Empty) + (_toGif ? string.Empty : " " + options.UserArgs);
    }

    public string OutputPath { get; }

    /// <summary>
    /// Raised with ffmpeg's last lines when it ends by itself while recording.
    /// </summary>
    public event Action<string>? Failed;

    public string LastOutput
    {
        get { lock (_output) return string.Join(Environment.NewLine, _output.TakeLast(4)); }
    }

    public void Start()
    {
        var part = $"{OutputPath}.part{_parts.Count}.{(_toGif ? "mkv" : _options.Extension)}";
        var arguments = _options.UseCustomCommands
            ? _options.CustomCommands.Replace("$output$", $"\"{part}\"")
            : $"{_inputArgs}{_outputArgs.TrimEnd()} \"{part}\"";
        _parts.Add(part);
        var process = FFmpeg.Start(_options.FFmpegPath, arguments, line => { lock (_output) _output.Add(line); });
        process.Exited += (_, _) =>
        {
            if (Interlocked.CompareExchange(ref _process, null, process) == process)
            {
                process.WaitForExit();
                Failed?.Invoke(LastOutput);
            }
        };
        _process = process;
    }

    public Task PauseAsync() => EndPartAsync();

    public async Task StopAsync()
    {
        await EndPartAsync();
        var parts = _parts.Where(File.Exists).ToList();
        if (parts.Count == 0)
        {
            throw new InvalidOperationException("ffmpeg wrote no video." + Environment.NewLine + LastOutput);
        }
        if (parts.Count == 1 && !_toGif)
        {
            File.Move(parts[0], OutputPath, true);
            return;
        }
        var list = OutputPath + ".parts.txt";
        File.WriteAllLines(list, parts.Select(part => $"file '{part.Replace("'", @"'\''")}'"));
        int exitCode = await FFmpeg.RunAsync(_options.FFmpegPath, $"-y -f concat -safe 0 -i \"{list}\" {(_toGif ? $"{_options.GetVideoArgs(null)} {_options.UserArgs}" : "-c copy")} \"{OutputPath}\"", line => { lock (_output) _output.Add(line); });
        File.Delete(list);
        if (exitCode != 0)
        {
            // The recorded parts are kept.
            File.Delete(OutputPath);
            throw new InvalidOperationException(LastOutput);
        }
        DeleteParts();
    }

    public async Task AbortAsync()
    {
        var process = Interlocked.Exchange(ref _process, null);
        if (process != null)
        {
            process.Kill(true);
            await process.WaitForExitAsync();
        }
        DeleteParts();
    }

    private async Task EndPartAsync()
    {
        var process = Interlocked.Exchange(ref _process, null);
        if (process == null)
        {
            return;
        }
        // "q" lets ffmpeg finish the file; a part it does not close in time is cut off.
        await process.StandardInput.WriteAsync('q');
        await process.StandardInput.FlushAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(true);
        }
    }

    private void DeleteParts()
    {
        foreach (var part in _parts)
        {
            File.Delete(part);
        }
    }
}
