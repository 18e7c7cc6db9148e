namespace ZalviDex.Uploaders.PluginSdk.Platform
{
    /// <summary>
    /// An uploader whose remote items the host's media explorer lists and manages. Paths are '/'-separated;
    /// "/" is the root. The uploader uses its current settings (those of the destination being browsed).
    /// </summary>
    public interface IUploaderMediaBrowser
    {
        /// <summary>
        /// One page of the folder's items matching <paramref name="search"/> (all when empty); null
        /// <paramref name="pageToken"/> asks for the first page.
        /// </summary>
        Task<MediaPage> ListAsync(string path, string? search, string? pageToken, CancellationToken cancellationToken);

        /// <summary>
        /// A small image of the item, or null when it has none.
        /// </summary>
        Task<byte[]?> GetThumbnailAsync(MediaEntry entry, CancellationToken cancellationToken);

        Task DownloadAsync(MediaEntry entry, Stream destination, CancellationToken cancellationToken);

        Task DeleteAsync(MediaEntry entry, CancellationToken cancellationToken);
    }

    public sealed class MediaEntry
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public bool IsFolder { get; set; }
        public bool IsDirectory => IsFolder;
        public string? Url { get; set; }
        public string? MimeType { get; set; }
        public long? Size { get; set; }
        public DateTimeOffset? Modified { get; set; }
    }

    /// <summary>
    /// Items of one page; <see cref="NextPageToken"/> is null on the last page.
    /// </summary>
    public sealed record MediaPage(IReadOnlyList<MediaEntry> Items, string? NextPageToken);
}
