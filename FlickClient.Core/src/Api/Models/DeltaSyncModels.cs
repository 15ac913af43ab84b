using System.Text.Json.Serialization;

namespace FlickClient.Core.Api.Models;

/// <summary>Response from a delta sync request</summary>
public record DeltaSyncResponse(
    [property: JsonPropertyName("changes")] List<ChangeLogEntry> Changes,
    [property: JsonPropertyName("cursor")] string Cursor,
    [property: JsonPropertyName("hasMore")] bool HasMore,
    [property: JsonPropertyName("items")] DeltaSyncItems Items,
    [property: JsonPropertyName("groups")] List<Group>? Groups = null
);

/// <summary>Hydrated file/folder data included in sync responses</summary>
public record DeltaSyncItems(
    [property: JsonPropertyName("files")] Dictionary<string, FlickFile> Files,
    [property: JsonPropertyName("folders")] Dictionary<string, Folder> Folders
);

/// <summary>A single change log entry from sync</summary>
public record ChangeLogEntry(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("itemType")] string ItemType,
    [property: JsonPropertyName("itemId")] string ItemId,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("groupId")] string? GroupId = null,
    [property: JsonPropertyName("metadata")] ChangeMetadata? Metadata = null,
    [property: JsonPropertyName("createdAt")] string CreatedAt = ""
);

/// <summary>Metadata for sync change entries</summary>
public record ChangeMetadata(
    [property: JsonPropertyName("oldName")] string? OldName = null,
    [property: JsonPropertyName("newName")] string? NewName = null,
    [property: JsonPropertyName("fromParentId")] string? FromParentId = null,
    [property: JsonPropertyName("toParentId")] string? ToParentId = null,
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("parentId")] string? ParentId = null,
    [property: JsonPropertyName("originalName")] string? OriginalName = null,
    [property: JsonPropertyName("mimeType")] string? MimeType = null,
    [property: JsonPropertyName("sizeBytes")] string? SizeBytes = null,
    [property: JsonPropertyName("folderId")] string? FolderId = null
);
