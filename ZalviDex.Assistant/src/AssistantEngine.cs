/*
 * Parses a free-text prompt into a day, a count and search words, then filters the capture history
 * by them. It answers with one action chosen by keyword, in this order: upload, read text, open,
 * or list and copy. Upload is not run here. It is returned as a PendingAction for the host to run
 * after confirmation. Text reading decodes the file with SkiaSharp and passes it to the injected
 * OCR service.
 */
using SkiaSharp;
using ZalviDex.Assistant.Models;
using ZalviDex.Core.Uploaders;
using ZalviDex.History;
using ZalviDex.Platform.Abstractions;
using ZalviDex.Uploaders.PluginSdk;

namespace ZalviDex.Assistant
{
    /// <summary>
    /// Answers a typed request by keywords: find captures in the history by words and dates, open one, copy their
    /// paths, upload one (after confirmation) or read its text with OCR.
    /// </summary>
    public class AssistantEngine(IOcrService ocr)
    {
        /// <summary>
        /// Filler and command words are dropped before search words are collected. Command words
        /// such as upload, read and today are still checked against the full token list.
        /// </summary>
        private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
        {
            "find", "show", "list", "search", "get", "me", "my", "the", "a", "an", "all", "of", "from", "in", "on", "with",
            "and", "that", "shows", "words", "capture", "captures", "screenshot", "screenshots", "image", "images", "file",
            "files", "path", "paths", "separated", "by", "last", "latest", "recent", "today", "yesterday", "open", "read",
            "ocr", "text", "upload", "copy", "please", "what", "are", "is", "i", "took", "taken"
        };

        public static IReadOnlyList<AssistantAction> DefaultSuggestions { get; } =
        [
            new() { Prompt = "Find today's captures" },
            new() { Prompt = "Copy the last 5 capture paths separated by ;" },
            new() { Prompt = "Read the text of the last capture" },
        ];

