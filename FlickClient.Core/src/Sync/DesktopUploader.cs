/*
 * Uploads one queued file to the server and returns its server file id. It first checks that the
 * file's size and write time still match the queued record. It then asks the server to start
 * either a new upload or a content replacement, and stores the returned ids through save. Next it
 * sends the bytes, either as resumable numbered parts or as one streamed PUT, and finishes with a
 * completion call. A lease renewal runs alongside the transfer and is stopped in finally;
 * CancelAsync aborts a started upload.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using FlickClient.Core.Api;
using FlickClient.Core.Config;
namespace FlickClient.Core.Sync;

public sealed class DesktopUploader
{
  private readonly FlickApiClient api;
  public DesktopUploader(FlickApiClient api) { this.api = api; }

  public async Task<string> UploadAsync(PendingUpload pending, string path, string mime, Action save, Action<long> progress, CancellationToken ct)
  {
    using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan | FileOptions.Asynchronous);
    // Any mismatch throws before the server is contacted, so bytes from an edited file never
    // replace what was queued.
    if (source.Length != pending.SizeBytes || File.GetLastWriteTimeUtc(path).Ticks != pending.LastWriteTicks)
      throw new IOException("This file changed after it was queued. Retry to upload the latest copy.");
    // Files of at least MultipartThresholdBytes (100 MiB) ask for multipart.
    var multipart = source.Length >= FlickConstants.MultipartThresholdBytes;
    var endpoint = pending.ReplaceFileId != null ? "/api/files/" + pending.ReplaceFileId + "/content-upload" : multipart ? "/api/files/upload/multipart/start" : "/api/files/upload/presign";
    var body = pending.ReplaceFileId != null
      ? new { action = "start", clientRequestId = pending.Id, mimeType = mime, sizeBytes = source.Length.ToString(), baseVersion = pending.BaseVersion, multipart }
      : (object)new { clientRequestId = pending.Id, fileName = Path.GetFileName(path), mimeType = mime, sizeBytes = source.Length.ToString(), groupId = pending.GroupId, folderId = pending.FolderId };
    var json = await api.RequestAsync<JsonElement>("POST", endpoint, body, ct);
    pending.ServerFileId = pending.ReplaceFileId ?? json.GetProperty("fileId").GetString()!;
    pending.TicketId = Text(json, "ticketId");
    var uploadId = Text(json, "uploadId");
    // A new uploadId means the server started a fresh multipart upload, so parts recorded under
    // the old one are dropped.
    if (pending.UploadId != null && pending.UploadId != uploadId) pending.Parts.Clear();
    // Saved before any bytes move, so a restart can resume with the same ids.
    pending.UploadId = uploadId; pending.S3Key = Text(json, "s3Key"); save();
    // When the server reports the upload already completed, nothing is sent and no lease renewal
    // starts.
    if (json.TryGetProperty("completed", out var completed) && completed.ValueKind == JsonValueKind.True) return pending.ServerFileId;
    // The linked token stops renewal when the caller cancels, and lets finally stop it alone.
    using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
    var heartbeat = RenewAsync(pending, heartbeatCts.Token);
    try
    {
      using var http = new HttpClient { Timeout = TimeSpan.FromHours(2) };
      long transferred = 0;
      // The path is chosen by whether the server returned an uploadId, not by the multipart flag.
      if (pending.UploadId != null)
      {
        // This is ceiling division, keeping parts at 100 MiB or more and at most 9999 of them; for
        // example, a 10 GiB file gives 103 parts.
        var partSize = Math.Max(FlickConstants.MultipartPartSize, (source.Length + 9998) / 9999);
        for (var number = 1; source.Position < source.Length; number++)
        {
          ct.ThrowIfCancellationRequested();
          var bytes = (int)Math.Min(partSize, source.Length - source.Position);
          // Resume relies on partSize depending only on the length, which was checked equal, so
          // skipped offsets line up with stored parts.
          if (pending.Parts.Any(p => p.PartNumber == number)) { source.Seek(bytes, SeekOrigin.Current); transferred += bytes; progress(transferred); continue; }
          // Each part is read whole into memory, up to partSize bytes.
          var data = new byte[bytes]; await source.ReadExactlyAsync(data, ct);
          // With a ticket, part URLs come from the same content-upload endpoint; otherwise from
          // part-url with the multipart ids.
          var url = pending.TicketId != null ? await api.RequestAsync<JsonElement>("POST", endpoint, new { action = "part", ticketId = pending.TicketId, partNumber = number }, ct) : await api.RequestAsync<JsonElement>("POST", "/api/files/upload/multipart/part-url", new { fileId = pending.ServerFileId, uploadId = pending.UploadId, s3Key = pending.S3Key, partNumber = number }, ct);
          using var partContent = new ByteArrayContent(data);
          using var response = await http.PutAsync(url.GetProperty("url").GetString(), partContent, ct);
          response.EnsureSuccessStatusCode();
          // The ETag is kept because the completion call lists each part with it.
          var etag = response.Headers.ETag?.ToString() ?? throw new IOException("Storage did not confirm the upload part.");
          // Saving after every part lets a later attempt skip it.
          pending.Parts.Add(new UploadedPart(number, etag)); save(); transferred += bytes; progress(transferred);
        }
      }
      else
      {
        var url = Text(json, "uploadUrl") ?? throw new IOException("The upload URL is missing.");
        using var content = new ProgressContent(source, mime, progress, ct);
        using var response = await http.PutAsync(url, content, ct); response.EnsureSuccessStatusCode();
      }
      // A cancelled upload throws here, so the completion call is never made for it.
      if (pending.Cancelled) throw new OperationCanceledException(ct);
      if (pending.TicketId != null) await api.RequestAsync<JsonElement>("POST", endpoint, new { action = "complete", ticketId = pending.TicketId, parts = pending.Parts.Select(p => new { partNumber = p.PartNumber, etag = p.Etag }) }, ct);
      else if (pending.UploadId != null) await api.RequestAsync<JsonElement>("POST", "/api/files/upload/multipart/complete", new { fileId = pending.ServerFileId, uploadId = pending.UploadId, s3Key = pending.S3Key, sizeBytes = pending.SizeBytes, parts = pending.Parts.Select(p => new { partNumber = p.PartNumber, etag = p.Etag }) }, ct);
      else await api.RequestAsync<JsonElement>("POST", "/api/files/upload/complete", new { fileId = pending.ServerFileId }, ct);
      return pending.ServerFileId;
    }
    finally
    {
      heartbeatCts.Cancel();
      // A failed renewal has already ended the loop; its error is swallowed with the cancellation,
      // so it neither fails a finished transfer nor hides the transfer's own error.
      try { await heartbeat; } catch (Exception) { }
    }
  }

  public async Task CancelAsync(PendingUpload upload)
  {
    // Without a server file id, start never returned, so there is nothing to abort.
    if (upload.ServerFileId == null) return;
    if (upload.TicketId != null) await api.RequestAsync<JsonElement>("POST", "/api/files/" + upload.ServerFileId + "/content-upload", new { action = "abort", ticketId = upload.TicketId }, default);
    else await api.RequestAsync<JsonElement>("POST", "/api/files/upload/abort", new { fileId = upload.ServerFileId }, default);
  }

  private async Task RenewAsync(PendingUpload pending, CancellationToken ct)
  {
    // Renews every two minutes until cancelled, adding ticketId when one exists; a failed renewal
    // ends the loop.
    while (true) { await Task.Delay(TimeSpan.FromMinutes(2), ct); await api.RequestAsync<JsonElement>("POST", "/api/transfers/lease", pending.TicketId == null ? new { action = "file", fileId = pending.ServerFileId } : (object)new { action = "file", fileId = pending.ServerFileId, ticketId = pending.TicketId }, ct); }
  }

  /// <summary>
  /// Returns null when the key is missing or its value isn't a JSON string.
  /// </summary>
  private static string? Text(JsonElement json, string key) => json.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}

internal sealed class ProgressContent : HttpContent
{
  private readonly Stream _source; private readonly Action<long> _progress; private readonly CancellationToken _ct;
  public ProgressContent(Stream source, string mime, Action<long> progress, CancellationToken ct)
  {
    _source = source; _progress = progress; _ct = ct;
    Headers.ContentType = new MediaTypeHeaderValue(mime);
  }
  /// <summary>
  /// Reports the whole stream length, which matches the bytes sent because the single-PUT path
  /// starts at position 0.
  /// </summary>
  protected override bool TryComputeLength(out long length) { length = _source.Length; return true; }
  protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
  {
    var buffer = new byte[1048576]; long sent = 0; int read;
    // Copies in 1 MiB chunks and reports the running total after each write.
    while ((read = await _source.ReadAsync(buffer, _ct)) > 0) { await stream.WriteAsync(buffer.AsMemory(0, read), _ct); sent += read; _progress(sent); }
  }
}
