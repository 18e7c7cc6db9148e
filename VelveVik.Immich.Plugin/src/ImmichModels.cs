/*
 * Response models for the Immich server's JSON replies, filled by Newtonsoft.Json through
 * ImmichHttpClient. Each JsonProperty attribute maps a property to the server's camelCase field
 * name. Non-nullable string properties start as empty strings, so a field missing from a reply
 * reads as "" rather than null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace VelveVik.Immich.Plugin;

#region Responses
internal sealed class ImmichLoginResponse
{
    [JsonProperty("accessToken")]
    public string AccessToken { get; set; } = string.Empty;
}

/// <summary>
/// Holds only the secret of a newly created API key, as returned by CreateApiKeyAsync.
/// </summary>
internal sealed class ImmichApiKeyCreateResponse
{
    [JsonProperty("secret")]
    public string Secret { get; set; } = string.Empty;
}

internal sealed class ImmichApiKeyResponse
{
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;
}

internal sealed class ImmichServerConfigResponse
{
    [JsonProperty("externalDomain")]
    public string ExternalDomain { get; set; } = string.Empty;
}

/// <summary>
/// Each flag stays false when the server omits it.
/// </summary>
internal sealed class ImmichServerFeaturesResponse
{
    [JsonProperty("passwordLogin")]
    public bool PasswordLogin { get; set; }

    [JsonProperty("oauth")]
    public bool OAuth { get; set; }

    [JsonProperty("search")]
    public bool Search { get; set; }

    [JsonProperty("duplicateDetection")]
    public bool DuplicateDetection { get; set; }

    [JsonProperty("sidecar")]
    public bool Sidecar { get; set; }
}

internal sealed class ImmichServerVersionResponse
{
    [JsonProperty("major")]
    public int Major { get; set; }

    [JsonProperty("minor")]
    public int Minor { get; set; }

    [JsonProperty("patch")]
    public int Patch { get; set; }
}

internal sealed class ImmichServerAboutResponse
{
    [JsonProperty("version")]
    public string Version { get; set; } = string.Empty;
}

internal sealed class ImmichUserResponse
{
    [JsonProperty("id")]
    public string Id { get; set; } = string.Empty;

    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("email")]
    public string Email { get; set; } = string.Empty;
}

/// <summary>
/// A reply with no results field leaves the list empty rather than null.
/// </summary>
internal sealed class ImmichBulkUploadCheckResponse
{
    [JsonProperty("results")]
    public System.Collections.Generic.List<ImmichBulkUploadCheckItemResponse> Results { get; set; } = new();
}

/// <summary>
/// The uploader treats an item as an existing copy when AssetId is set. In its multi-ID check it
/// also requires Action and Reason to equal the reject and duplicate constants.
/// </summary>
internal sealed class ImmichBulkUploadCheckItemResponse
{
    [JsonProperty("action")]
    public string Action { get; set; } = string.Empty;

    [JsonProperty("reason")]
    public string? Reason { get; set; }

    [JsonProperty("assetId")]
    public string? AssetId { get; set; }
}

internal sealed class ImmichAssetUploadResponse
{
    [JsonProperty("status")]
    public string? Status { get; set; }

    [JsonProperty("id")]
    public string Id { get; set; } = string.Empty;
}

/// <summary>
/// Id may be null. The date properties are non-nullable, so a missing date reads as
/// default(DateTimeOffset).
/// </summary>
internal sealed class ImmichAssetResponse
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("originalFileName")]
    public string? OriginalFileName { get; set; }

    [JsonProperty("originalMimeType")]
    public string? OriginalMimeType { get; set; }

    [JsonProperty("createdAt")]
    public DateTimeOffset CreatedAt { get; set; }

    [JsonProperty("fileCreatedAt")]
    public DateTimeOffset FileCreatedAt { get; set; }

    [JsonProperty("updatedAt")]
    public DateTimeOffset UpdatedAt { get; set; }

    [JsonProperty("exifInfo")]
    public ImmichExifInfo? ExifInfo { get; set; }
}

internal sealed class ImmichExifInfo
{
    [JsonProperty("fileSizeInByte")]
    public long? FileSizeInByte { get; set; }
}

/// <summary>
/// The uploader places Key after /share/ in the link it returns.
/// </summary>
internal sealed class ImmichSharedLinkResponse
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("key")]
    public string? Key { get; set; }

    [JsonProperty("slug")]
    public string? Slug { get; set; }

    [JsonProperty("createdAt")]
    public DateTimeOffset CreatedAt { get; set; }

    [JsonProperty("expiresAt")]
    public DateTimeOffset? ExpiresAt { get; set; }

    [JsonProperty("album")]
    public ImmichSharedLinkAlbumResponse? Album { get; set; }
}
#endregion