        public async Task<AssistantResponse> ProcessAsync(string prompt)
        {
            // For example, "Copy the last 5 capture paths separated by ;" becomes copy, the, last,
            // 5, capture, paths, separated, by. The ; is a separator and is removed. "today's"
            // becomes "today", and trailing dots are cut.
            var tokens = prompt.ToLowerInvariant().Split([' ', '\t', ',', ';', '?', '!', '"'], StringSplitOptions.RemoveEmptyEntries)
                .Select(token => token.Replace("'s", string.Empty).TrimEnd('.')).Where(token => token.Length > 0).ToList();
            // A date token parsed later in the loop replaces this day.
            DateTime? day = tokens.Contains("today") ? DateTime.Today : tokens.Contains("yesterday") ? DateTime.Today.AddDays(-1) : null;
            int? count = null;
            var words = new List<string>();
            foreach (var token in tokens.Where(token => !Keywords.Contains(token)))
            {
                // Numbers are tried before dates, so "5" is a count. If several numbers appear,
                // the last one wins.
                if (int.TryParse(token, out var number))
                {
                    count = number;
                }
                else if (DateTime.TryParse(token, out var date))
                {
                    day = date.Date;
                }
                else
                {
                    words.Add(token);
                }
            }

            // With no search words, every item passes the name filter. Items are sorted newest
            // first before removing duplicates, so each path keeps its newest entry. A count of 0
            // or below takes nothing and ends in the no-match answer.
            var matches = HistoryManager.Instance.GetHistoryItems()
                .Where(item => day == null || item.DateTime.Date == day)
                .Where(item => words.All(word => Path.GetFileName(item.FilePath).Contains(word, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(item => item.DateTime).DistinctBy(item => item.FilePath)
                .Take(count ?? int.MaxValue).ToList();
            if (matches.Count == 0)
            {
                return new AssistantResponse { Status = $"No capture in the history matches \"{prompt}\".", Suggestions = [.. DefaultSuggestions] };
            }

            // The newest match is the target of upload, open and the suggestions.
            var first = matches[0];
            var name = Path.GetFileName(first.FilePath);
            // The checks run in order, so "read the text and upload" uploads.
            if (tokens.Contains("upload"))
            {
                // Nothing is uploaded yet; the host runs PendingAction once the confirmation is
                // accepted.
                return new AssistantResponse
                {
                    Status = $"Ready to upload {name}.",
                    Confirmation = $"Upload {name} to the default destination?",
                    PendingAction = () => UploadAsync(first.FilePath),
                    Results = [ToResultItem(first)]
                };
            }
            if (tokens.Contains("read") || tokens.Contains("ocr") || tokens.Contains("text"))
            {
                // Prefers the newest match whose category is Image and falls back to the newest
                // match of any kind.
                return await ReadTextAsync(matches.FirstOrDefault(item => UploadService.GetCategory(item.FilePath) == UploaderCategory.Image) ?? first);
            }
            if (tokens.Contains("open"))
            {
                return new AssistantResponse { Status = $"Opening {name}.", OpenPath = first.FilePath, Results = [ToResultItem(first)] };
            }

            var copy = tokens.Contains("copy");
            // A ; anywhere in the prompt switches the separator from newlines to semicolons.
            var paths = string.Join(prompt.Contains(';') ? ";" : Environment.NewLine, matches.Select(item => item.FilePath));
            return new AssistantResponse
            {
                Status = copy ? $"Copied {matches.Count} path(s) to the clipboard." : $"Found {matches.Count} capture(s).",
                Output = copy ? paths : null,
                CopyText = copy ? paths : null,
                Results = matches.Select(ToResultItem).ToList(),
                Urls = matches.Select(item => item.URL).Where(url => url.Length > 0).Distinct().ToList(),
                Suggestions = [new() { Prompt = $"Read the text of {name}" }, new() { Prompt = $"Upload {name}" }]
            };
        }

        private async Task<AssistantResponse> ReadTextAsync(HistoryItem item)
        {
            var name = Path.GetFileName(item.FilePath);
            // A missing file, or one SkiaSharp cannot decode, leaves the bitmap null. The using
            // statement frees the bitmap after OCR.
            using var bitmap = File.Exists(item.FilePath) ? SKBitmap.Decode(item.FilePath) : null;
            if (bitmap == null)
            {
                return new AssistantResponse { Status = $"{name} is missing or is not an image." };
            }

            var result = await ocr.RecognizeAsync(bitmap, new OcrOptions());
            return result.Success
                ? new AssistantResponse { Status = $"Text of {name}:", Output = result.Text, Results = [ToResultItem(item)] }
                : new AssistantResponse { Status = $"The text of {name} could not be read: {result.ErrorMessage}" };
        }

        /// <summary>
        /// The destination is left to UploadService's default for the file.
        /// </summary>
        private static async Task<AssistantResponse> UploadAsync(string filePath)
        {
            var result = await UploadService.Instance.UploadFileAsync(filePath);
            return result.IsSuccess
                ? new AssistantResponse { Status = $"Uploaded {Path.GetFileName(filePath)}.", Output = result.URL, Urls = [result.URL] }
                : new AssistantResponse { Status = $"Upload failed: {result.Response}" };
        }

        /// <summary>
        /// The summary reads "&lt;short date and time&gt; · &lt;path&gt;", followed by " ·
        /// &lt;url&gt;" only when the item has a URL.
        /// </summary>
        private static AssistantResultItem ToResultItem(HistoryItem item)
        {
            var name = Path.GetFileName(item.FilePath);
            return new AssistantResultItem
            {
                Title = name,
                Summary = $"{item.DateTime:g} · {item.FilePath}{(item.URL.Length > 0 ? " · " + item.URL : string.Empty)}",
                Items = [new() { Prompt = $"Open {name}" }, new() { Prompt = $"Read the text of {name}" }, new() { Prompt = $"Copy the path of {name}" }, new() { Prompt = $"Upload {name}" }]
            };
        }
    }
}
