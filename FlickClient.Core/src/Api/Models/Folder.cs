/*
 * Holds one folder read from the service's JSON: its name, parent, group, creator and times.
 */
using System.Text.Json.Serialization;

namespace FlickClient.Core.Api.Models;

/// <summary>
/// A null ParentId marks a folder at the root of its group.
/// </summary>
public record Folder(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("parentId")] string? ParentId,
    [property: JsonPropertyName("groupId")] string GroupId,
    [property: JsonPropertyName("createdById")] string CreatedById = "",
    [property: JsonPropertyName("createdAt")] string CreatedAt = "",
    [property: JsonPropertyName("updatedAt")] string UpdatedAt = "");
