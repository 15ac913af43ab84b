/*
 * One queued upload of a new file or of a new version of a tracked file, with its retry state and
 * the server ids and finished parts that let an interrupted upload resume.
 */
namespace FlickClient.Core.Sync;

public sealed class PendingUpload
{
    /// <summary>New for each row; also sent as the upload's clientRequestId.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string RelativePath { get; set; } = "";
    public string GroupId { get; set; } = "";
    public string? FolderId { get; set; }
    /// <summary>The tracked file this row replaces; null for a new file.</summary>
    public string? ReplaceFileId { get; set; }
    /// <summary>The content version the replacement was made from.</summary>
    public int BaseVersion { get; set; }
    public long SizeBytes { get; set; }
    public long LastWriteTicks { get; set; }
    /// <summary>
    /// Queued, Uploading, Waiting to retry, Sign-in needed, Conflict, Access removed or Failed.
    /// </summary>
    public string Status { get; set; } = "Queued";
    public string? Error { get; set; }
    /// <summary>A stopped row, kept until its server upload is aborted or the user clears it.</summary>
    public bool Cancelled { get; set; }
    /// <summary>UTC time before which the queue skips the row.</summary>
    public DateTime NextAttempt { get; set; }
    public int TransientAttempts { get; set; }
    public string? ServerFileId { get; set; }
    public string? TicketId { get; set; }
    public string? UploadId { get; set; }
    public string? S3Key { get; set; }
    public List<UploadedPart> Parts { get; set; } = [];
}

public sealed record UploadedPart(int PartNumber, string Etag);
