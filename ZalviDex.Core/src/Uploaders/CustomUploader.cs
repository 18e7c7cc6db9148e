/*
 * Turns custom uploader definitions, read from .sxcu JSON files, into uploader providers and
 * carries out their uploads. Load and LoadAll deserialize a file and hand it to CreateProvider,
 * which derives the provider's category and file formats from DestinationType. Upload fills the
 * {filename} and {input} placeholders of the URL, query parameters, headers and body arguments
 * through Fill. It then sends the request through the shared HTTP client factory, blocking until
 * the reply arrives, and extracts the URL, thumbnail, deletion and error values from the response
 * text with Parse.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;
using ZalviDex.Common;
using ZalviDex.Common.UnifiedHttp;
using ZalviDex.Uploaders.PluginSdk;

namespace ZalviDex.Core.Uploaders
{
    /// <summary>
    /// A custom uploader definition as kept in a .sxcu file (and in a legacy UploadersConfig.json's CustomUploadersList).
    /// </summary>
    public sealed class CustomUploaderDefinition
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Comma-separated: ImageUploader, TextUploader, FileUploader, URLShortener, URLSharingService.
        /// </summary>
        public string DestinationType { get; set; } = "None";

        public string RequestMethod { get; set; } = "POST";
        public string RequestURL { get; set; } = string.Empty;
        /// <summary>
        /// Appended to the request URL as an escaped query string after placeholder filling.
        /// </summary>
        public Dictionary<string, string>? Parameters { get; set; }
        public Dictionary<string, string>? Headers { get; set; }

        /// <summary>
        /// None, MultipartFormData, FormURLEncoded, JSON, XML or Binary.
        /// </summary>
        public string Body { get; set; } = "MultipartFormData";

        /// <summary>
        /// Filled once in Upload and used as the fields of a MultipartFormData or FormURLEncoded
        /// body.
        /// </summary>
        public Dictionary<string, string>? Arguments { get; set; }
        public string? FileFormName { get; set; }
        /// <summary>
        /// Template for a JSON or XML body; placeholder values are escaped for that format before
        /// insertion.
        /// </summary>
        public string? Data { get; set; }
        /// <summary>
        /// Parse pattern for the result URL; empty means the whole trimmed response body.
        /// </summary>
        public string? URL { get; set; }
        public string? ThumbnailURL { get; set; }
        public string? DeletionURL { get; set; }
        /// <summary>
        /// Parse pattern used only on a non-2xx response; when it yields nothing the raw body is
        /// reported.
        /// </summary>
        public string? ErrorMessage { get; set; }

        [JsonPropertyName("ZalviDex")]
        public CustomUploaderBinding? Binding { get; set; }

        /// <summary>
        /// Example: "ImageUploader, URLShortener, URLSharingService, Foo" gives Image and Custom
        /// once each; unknown names are dropped, so the result can be empty.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<UploaderCategory> Categories => DestinationType.Split(',', StringSplitOptions.TrimEntries).Select(type => type switch
        {
            "ImageUploader" => (UploaderCategory?)UploaderCategory.Image,
            "TextUploader" => UploaderCategory.Text,
            "FileUploader" => UploaderCategory.File,
            "URLShortener" or "URLSharingService" => UploaderCategory.Custom,
            _ => null
        }).OfType<UploaderCategory>().Distinct();
    }

    /// <summary>
    /// The destination instances a definition file was saved for.
    /// </summary>
    public sealed class CustomUploaderBinding
    {
        [JsonPropertyName("instanceIds")]
        public List<Guid> InstanceIds { get; set; } = new();
    }

    /// <summary>
    /// The host's runner of a custom uploader definition: a provider whose uploader sends the request the
    /// definition describes and reads the URLs from the response with its patterns.
    /// </summary>
    public sealed class CustomUploader(CustomUploaderDefinition definition, string filePath) : Uploader
    {
        /// <summary>
        /// Case-insensitive names let differently cased keys load; null properties are left out
        /// when saving, and relaxed escaping keeps characters such as &amp; and &lt; literal in the
        /// file.
        /// </summary>
        public static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public CustomUploaderDefinition Definition => definition;

        public string FilePath => filePath;

        /// <summary>
        /// One provider per .sxcu file in the plugins folder.
        /// </summary>
        public static IEnumerable<UploaderProviderInfo> LoadAll(string pluginsFolder) =>
            Directory.Exists(pluginsFolder) ? Directory.GetFiles(pluginsFolder, "*.sxcu").Select(Load).OfType<UploaderProviderInfo>().ToList() : [];

        public static UploaderProviderInfo? Load(string path)
        {
            try
            {
                var definition = JsonSerializer.Deserialize<CustomUploaderDefinition>(File.ReadAllText(path), JsonOptions);
                // A file holding the JSON literal null deserializes to null and yields no
                // provider.
                return definition == null ? null : CreateProvider(definition, path);
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                // Only JSON and IO errors become a null result; other exceptions propagate to the
                // caller.
                DebugHelper.WriteException(ex, $"Custom uploader {path} could not be read");
                return null;
            }
        }

        public static UploaderProviderInfo CreateProvider(CustomUploaderDefinition definition, string path)
        {
            // With no known category the provider falls back to Custom. Example:
            // "FileUploader,ImageUploader" gives [File, Image], attribute category File and
            // FileFormats [Binary, Image], where non-File categories are cast to FileFormat by
            // underlying value.
            var categories = definition.Categories.DefaultIfEmpty(UploaderCategory.Custom).ToList();
            var attribute = new UploaderProviderAttribute(definition.Name, categories[0])
            {
                FileFormats = categories.Where(category => category != UploaderCategory.Custom)
                    .Select(category => category == UploaderCategory.File ? FileFormat.Binary : (FileFormat)category).ToArray()
            };
            return new UploaderProviderInfo(attribute, new CustomUploader(definition, path));
        }

        /// <summary>
        /// Serializes the same definition object, so a Binding set on it beforehand is written too.
        /// </summary>
        public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(definition, JsonOptions));

        public override UploadResult Upload(Stream stream, string fileName)
        {
            // The stream is read as text at most once, and only when a filled template contains
            // {input}.
            var input = new Lazy<string>(() => new StreamReader(stream).ReadToEnd());
            var url = Fill(definition.RequestURL, fileName, input);
            if (definition.Parameters is { Count: > 0 } parameters)
            {
                url += (url.Contains('?') ? "&" : "?") + string.Join("&", parameters.Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(Fill(pair.Value, fileName, input))}"));
            }

            var request = new UnifiedHttpRequest(new HttpMethod(definition.RequestMethod), url);
            foreach (var (name, value) in definition.Headers ?? [])
            {
                request.Headers.Add(name, Fill(value, fileName, input));
            }

            var arguments = (definition.Arguments ?? []).ToDictionary(pair => pair.Key, pair => Fill(pair.Value, fileName, input));
            // A Body of None or any unlisted value leaves the request without content.
            switch (definition.Body)
            {
                case "MultipartFormData":
                    var form = new UnifiedMultipartFormDataContent();
                    foreach (var (name, value) in arguments)
                    {
                        form.Add(new UnifiedStringContent(value, null), name);
                    }

                    // The file part is named FileFormName, or "file" when that is empty, and
                    // carries the original file name.
                    form.Add(new UnifiedStreamContent(stream, "application/octet-stream"), string.IsNullOrEmpty(definition.FileFormName) ? "file" : definition.FileFormName, fileName);
                    request.Content = form;
                    break;
                case "FormURLEncoded":
                    request.Content = new UnifiedStringContent(string.Join("&", arguments.Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}")), "application/x-www-form-urlencoded");
                    break;
                case "JSON":
                case "XML":
                    var json = definition.Body == "JSON";
                    // JsonSerializer.Serialize quotes and escapes the value and [1..^1] strips the
                    // quotes, so a"b.png is inserted as a\"b.png inside a template string; for
                    // XML, XText escapes a&b as a&amp;b.
                    var data = Fill(definition.Data ?? string.Empty, fileName, input, json ? text => JsonSerializer.Serialize(text)[1..^1] : text => new XText(text).ToString());
                    request.Content = new UnifiedStringContent(data, json ? "application/json" : "application/xml");
                    break;
                case "Binary":
                    request.Content = new UnifiedStreamContent(stream, "application/octet-stream");
                    break;
            }

            try
            {
                // Blocks the calling thread until both the response and its body have been
                // received.
                var response = UploaderHttpFactory.Instance.CreateClient(Constants.DefaultClientName).SendAsync(request).GetAwaiter().GetResult();
                var text = response.ReadAsStringAsync().GetAwaiter().GetResult();
                // Any status outside 200 to 299 is a failure reported as "code reason: message".
                if ((int)response.StatusCode is < 200 or > 299)
                {
                    var error = Parse(definition.ErrorMessage, text);
                    return new UploadResult { IsSuccess = false, Response = $"{(int)response.StatusCode} {response.ReasonPhrase}: {(string.IsNullOrEmpty(error) ? text : error)}" };
                }

                var result = new UploadResult
                {
                    URL = Parse(string.IsNullOrEmpty(definition.URL) ? "{response}" : definition.URL, text),
                    ThumbnailURL = Parse(definition.ThumbnailURL, text),
                    DeletionURL = Parse(definition.DeletionURL, text),
                    Response = text
                };
                // A 2xx response still counts as failed when no URL could be extracted.
                result.IsSuccess = result.URL.Length > 0;
                return result;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
            {
                return new UploadResult { IsSuccess = false, Response = ex.Message };
            }
        }

        /// <summary>
        /// Escaping applies only to the substituted values, never to the template. Example:
        /// "name={filename}" with a.png gives "name=a.png".
        /// </summary>
        private static string Fill(string text, string fileName, Lazy<string> input, Func<string, string>? escape = null)
        {
            escape ??= value => value;
            return text.Replace("{filename}", escape(fileName)).Replace("{input}", text.Contains("{input}") ? escape(input.Value) : string.Empty);
        }

        /// <summary>
        /// Reads a value from the response: the pattern's {response}, {json:path}, {regex:pattern} (its first
        /// group, else the match) and {xml:xpath} parts are replaced; a pattern without braces is one such part.
        /// </summary>
        public static string Parse(string? pattern, string response)
        {
            if (string.IsNullOrWhiteSpace(pattern))
            {
                return string.Empty;
            }

            // A bare pattern such as "json:data.url" is treated as the single part
            // "{json:data.url}".
            pattern = pattern.Contains('{') ? pattern : "{" + pattern.Trim() + "}";
            return Regex.Replace(pattern, @"\{(response|json|regex|xml)(?::((?:[^{}]|\{[^{}]*\})*))?\}", match =>
            {
                var argument = match.Groups[2].Value;
                try
                {
                    switch (match.Groups[1].Value)
                    {
                        case "json":
                            // The argument is a JSONPath for SelectToken; a missing token gives an
                            // empty string.
                            return JToken.Parse(response).SelectToken(argument)?.ToString() ?? string.Empty;
                        case "regex":
                            var found = Regex.Match(response, argument);
                            // With a capture group the first group's text is returned, else the
                            // whole match; no match yields an empty string either way.
                            return found.Groups.Count > 1 ? found.Groups[1].Value : found.Value;
                        case "xml":
                            // XPathEvaluate returns either a node sequence, of which the first
                            // element or attribute value is used, or a scalar such as a number,
                            // string or boolean, which is converted to text.
                            var value = XDocument.Parse(response).XPathEvaluate(argument);
                            return value is IEnumerable<object> nodes ? nodes.Select(node => node is XElement element ? element.Value : (node as XAttribute)?.Value).FirstOrDefault() ?? string.Empty : Convert.ToString(value) ?? string.Empty;
                        default:
                            return response.Trim();
                    }
                }
                catch (Exception ex) when (ex is Newtonsoft.Json.JsonException or System.Xml.XmlException or XPathException or ArgumentException)
                {
                    DebugHelper.WriteLine($"Pattern {match.Value} could not be read from the response: {ex.Message}");
                    return string.Empty;
                }
            });
        }
    }
}
