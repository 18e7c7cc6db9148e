// A shared link's album is an album response.
global using ImmichSharedLinkAlbumResponse = VelveVik.Immich.Plugin.ImmichAlbumResponse;
using System.Net;
using Newtonsoft.Json;

namespace VelveVik.Immich.Plugin;

/// <summary>
/// An Immich call that ended with a status outside 200-299 or an empty body.
/// </summary>
public sealed class ImmichApiException : Exception
{
    public ImmichApiException(string message, HttpStatusCode statusCode, string responseContent)
        : base(message)
    {
        StatusCode = statusCode;
        ResponseContent = responseContent;
    }

    public HttpStatusCode StatusCode { get; }
    public string ResponseContent { get; }
}

/// <summary>
/// The bulk upload check's wire values: a rejected item with reason "duplicate" names the asset
/// the server already holds.
/// </summary>
internal static class ImmichBulkUploadCheck
{
    public const string ASSET_ACTION_REJECT = "reject";
    public const string ASSET_REASON_DUPLICATE = "duplicate";

    internal sealed class ImmichBulkUploadCheckItem
    {
        [JsonProperty("id")]
        public string assetId { get; set; } = string.Empty;

        public string checksum { get; set; } = string.Empty;
    }
}

internal sealed class ImmichAlbumResponse
{
    [JsonProperty("id")]
    public Guid Id { get; set; }

    [JsonProperty("albumName")]
    public string AlbumName { get; set; } = string.Empty;

    [JsonProperty("assetCount")]
    public int? AssetCount { get; set; }

    [JsonProperty("assets")]
    public ImmichAssetResponse[]? Assets { get; set; }
}

internal sealed class ImmichSearchResponse
{
    public ImmichMetadataSearchSchema? assets { get; set; }
}

internal sealed class ImmichMetadataSearchSchema
{
    public ImmichAssetResponse[]? items { get; set; }
    public string? nextPage { get; set; }
}

internal sealed class ImmichCreateAlbumBody
{
    public string albumName { get; set; } = string.Empty;
    public string[]? assetIds { get; set; }
}

internal sealed class ImmichBulkIdsModel
{
    [JsonProperty("ids")]
    public string[] Ids { get; set; } = Array.Empty<string>();
}

internal sealed class ImmichCreateSharedLinkBody
{
    public string type { get; set; } = string.Empty;
    public string? description { get; set; }
    public bool showMetadata { get; set; }
    public string? slug { get; set; }
    public string? expiresAt { get; set; }
    public string[]? assetIds { get; set; }
    public Guid albumId { get; set; }
    public bool allowDownload { get; set; }
    public bool allowUpload { get; set; }
    public string? password { get; set; }

    /// <summary>
    /// An individual link has no album, so Guid.Empty is left out of the JSON.
    /// </summary>
    public bool ShouldSerializealbumId() => albumId != Guid.Empty;
}
