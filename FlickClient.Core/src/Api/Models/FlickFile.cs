/*
 * Holds one stored file's metadata from the service's JSON: type, size, status, location and
 * thumbnail.
 */
using System.Text.Json.Serialization;

namespace FlickClient.Core.Api.Models;

/// <summary>
/// The first six properties have no default, while absent later ones take the values below, so a
/// missing contentVersion reads as 1. SizeBytes goes through FlexibleInt64Converter, and
/// ThumbnailKey is filled from the s3KeyThumbnail property.
/// </summary>
public record FlickFile(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("originalName")] string OriginalName,
    [property: JsonPropertyName("mimeType")] string MimeType,
    [property: JsonPropertyName("sizeBytes")]
    [property: JsonConverter(typeof(FlexibleInt64Converter))]
    long SizeBytes,
    [property: JsonPropertyName("fileType")] string FileType,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("hasTranscoded")] bool HasTranscoded = false,
    [property: JsonPropertyName("folderId")] string? FolderId = null,
    [property: JsonPropertyName("groupId")] string GroupId = "",
    [property: JsonPropertyName("uploadedById")] string UploadedById = "",
    [property: JsonPropertyName("createdAt")] string CreatedAt = "",
    [property: JsonPropertyName("updatedAt")] string UpdatedAt = "",
    [property: JsonPropertyName("contentVersion")] int ContentVersion = 1,
    [property: JsonPropertyName("thumbnailUrl")] string? ThumbnailUrl = null,
    [property: JsonPropertyName("s3KeyThumbnail")] string? ThumbnailKey = null,
    [property: JsonPropertyName("viewCount")] int ViewCount = 0,
    [property: JsonPropertyName("lastViewedAt")] string? LastViewedAt = null,
    [property: JsonPropertyName("sha256Checksum")] string? Sha256Checksum = null);
