/*
 * Holds an organisation read from the service's JSON, with the caller's role and storage figures.
 */
using System.Text.Json.Serialization;

namespace FlickClient.Core.Api.Models;

/// <summary>
/// Properties missing from the JSON take the defaults below; both byte counts are read through
/// FlexibleInt64Converter and stay 0 when absent.
/// </summary>
public record Company(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("slug")] string Slug,
    [property: JsonPropertyName("logoUrl")] string? LogoUrl = null,
    [property: JsonPropertyName("logoDownloadUrl")] string? LogoDownloadUrl = null,
    [property: JsonPropertyName("role")] string? Role = null,
    [property: JsonPropertyName("storageUsedBytes")]
    [property: JsonConverter(typeof(FlexibleInt64Converter))]
    long StorageUsedBytes = 0,
    [property: JsonPropertyName("storageQuotaBytes")]
    [property: JsonConverter(typeof(FlexibleInt64Converter))]
    long StorageQuotaBytes = 0);
