using System.Text.Json;
using ZalviDex.Core;

namespace ZalviDex.History
{
    /// <summary>
    /// The capture and upload history, kept as History.json in the personal folder.
    /// </summary>
    public sealed class HistoryManager
    {
        private readonly object _syncRoot = new();
        private List<HistoryItem>? _items;
        private string? _loadedFrom;

        public static HistoryManager Instance { get; } = new();

        private static string HistoryFilePath => Path.Combine(SettingsManager.PersonalFolder, "History.json");

        /// <summary>
        /// Writes the history to its file; the items on disk are read first if none are held yet.
        /// </summary>
        public void SaveHistoryItems()
        {
            lock (_syncRoot)
            {
                string filePath = HistoryFilePath;
                if (_items == null || _loadedFrom != filePath)
                {
                    _items = File.Exists(filePath)
                        ? JsonSerializer.Deserialize<List<HistoryItem>>(File.ReadAllText(filePath), SettingsManager.JsonOptions) ?? new()
                        : new();
                    _loadedFrom = filePath;
                }
                Directory.CreateDirectory(SettingsManager.PersonalFolder);
                File.WriteAllText(filePath, JsonSerializer.Serialize(_items, SettingsManager.JsonOptions));
            }
        }
    }

    /// <summary>
    /// One captured or uploaded file.
    /// </summary>
    public class HistoryItem
    {
        public string FilePath { get; set; } = string.Empty;

        public string URL { get; set; } = string.Empty;

        public DateTime DateTime { get; set; }
    }
}
