/*
 * Runs the tesseract command-line program, both to recognize text and to list its languages.
 * RecognizeAsync writes the bitmap to a temporary PNG, optionally doubled in size, and has
 * tesseract print the text, which it splits into lines. Every call goes through RunAsync, which
 * appends --tessdata-dir when a data folder was given. With that folder, the languages tesseract
 * lists for it are used together; otherwise, or if it lists none, the requested code is turned
 * into tesseract's three-letter form.
 */
using System.Diagnostics;
using System.Globalization;
using SkiaSharp;
using ZalviDex.Common;
using ZalviDex.Platform.Abstractions;

namespace ZalviDex.Core
{
    /// <summary>
    /// OCR through the tesseract program (Debian tesseract-ocr); language data from its default folder or from
    /// <paramref name="tessdataFolder"/>, whose languages (those chosen in the onboarding wizard) it then reads with.
    /// </summary>
    public class TesseractOcrService(string? tessdataFolder = null) : IOcrService
    {
        /// <summary>
        /// Supported means tesseract starts, exits with 0 and lists at least one language besides
        /// osd; each read runs the program synchronously.
        /// </summary>
        public bool IsSupported => GetAvailableLanguages().Length > 0;

        public async Task<OcrResult> RecognizeAsync(SKBitmap image, OcrOptions options)
        {
            // A GUID name stops concurrent recognitions from sharing a temp file, and the finally
            // block deletes it however the call ends.
            var file = Path.Combine(Path.GetTempPath(), $"zalvidex-ocr-{Guid.NewGuid():N}.png");
            try
            {
                // Preprocessing upscales by 2x with linear filtering, so 300x100 becomes 600x200.
                // Otherwise scaled stays null and the original bitmap is encoded.
                using (var scaled = options.Preprocess ? image.Resize(new SKImageInfo(image.Width * 2, image.Height * 2), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None)) : null)
                using (var stream = File.Create(file))
                {
                    (scaled ?? image).Encode(stream, SKEncodedImageFormat.Png, 100);
                }

                // With a data folder, every language found there is joined with '+', as in
                // "eng+deu". If none is found, or there is no folder, options.Language is used.
                var chosen = tessdataFolder == null ? [] : GetAvailableLanguages();
                // The output base "stdout" makes tesseract print the text instead of writing a
                // file.
                var (exitCode, output, error) = await RunAsync(file, "stdout", "-l", chosen.Length > 0 ? string.Join('+', chosen.Select(l => l.Code)) : ToTesseractLanguage(options.Language));
                var text = output.Trim();
                // A nonzero exit gives a result that carries only tesseract's trimmed error
                // output.
                return exitCode == 0
                    ? new OcrResult
                    {
                        Success = true,
                        Text = text,
                        Lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => new OcrTextLine { Text = line.Trim() }).ToArray()
                    }
                    : new OcrResult { ErrorMessage = error.Trim() };
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Process.Start throws Win32Exception when the tesseract executable cannot be
                // found or started.
                return new OcrResult { ErrorMessage = $"tesseract could not be started: {ex.Message}" };
            }
            finally
            {
                File.Delete(file);
            }
        }

        public OcrLanguage[] GetAvailableLanguages()
        {
            try
            {
                // Task.Run keeps the blocking wait off the caller's synchronization context.
                var (exitCode, output, _) = Task.Run(() => RunAsync("--list-langs")).GetAwaiter().GetResult();
                // The first output line is a header that names the data folder, so it is skipped.
                // osd holds orientation and script detection data rather than a language, so it is
                // dropped. A failed run gives an empty array.
                return exitCode != 0 ? [] : output.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Skip(1).Where(code => code != "osd").Select(code => new OcrLanguage { Code = code, DisplayName = code }).ToArray();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return [];
            }
        }

        /// <summary>
        /// The folder tesseract reads its language data from, as the first line of its language list names it.
        /// </summary>
        public string GetDataFolder() => Task.Run(() => RunAsync("--list-langs")).GetAwaiter().GetResult().Output.Split('"')[1];

        /// <summary>
        /// Tesseract names its data by three-letter codes ("eng"); a two-letter code ("en") is turned into one.
        /// </summary>
        public static string ToTesseractLanguage(string code)
        {
            try
            {
                // Two-letter codes go through .NET cultures, so "en" gives "eng" and "de" gives
                // "deu". Longer codes pass through unchanged, and so does an unknown two-letter
                // code.
                return code.Length == 2 ? new CultureInfo(code).ThreeLetterISOLanguageName : code;
            }
            catch (CultureNotFoundException)
            {
                return code;
            }
        }

        private async Task<(int ExitCode, string Output, string Error)> RunAsync(params string[] arguments)
        {
            // ArgumentList passes each argument separately, so paths that contain spaces need no
            // quoting.
            var startInfo = new ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }
            if (!string.IsNullOrEmpty(tessdataFolder))
            {
                startInfo.ArgumentList.Add("--tessdata-dir");
                startInfo.ArgumentList.Add(tessdataFolder);
            }

            using var process = Process.Start(startInfo)!;
            // stdout is read concurrently while stderr is awaited, so neither pipe can fill up and
            // stall the process.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
            {
                DebugHelper.WriteLine($"tesseract {string.Join(' ', arguments)} failed: {error.Trim()}");
            }
            return (process.ExitCode, await output, error);
        }
    }
}
