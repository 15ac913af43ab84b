/*
 * Uploads files to the service stand-in through DesktopUploader: one PUT, resumable parts, content
 * replacement, a file changed after it was queued, and a stopped upload aborted.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using FlickClient.Core.Api;
using FlickClient.Core.Auth;
using FlickClient.Core.Config;
using FlickClient.Core.Sync;

namespace FlickClient.Tests.Service;

public class UploaderTests
{
    /// <summary>
    /// Each file gets a new GUID folder, so tests can reuse names like a.txt without clashing.
    /// </summary>
    internal static string Write(string name, byte[] content)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(TestHome.Root, Guid.NewGuid().ToString("N"))).FullName, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// The size and last-write ticks are recorded at queue time. A file changed afterwards no
    /// longer matches them, as a test below shows.
    /// </summary>
    internal static PendingUpload Queue(string path, string groupId, string? folderId = null, string? replace = null, int baseVersion = 0) => new()
    {
        RelativePath = Path.GetFileName(path), GroupId = groupId, FolderId = folderId, ReplaceFileId = replace, BaseVersion = baseVersion,
        SizeBytes = new FileInfo(path).Length, LastWriteTicks = File.GetLastWriteTimeUtc(path).Ticks,
    };

    /// <summary>
    /// The uploader gets no-op callbacks and no cancellation, and the returned id is the server's
    /// file id. ApiClientTests uses this too.
    /// </summary>
    internal static Task<string> UploadAsync(FlickApiClient api, string path, string groupId, string? folderId = null, PendingUpload? pending = null) =>
        new DesktopUploader(api).UploadAsync(pending ?? Queue(path, groupId, folderId), path, "text/plain", () => { }, _ => { }, default);

    private static async Task<byte[]> DownloadAsync(FlickApiClient api, string id)
    {
        using var http = new HttpClient();
        // The file is fetched with a separate HttpClient from the address DownloadUrlAsync
        // returns.
        return await http.GetByteArrayAsync((await api.DownloadUrlAsync(id)).Url);
    }

    /// <summary>
    /// The caller owns the returned service and disposes it.
    /// </summary>
    private static async Task<(FlickService, FlickApiClient, string)> SignInAsync()
    {
        var service = await FlickService.StartAsync(TestHome.NewTenant(), "--group", "Media");
        var api = await service.SignInAsync();
        return (service, api, (await api.ListGroupsAsync())[0].Id);
    }

    [Fact]
    public async Task NewFileIsSentInOnePut()
    {
        var (service, api, media) = await SignInAsync();
        await using var _ = service;
        var folder = await api.CreateFolderAsync("Notes", media, null, "request-1");
        var path = Write("notes.txt", "hello flick"u8.ToArray());
        var pending = Queue(path, media, folder.Id);
        long sent = 0;

        // The third callback runs when the upload's progress is saved on the row, and the fourth
        // receives the number of bytes sent.
        var id = await new DesktopUploader(api).UploadAsync(pending, path, "text/plain", () => { }, bytes => sent = bytes, default);

        // 11 is the length of "hello flick". UploadId stays null because a single PUT needs no
        // multipart upload.
        Assert.Equal((11L, null), (sent, pending.UploadId));
        var file = await api.FetchFileAsync(id);
        // A newly created file starts at content version 1.
        Assert.Equal(("notes.txt", folder.Id, 11L, 1), (file.OriginalName, file.FolderId, file.SizeBytes, file.ContentVersion));
        Assert.Equal(File.ReadAllBytes(path), await DownloadAsync(api, id));
    }

    [Fact]
    public async Task LargeFileGoesInPartsAndResumesWithoutResendingSavedParts()
    {
        var (service, api, media) = await SignInAsync();
        await using var _ = service;
        var path = Write("film.mov", "head"u8.ToArray());
        // Writing "tail" at the threshold offset makes the file four bytes longer than the
        // threshold, with zeros between head and tail, so it goes in parts.
        using (var stream = File.OpenWrite(path)) { stream.Seek(FlickConstants.MultipartThresholdBytes, SeekOrigin.Begin); stream.Write("tail"u8); }
        var pending = Queue(path, media);
        var uploader = new DesktopUploader(api);
        using var stop = new CancellationTokenSource();

        // Stopped once the first part is saved.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => uploader.UploadAsync(pending, path, "video/quicktime",
            () => { if (pending.Parts.Count == 1) stop.Cancel(); }, _ => { }, stop.Token));
        // Exactly one part was recorded on the row when the upload stopped.
        var saved = Assert.Single(pending.Parts);
        // The same row is uploaded again, so the upload resumes from its saved parts.
        var id = await uploader.UploadAsync(pending, path, "video/quicktime", () => { }, _ => { }, default);

        // A part sent again would have been recorded again.
        Assert.Same(saved, pending.Parts[0]);
        Assert.Equal([1, 2], pending.Parts.Select(p => p.PartNumber));
        // Equal hashes of the local file and the download show that the resumed parts were put
        // together in order.
        Assert.Equal(SHA256.HashData(File.ReadAllBytes(path)), SHA256.HashData(await DownloadAsync(api, id)));
    }

    [Fact]
    public async Task ReplacementRaisesTheContentVersion()
    {
        var (service, api, media) = await SignInAsync();
        await using var _ = service;
        var path = Write("a.txt", "first"u8.ToArray());
        // The first upload creates the file at version 1, which the replacement below gives as its
        // base.
        var id = await UploadAsync(api, path, media);
        File.WriteAllText(path, "second version");

        // A replacement keeps the file's id.
        Assert.Equal(id, await UploadAsync(api, path, media, pending: Queue(path, media, replace: id, baseVersion: 1)));

        Assert.Equal(2, (await api.FetchFileAsync(id)).ContentVersion);
        Assert.Equal(File.ReadAllBytes(path), await DownloadAsync(api, id));
        // The file is now at version 2, so a second replacement still based on version 1 is
        // refused with 409.
        var stale = await Assert.ThrowsAsync<FlickApiException>(() => UploadAsync(api, path, media, pending: Queue(path, media, replace: id, baseVersion: 1)));
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
    }

    [Fact]
    public async Task FileChangedAfterItWasQueuedIsRefusedBeforeAnyCall()
    {
        var path = Write("a.txt", "queued"u8.ToArray());
        var pending = Queue(path, "group");
        // Appending changes the size, and normally the write time, away from what Queue recorded.
        File.AppendAllText(path, " then edited");
        // Never signed in, so any call would fail with UnauthorizedException.
        var tenant = TestHome.NewTenant();
        var uploader = new DesktopUploader(new FlickApiClient(tenant, new AuthManager(tenant, new CredentialStore())));

        // The change is caught before any call and before any progress is saved, so the save
        // callback must never run.
        await Assert.ThrowsAsync<IOException>(() => uploader.UploadAsync(pending, path, "text/plain", () => Assert.Fail("Saved."), _ => { }, default));
        // No server file was created for the row.
        Assert.Null(pending.ServerFileId);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CancelAsyncAbortsAStartedUpload(bool replace)
    {
        var (service, api, media) = await SignInAsync();
        await using var _ = service;
        var path = Write("a.txt", "stop me"u8.ToArray());
        // In the replacement case the file is uploaded once first, to get the id it replaces.
        var pending = replace ? Queue(path, media, replace: await UploadAsync(api, path, media), baseVersion: 1) : Queue(path, media);
        var uploader = new DesktopUploader(api);

        // The row is stopped once the service has started the upload.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => uploader.UploadAsync(pending, path, "text/plain", () => pending.Cancelled = true, _ => { }, default));
        // CancelAsync aborts on the service the upload the row had started.
        await uploader.CancelAsync(pending);

        // Completing the aborted upload is refused with 404. A replacement is completed through
        // the file's content-upload with its ticket, a new file through upload/complete with its
        // file id.
        var gone = await Assert.ThrowsAsync<FlickApiException>(() => replace
            ? api.RequestAsync<JsonElement>("POST", $"/api/files/{pending.ServerFileId}/content-upload", new { action = "complete", ticketId = pending.TicketId, parts = Array.Empty<object>() })
            : api.RequestAsync<JsonElement>("POST", "/api/files/upload/complete", new { fileId = pending.ServerFileId }));
        Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
    }
}
