/*
 * Holds one group of the workspace read from the service's JSON: its name, logo, storage figures
 * and owner.
 */
using System.Text.Json.Serialization;

namespace FlickClient.Core.Api.Models;

/// <summary>
/// Both byte counts are read through FlexibleInt64Converter and stay 0 when absent; the owner
/// fields are null when the service leaves them out.
/// </summary>
public record Group(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("description")] string? Description = null,
    [property: JsonPropertyName("logoDownloadUrl")] string? LogoDownloadUrl = null,
    [property: JsonPropertyName("storageUsedBytes")]
    [property: JsonConverter(typeof(FlexibleInt64Converter))]
    long StorageUsedBytes = 0,
    [property: JsonPropertyName("storageQuotaBytes")]
    [property: JsonConverter(typeof(FlexibleInt64Converter))]
    long StorageQuotaBytes = 0,
    [property: JsonPropertyName("ownerId")] string? OwnerId = null,
    [property: JsonPropertyName("ownerEmail")] string? OwnerEmail = null,
    [property: JsonPropertyName("ownerName")] string? OwnerName = null);
