/*
 * Wraps the single link field of a temporary download reply.
 */
using System.Text.Json.Serialization;

namespace FlickClient.Core.Api.Models;

public record DownloadUrlResponse(
    [property: JsonPropertyName("url")] string Url);
