/*
 * Lists the server's albums and assets for the host's media browser as pages of entries, and
 * fetches thumbnails, downloads originals and deletes albums or assets. Each call builds a new
 * ImmichHttpClient over the shared _settings. ListAsync first takes the values of any open
 * settings window, so a listing uses them as an upload would. Folder paths are "/" for the root
 * and "/<album name>" for an album, and each asset's path is its folder path plus its id.
 */
using VelveVik.Immich.Plugin.Http;
using VelveVik.Immich.Plugin.Settings;
using ZalviDex.Uploaders.PluginSdk.Platform;

namespace VelveVik.Immich.Plugin;

/// <summary>
/// The media explorer's view of the server: the root holds the albums as folders and every asset, an album
/// folder ("/&lt;album name&gt;") its assets.
/// </summary>
public sealed partial class ImmichUploader : IUploaderMediaBrowser
{
    /// <summary>
    /// Assets asked of the search per page; on the first root page the album folders come on top,
    /// so that page can hold more than 100 entries.
    /// </summary>
    private const int MediaPageSize = 100;

    public async Task<MediaPage> ListAsync(string path, string? search, string? pageToken, CancellationToken cancellationToken)
    {
        // An open settings window's values are taken, as an upload takes them.
        await SaveConfigSnapshotAsync();
        var client = new ImmichHttpClient(_settings);
        // "/Holiday/" becomes "Holiday", while "/" or "" becomes empty, which means no album
        // filter.
        var albumName = path.Trim('/');
        var entries = new List<MediaEntry>();
        // Folders are added only on the first root page; pages fetched with a token, and album
        // folders, hold assets only, so each album is listed once.
        if (albumName.Length == 0 && pageToken == null)
        {
            // A null album list counts as empty; the trimmed search matches album names as a
            // case-insensitive substring, and a blank search keeps them all.
            entries.AddRange((await client.GetAlbumsAsync() ?? Array.Empty<ImmichAlbumResponse>())
                .Where(album => string.IsNullOrWhiteSpace(search) || album.AlbumName.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(album => new MediaEntry { Id = album.Id.ToString(), Name = album.AlbumName, Path = "/" + album.AlbumName, IsFolder = true }));
        }

        // The album is passed by name, not id, and the previous page's token continues the
        // listing.
        var page = await client.SearchAssetsAsync(albumName.Length == 0 ? null : albumName, search?.Trim(), pageToken, MediaPageSize);
        var serverUrl = ImmichServerUrlNormalizer.Normalize(_settings.ServerUrl);
        entries.AddRange((page?.items ?? Array.Empty<ImmichAssetResponse>()).Select(asset => new MediaEntry
        {
            Id = asset.Id ?? string.Empty,
            Name = asset.OriginalFileName ?? asset.Id ?? string.Empty,
            Path = path.TrimEnd('/') + "/" + asset.Id,
            Url = $"{serverUrl}photos/{asset.Id}",
            MimeType = asset.OriginalMimeType,
            Size = asset.ExifInfo?.FileSizeInByte,
            Modified = asset.FileCreatedAt
        }));
        // A null next token tells the browser there are no more pages.
        return new MediaPage(entries, page?.nextPage);
    }

    /// <summary>
    /// Folders get no thumbnail; the id is escaped before it goes into the path.
    /// </summary>
    public async Task<byte[]?> GetThumbnailAsync(MediaEntry entry, CancellationToken cancellationToken) =>
        entry.IsFolder ? null : await new ImmichHttpClient(_settings).GetBytesAsync($"assets/{Uri.EscapeDataString(entry.Id)}/thumbnail");

    public async Task DownloadAsync(MediaEntry entry, Stream destination, CancellationToken cancellationToken)
    {
        // The whole original is held in memory before it is written out.
        var bytes = await new ImmichHttpClient(_settings).GetBytesAsync($"assets/{Uri.EscapeDataString(entry.Id)}/original");
        await destination.WriteAsync(bytes, cancellationToken);
    }

    /// <summary>
    /// Folder entries carry the album id set in ListAsync, so a folder deletes its album; an asset
    /// is deleted as a batch of one.
    /// </summary>
    public Task DeleteAsync(MediaEntry entry, CancellationToken cancellationToken) => entry.IsFolder
        ? new ImmichHttpClient(_settings).DeleteAlbumAsync(entry.Id)
        : new ImmichHttpClient(_settings).DeleteAssetsAsync(new[] { entry.Id });
}
