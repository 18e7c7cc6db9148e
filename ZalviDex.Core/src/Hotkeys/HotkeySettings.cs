/*
 * Holds the data that ties a job to a global hotkey, and the catalogue of jobs a workflow can
 * pick. HotkeyInfo and HotkeySettings are serialized as JSON, and Clone copies a HotkeySettings by
 * a serialize and deserialize round trip. Members marked JsonIgnore, such as HotkeyInfo.Status,
 * are not written to the file. Status is refilled at run time each time
 * HotkeyManager.RegisterHotkeys runs. HotkeySettings.Job holds a WorkflowJob title, which
 * WorkflowJobs.Find resolves back to its catalogue entry.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Input;
using ZalviDex.Indexer;
using ZalviDex.Platform.Abstractions;
using ZalviDex.RegionCapture.ScreenRecording;

namespace ZalviDex.Core
{
    /// <summary>
    /// A key with its modifiers; Key.None is no hotkey. Status is the state of its last registration.
    /// </summary>
    public class HotkeyInfo
    {
        public Key Key { get; set; }
        public KeyModifiers Modifiers { get; set; }

        /// <summary>
        /// Status only describes the current session's grab, so it is left out of the JSON and
        /// comes back as its default after loading or cloning.
        /// </summary>
        [JsonIgnore]
        public HotkeyStatus Status { get; set; }

        [JsonIgnore]
        public bool IsEmpty => Key == Key.None;

        /// <summary>
        /// An empty hotkey never matches anything, so workflows that have no hotkey do not count as
        /// conflicting with each other. The comparison is by value and ignores Status.
        /// </summary>
        public bool Matches(HotkeyInfo other) => !IsEmpty && Key == other.Key && Modifiers == other.Modifiers;

        public override string ToString()
        {
            // The modifiers are always listed in the fixed order Ctrl, Shift, Alt, Super, whatever
            // order the flags were set in, and Meta is shown as Super.
            if (IsEmpty) return "None";
            var parts = new List<string>();
            if (Modifiers.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
            if (Modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
            if (Modifiers.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
            if (Modifiers.HasFlag(KeyModifiers.Meta)) parts.Add("Super");
            // Digit keys print as the bare digit rather than the enum name. For example, Control
            // and Shift with Key.D5 gives "Ctrl+Shift+5", and Key.PrintScreen alone gives
            // "PrintScreen".
            parts.Add(Key is >= Key.D0 and <= Key.D9 ? ((int)(Key - Key.D0)).ToString() : Key.ToString());
            return string.Join("+", parts);
        }
    }

    /// <summary>
    /// A workflow: a job (a main-window command of that title) run by a hotkey, with its task settings.
    /// </summary>
    public class HotkeySettings
    {
        /// <summary>
        /// A new instance gets the first 8 hex characters of a fresh GUID. A deserialized instance
        /// gets the stored value through the setter instead.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
        public string Job { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public HotkeyInfo Hotkey { get; set; } = new();
        public TaskSettings TaskSettings { get; set; } = new();
        public IndexerSettings IndexFolderSettings { get; set; } = new();
        public LinuxRecordingBackendPreference LinuxRecordingBackend { get; set; }

        /// <summary>
        /// The copy goes through SettingsManager.JsonOptions, so it holds exactly what those
        /// options serialize. The copy is deep, so editing the clone's Hotkey or TaskSettings
        /// leaves the original untouched.
        /// </summary>
        public HotkeySettings Clone() =>
            JsonSerializer.Deserialize<HotkeySettings>(JsonSerializer.Serialize(this, SettingsManager.JsonOptions), SettingsManager.JsonOptions)!;
    }

    /// <summary>
    /// Title is the value stored in HotkeySettings.Job, and Category only groups jobs for display.
    /// </summary>
    public record WorkflowJob(string Category, string Title, string Description);

    /// <summary>
    /// The jobs a workflow can run: the program's own commands, by category.
    /// </summary>
    public static class WorkflowJobs
    {
        public const string Capture = "Screen capture";
        public const string Recording = "Screen record";
        public const string Tools = "Tools";
        /// <summary>
        /// IndexFolder and UploadFile are used as job titles in All, not as categories. The upload
        /// job's category is the separate literal "Upload".
        /// </summary>
        public const string IndexFolder = "Index folder";
        public const string UploadFile = "Upload file...";

        public static IReadOnlyList<WorkflowJob> All { get; } =
        [
            new(Capture, "Capture full screen", "Captures all screens into one image."),
            new(Capture, "Capture region", "Opens the region selector and captures the chosen region."),
            new(Capture, "Capture window", "Captures the window you pick."),
            new(Capture, "Auto capture", "Captures the screen or a region every few seconds."),
            new(Recording, "Recording", "Records the screen with FFmpeg, as a video or a GIF."),
            new(Tools, "QR code generator", "Makes a QR code from a text or URL."),
            new(Tools, "Image splitter", "Cuts an image into a grid of pieces."),
            new(Tools, "Image analyzer", "Shows an image's size, colours and metadata."),
            new(Tools, IndexFolder, "Writes an index of a folder's contents."),
            new(Tools, "Color picker", "Picks a colour, also from the screen."),
            new(Tools, "Decode QR code from screen", "Reads the QR codes in a region of the screen."),
            new(Tools, "Video converter", "Converts a video to another codec with FFmpeg."),
            new(Tools, "Assistant", "Finds, opens, uploads and reads your captures from a typed request."),
            new("Upload", UploadFile, "Uploads a file to the default destination of its category; a watch folder hands it each new file."),
        ];

        /// <summary>
        /// The match is exact and case-sensitive, and it returns the first entry with that title.
        /// The result is null for a title that is not in the catalogue, such as an empty Job.
        /// </summary>
        public static WorkflowJob? Find(string title) => All.FirstOrDefault(j => j.Title == title);
    }
}
