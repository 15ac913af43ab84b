namespace FlickClient.CloudProvider;

/// <summary>
/// Describes a file or directory to be created as a placeholder in the sync root.
/// </summary>
/// <param name="RelativePath">Path relative to the sync root directory.</param>
/// <param name="RemoteId">Remote identifier (e.g., the cloud file ID from the server).</param>
/// <param name="IsDirectory">Whether this is a directory.</param>
/// <param name="FileSize">File size in bytes (ignored for directories).</param>
/// <param name="CreatedAt">Creation time of the remote item.</param>
/// <param name="ModifiedAt">Last modification time of the remote item.</param>
public record PlaceholderInfo(
    string RelativePath,
    string RemoteId,
    bool IsDirectory,
    long FileSize,
    DateTimeOffset CreatedAt,
    DateTimeOffset ModifiedAt);
