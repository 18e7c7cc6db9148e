namespace ZalviDex.Indexer
{
    /// <summary>
    /// One scanned folder: its listed files and subfolders, and the size of everything listed below it.
    /// </summary>
    public class FolderInfo
    {
        public FolderInfo(string path, FolderInfo? parent)
        {
            Path = path;
            Parent = parent;
        }

        public string Path { get; }
        public string Name => System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(Path)) is { Length: > 0 } name ? name : Path;
        public FolderInfo? Parent { get; }
        public List<FileInfo> Files { get; } = new();
        public List<FolderInfo> Folders { get; } = new();
        public long Size { get; set; }
        public int TotalFileCount { get; set; }
        public bool IsEmpty => TotalFileCount == 0 && Folders.Count == 0;
    }
}
