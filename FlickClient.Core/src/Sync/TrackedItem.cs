/*
 * One cloud file or folder that the sync root mirrors, with the server version it was last
 * materialised at and the local write time and file-system identity recorded then.
 */
namespace FlickClient.Core.Sync;

public sealed record TrackedItem
{
    /// <summary>The server id; empty for a local file that has not been uploaded yet.</summary>
    public string Id { get; set; } = "";
    public bool IsFolder { get; set; }
    public string GroupId { get; set; } = "";
    /// <summary>The parent folder's id; null at the top of the group.</summary>
    public string? ParentId { get; set; }
    /// <summary>Relative to the sync root, starting with the group's folder.</summary>
    public string RelativePath { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public int ContentVersion { get; set; }
    public long SizeBytes { get; set; }
    public string? MimeType { get; set; }
    /// <summary>The local file's last-write time, in UTC ticks, when it matched the cloud version.</summary>
    public long LastWriteTicks { get; set; }
    /// <summary>The file system's id of the local file or folder; empty when unknown.</summary>
    public string LocalIdentity { get; set; } = "";
}
