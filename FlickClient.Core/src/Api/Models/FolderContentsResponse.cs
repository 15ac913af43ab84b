/*
 * Holds one folder listing read from the service's JSON: its id, group, subfolders and files.
 */
using System.Text.Json.Serialization;

namespace FlickClient.Core.Api.Models;

public record FolderContentsResponse(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("groupId")] string GroupId,
    [property: JsonPropertyName("children")] List<Folder> Children,
    [property: JsonPropertyName("files")] List<FlickFile> Files);
