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
                var items = GetItems();
                Directory.CreateDirectory(SettingsManager.PersonalFolder);
                File.WriteAllText(HistoryFilePath, JsonSerializer.Serialize(items, SettingsManager.JsonOptions));
            }
        }

        /// <summary>
        /// Adds an uploaded file to the history and writes the history file.
        /// </summary>
        public void AddHistoryItem(HistoryItem item)
        {
            lock (_syncRoot)
            {
                GetItems().Add(item);
                SaveHistoryItems();
            }
        }

        public List<HistoryItem> GetHistoryItems()
        {
            lock (_syncRoot)
            {
                return GetItems().ToList();
            }
        }

        private List<HistoryItem> GetItems()
        {
            string filePath = HistoryFilePath;
            if (_items == null || _loadedFrom != filePath)
            {
                _items = File.Exists(filePath)
                    ? JsonSerializer.Deserialize<List<HistoryItem>>(File.ReadAllText(filePath), SettingsManager.JsonOptions) ?? new()
                    : new();
                _loadedFrom = filePath;
            }
            return _items;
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
