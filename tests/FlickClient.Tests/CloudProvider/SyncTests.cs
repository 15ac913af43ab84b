/*
 * Runs a workspace's SyncEngine as the tray does against the service stand-in and the Cloud Files
 * stand-in: the first start, opening a placeholder, local and remote changes, restarts, and the
 * Explorer extras (thumbnails over the pipe, folder covers).
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using FlickClient.CloudProvider;
using FlickClient.Core.Api;
using FlickClient.Core.Api.Models;
using FlickClient.Core.Sync;
using Windows.Win32;
using static FlickClient.Tests.Service.UploaderTests;
using static FlickClient.Tests.SyncedWorkspace;

namespace FlickClient.Tests.CloudProvider;

/// <summary>
/// Each test builds its own workspace with StartAsync and disposes it through await using at its
/// end; anything that depends on background sync is checked only after a WaitUntil condition on the
/// engine's status, snapshot or the file system.
/// </summary>
public class SyncTests
{
    /// <summary>A PNG head (signature and a 32x32 IHDR): the stand-in serves an image's own bytes as its thumbnail and cover.</summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 32, 0, 0, 0, 32, 8, 6, 0, 0, 0];
    /// <summary>
    /// Recovered copies and folder icons are looked up under a Flick folder here, in local rather
    /// than roaming application data.
    /// </summary>
    private static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    [Fact]
    public async Task FirstStartMirrorsTheServiceAndKeepsFilesAlreadyInTheRoot()
    {
        // The delegate prepares the service and the root for this test's first start: the service
        // gets a Docs subfolder and a file, and the root gets two local files. Art is named but
        // given no content.
        await using var w = await StartAsync(async (w, root) =>
        {
            var docs = await w.GroupIdAsync("Docs");
            await w.Api.CreateFolderAsync("Shoots", docs, null, "shoots");
            await UploadAsync(w.Api, Write("a.txt", "hello"u8.ToArray()), docs);
            // Old enough to be uploaded at once, were they not kept out of sync.
            foreach (var mine in new[] { Path.Combine(root, "Media", "mine.txt"), Path.Combine(root, "loose.txt") })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(mine)!);
                File.WriteAllText(mine, "mine");
                File.SetLastWriteTimeUtc(mine, DateTime.UtcNow.AddHours(-1));
            }
        }, "Media", "Docs", "Art");
        var placeholder = w.Full("Docs", "a.txt");

        // Both conditions are waited on, so the checks below see a finished pass with the Docs
        // placeholder already written.
        await WaitUntil(() => w.Engine.Status == "Up to date" && File.Exists(placeholder));

        // Art has nothing on the service, so its directory shows that an empty group still gets a
        // folder; Shoots checks a nested empty folder.
        Assert.True(Directory.Exists(w.Full("Art")));
        Assert.True(Directory.Exists(w.Full("Docs", "Shoots")));
        // The placeholder is online-only yet reports the service's size, 5 bytes for "hello",
        // without its content being fetched.
        Assert.True(LocalFiles.OnlineOnly(placeholder));
        Assert.Equal(5, new FileInfo(placeholder).Length);
        // The files already in the root keep their content, both inside a group folder and loose
        // at the top.
        Assert.Equal(["mine", "mine"], new[] { w.Full("Media", "mine.txt"), w.Full("loose.txt") }.Select(File.ReadAllText));
        // No upload is queued and Media on the service stays empty, so even settled files found at
        // the first start are not pushed.
        Assert.Empty(w.Engine.Snapshot.Uploads);
        Assert.Empty(await ServerPathsAsync(w.Api, await w.GroupIdAsync("Media")));
    }

    [Fact]
    public async Task OpeningAPlaceholderDownloadsItAndCountsTheTraffic()
    {
        await using var w = await StartAsync("Media");
        // The file comes from a second device, so it reaches this engine only as a remote change
        // and lands as a placeholder.
        var (id, path) = await RemoteFileAsync(w, await w.OtherDeviceAsync(), "a.txt", "hello"u8.ToArray());

        // The open must give 0 in Value, and the file then reads its full content, so opening is
        // what pulled the bytes down.
        Assert.Equal(0, Open(path).Value);

        Assert.Equal("hello", File.ReadAllText(path));
        // The download log entry is polled rather than asserted at once.
        await WaitUntil(() => w.Log.GetEntries().Any(e => e.Action == "downloaded" && e.ItemId == id));
        // Traffic is keyed by the UTC day formatted yyyy-MM-dd; one download of "hello" gives 5
        // bytes and 1 file.
        var today = w.Engine.Snapshot.Traffic[DateTime.UtcNow.ToString("yyyy-MM-dd")];
        Assert.Equal((5L, 1), (today.Downloaded, today.DownloadedFiles));
    }

    [Fact]
    public async Task NewLocalFolderAndFileAreCreatedOnTheService()
    {
        await using var w = await StartAsync("Media");
        // The folder and file are made only on disk, so only the engine can carry them to the
        // service.
        Directory.CreateDirectory(w.Full("Media", "New"));
        var path = w.Full("Media", "New", "b.txt");
        File.WriteAllText(path, "local");
        var relative = Path.GetRelativePath(w.Root, path);

        // Snapshot items hold paths relative to the root, such as Media\New\b.txt on Windows,
        // which is the form compared here.
        await WaitUntil(() => w.Engine.Snapshot.Items.Any(i => i.RelativePath == relative));

        var id = w.Engine.Snapshot.Items.Single(i => i.RelativePath == relative).Id;
        // After the upload, the local file's placeholder carries the service id of the new item
        // and is marked in sync.
        Assert.Equal(id, ThumbnailPipeServer.GetFileIdFromPlaceholder(path));
        Assert.True(LocalFiles.InSync(path));
        // ServerPathsAsync writes folders with a trailing '/' and sorts ordinally, so the folder
        // comes before the file inside it.
        Assert.Equal(["New/", "New/b.txt"], await ServerPathsAsync(w.Api, await w.GroupIdAsync("Media")));
        // The uploaded bytes themselves are checked, not only the metadata.
        Assert.Equal("local", await DownloadAsync(w.Api, id));
    }

    [Fact]
    public async Task LocalFolderMadeAgainAfterItsDeleteIsANewFolderOnTheService()
    {
        await using var w = await StartAsync("Media");
        var relative = Path.Combine("Media", "New");
        Directory.CreateDirectory(w.Full(relative));
        await WaitUntil(() => w.Engine.Snapshot.Items.Any(i => i.RelativePath == relative));
        // The first folder's id is kept so the folder made again can be told apart from it.
        var first = w.Engine.Snapshot.Items.Single(i => i.RelativePath == relative).Id;
        Directory.Delete(w.Full(relative));
        // The delete must leave the snapshot before the folder is made again; otherwise the new
        // folder could match the old entry.
        await WaitUntil(() => w.Engine.Snapshot.Items.All(i => i.RelativePath != relative));

        Directory.CreateDirectory(w.Full(relative));

        // Success needs a different id at the same path, so the deleted folder's id was not
        // reused.
        await WaitUntil(() => w.Engine.Snapshot.Items.Any(i => i.RelativePath == relative && i.Id != first));
        // Only one New/ remains on the service, so the first folder was removed there as well.
        Assert.Equal(["New/"], await ServerPathsAsync(w.Api, await w.GroupIdAsync("Media")));
    }

    [Fact]
    public async Task LocalEditIsUploadedAsTheNextContentVersion()
    {
        await using var w = await StartAsync("Media");
        var (id, path) = await RemoteFileAsync(w, await w.OtherDeviceAsync(), "a.txt", "hello"u8.ToArray());
        // Opening hydrates the placeholder, so the write below edits a full local copy.
        Open(path);

        File.WriteAllText(path, "hello, edited");

        // The other device's upload is version 1, so the local edit must become version 2.
        await WaitUntil(() => w.Engine.Snapshot.Items.Any(i => i.Id == id && i.ContentVersion == 2));
        Assert.Equal(2, (await w.Api.FetchFileAsync(id)).ContentVersion);
        Assert.Equal("hello, edited", await DownloadAsync(w.Api, id));
        Assert.True(LocalFiles.InSync(path));
    }

    [Theory]
    [InlineData("A/y.txt")] // rename
    [InlineData("B/x.txt")] // move to another folder
    [InlineData(null)]      // delete
    public async Task LocalRenameMoveAndDeleteReachTheService(string? to)
    {
        // The workspace is disposed through a separate await using because a deconstruction cannot
        // declare a disposable.
        var (w, _, _, _, id, path) = await TwoFoldersAsync();
        await using var _ = w;
        // The path in the data uses '/' and is split so that the target is built with the
        // platform's separator under Media; null means a delete.
        var target = to is null ? null : w.Full(["Media", .. to.Split('/')]);

        if (target is null) File.Delete(path); else File.Move(path, target);

        var relative = target is null ? null : Path.GetRelativePath(w.Root, target);
        // For a delete, relative is null and FirstOrDefault gives null once the item is gone, so
        // one wait covers all three cases.
        await WaitUntil(() => w.Engine.Snapshot.Items.FirstOrDefault(i => i.Id == id)?.RelativePath == relative);
        // A/ and B/ always stay, and OfType drops the null of a delete; for B/x.txt the expected
        // list is A/, B/, B/x.txt.
        Assert.Equal(new[] { "A/", "B/", to }.OfType<string>().Order(StringComparer.Ordinal), await ServerPathsAsync(w.Api, await w.GroupIdAsync("Media")));
        // A rename or move must also leave the service's file name matching the local name.
        if (to is not null) Assert.Equal(Path.GetFileName(to), (await w.Api.FetchFileAsync(id)).OriginalName);
    }

    [Fact]
    public async Task LocalMoveOfATopLevelFolderKeepsItsId()
    {
        var (w, _, a, b, _, _) = await TwoFoldersAsync();
        await using var _ = w;

        // Folder A moves into B together with x.txt inside it.
        Directory.Move(w.Full("Media", "A"), w.Full("Media", "B", "A"));

        // Success is the same folder id now having B as its parent, so the move did not become a
        // delete plus a create.
        await WaitUntil(() => w.Engine.Snapshot.Items.FirstOrDefault(i => i.Id == a.Id)?.ParentId == b.Id);
        Assert.Equal(["B/", "B/A/", "B/A/x.txt"], await ServerPathsAsync(w.Api, await w.GroupIdAsync("Media")));
    }

    [Fact]
    public async Task LocalMoveToAnotherGroupIsHeldUntilMovedBack()
    {
        await using var w = await StartAsync("Media", "Docs");
        var (_, path) = await RemoteFileAsync(w, await w.OtherDeviceAsync(), "readme.txt", "hello"u8.ToArray());
        var (media, docs) = (await w.GroupIdAsync("Media"), await w.GroupIdAsync("Docs"));
        var moved = w.Full("Docs", "readme.txt");
        // Settled, so the new-item pass would upload it at once.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-1));

        // Docs is another group, so the moved file must not be uploaded there.
        File.Move(path, moved);

        await WaitUntil(() => w.Engine.Error == "Use Move To on Flick to move items between groups.");
        Assert.Equal("Needs attention", w.Engine.Status);
        Assert.Empty(await ServerPathsAsync(w.Api, docs));
        // Moving the file back clears the error; Media still holds the single file, Docs stays
        // empty and no upload is queued.
        File.Move(moved, path);
        await WaitUntil(() => w.Engine.Status == "Up to date");
        Assert.Equal(["readme.txt"], await ServerPathsAsync(w.Api, media));
        Assert.Empty(await ServerPathsAsync(w.Api, docs));
        Assert.Empty(w.Engine.Snapshot.Uploads);
    }

    [Theory]
    [InlineData("rename", "C/x.txt")] // folder A renamed to C
    [InlineData("move", "B/x.txt")]
    [InlineData("delete", null)]
    public async Task RemoteRenameMoveAndDeleteReachTheRoot(string change, string? expected)
    {
        var (w, other, a, b, id, path) = await TwoFoldersAsync();
        await using var _ = w;
        // The file's current UpdatedAt is used as the base for the move and the delete requests
        // below.
        var file = await other.FetchFileAsync(id);

        await (change switch
        {
            "rename" => other.RequestAsync<JsonElement>("PATCH", $"/api/folders/{a.Id}", new { name = "C", baseUpdatedAt = a.UpdatedAt }),
            "move" => other.RequestAsync<JsonElement>("PATCH", $"/api/files/{id}", new { folderId = b.Id, baseUpdatedAt = file.UpdatedAt }),
            _ => DeleteAsync(other, file),
        });
        // The refresh makes the engine pick up the other device's change now.
        await w.Engine.RefreshAllMetadataAsync();

        // For rename, A becomes C, so x.txt appears at Media/C/x.txt and Media/A is gone. For
        // move, only x.txt leaves A, which stays. For delete there is no target, and the item
        // leaves the snapshot.
        var target = expected is null ? null : w.Full(["Media", .. expected.Split('/')]);
        await WaitUntil(() => !File.Exists(path) && (target is null || File.Exists(target)));
        // The placeholder at its new place keeps the same service id.
        if (target is not null) Assert.Equal(id, ThumbnailPipeServer.GetFileIdFromPlaceholder(target));
        Assert.Equal(change != "rename", Directory.Exists(w.Full("Media", "A")));
        Assert.Equal(target is not null, w.Engine.Snapshot.Items.Any(i => i.Id == id));
    }

    [Fact]
    public async Task RemoteDeleteOfALocallyEditedFileMovesItToRecovery()
    {
        var (w, other, _, _, id, path) = await TwoFoldersAsync();
        await using var _ = w;
        // The file is hydrated so that the local edit below works on a full copy.
        Open(path);
        await DeleteAsync(other, await other.FetchFileAsync(id));

        // The edit is made after the service delete, so the engine finds a deleted item that has
        // local changes.
        File.WriteAllText(path, "my edit");
        await w.Engine.RefreshAllMetadataAsync();

        // Recovered copies are kept per tenant and searched in subfolders too, since only the file
        // name is known.
        var recovery = Path.Combine(AppData, "Flick", "Recovered", w.Tenant);
        string[] Recovered() => Directory.Exists(recovery) ? Directory.GetFiles(recovery, "x.txt", SearchOption.AllDirectories) : [];
        await WaitUntil(() => Recovered().Length > 0);
        // The local file is moved out of the root, and its edited content survives in recovery.
        Assert.False(File.Exists(path));
        Assert.Equal("my edit", File.ReadAllText(Assert.Single(Recovered())));
    }

    [Fact]
    public async Task RestartKeepsItemsAndQueuedUploads()
    {
        await using var w = await StartAsync("Media");
        await RemoteFileAsync(w, await w.OtherDeviceAsync(), "a.txt", "hello"u8.ToArray());
        // Paused, so the import stays queued.
        w.Engine.Paused = true;
        // The import only queues c.txt for Media while the engine is paused.
        await w.Engine.ImportAsync([Write("c.txt", "queued"u8.ToArray())], await w.GroupIdAsync("Media"), null, default);
        var queued = Assert.Single(w.Engine.Snapshot.Uploads);
        // Items are compared as sorted "id path" lines, so snapshot order does not matter.
        static string[] Items(SyncEngine engine) => [.. engine.Snapshot.Items.Select(i => $"{i.Id} {i.RelativePath}").Order()];
        var items = Items(w.Engine);

        await w.RestartAsync();

        Assert.Equal(items, Items(w.Engine));
        // The queued upload survives the restart with the same id.
        Assert.Equal(queued.Id, Assert.Single(w.Engine.Snapshot.Uploads).Id);
        // Unpausing after the restart lets the kept entry upload; it ends as a tracked item at its
        // queued path and the queue empties.
        w.Engine.Paused = false;
        await WaitUntil(() => w.Engine.Snapshot.Uploads.Count == 0 && w.Engine.Snapshot.Items.Any(i => i.RelativePath == queued.RelativePath));
    }

    [Fact]
    public async Task PlaceholdersAreRebuiltWhenTheRegistrationIsGone()
    {
        await using var w = await StartAsync("Media");
        var (id, path) = await RemoteFileAsync(w, await w.OtherDeviceAsync(), "a.txt", "hello"u8.ToArray());
        // The engine is stopped before the sync root is unregistered.
        await w.Engine.StopAsync();
        // Windows drops the registration and, with it, the online-only placeholders.
        PInvoke.CfUnregisterSyncRoot(w.Root);
        File.Delete(path);

        // The start must re-register the root and recreate the placeholder at the same path with
        // the same id, still online-only and still able to hydrate.
        await w.StartEngineAsync();

        await WaitUntil(() => File.Exists(path));
        Assert.Equal(id, ThumbnailPipeServer.GetFileIdFromPlaceholder(path));
        Assert.True(LocalFiles.OnlineOnly(path));
        Assert.Equal(0, Open(path).Value);
        Assert.Equal("hello", File.ReadAllText(path));
    }

    [Fact]
    public async Task ThumbnailPipeServerAnswersWithAPlaceholdersThumbnail()
    {
        await using var w = await StartAsync("Media");
        // The upload is marked image/png so the PNG bytes are served back as its thumbnail.
        var (_, path) = await RemoteFileAsync(w, await w.OtherDeviceAsync(), "p.png", Png, mime: "image/png");
        // As TrayViewModel resolves a path to the API client of the workspace whose root holds it.
        using var server = new ThumbnailPipeServer(p => p.StartsWith(w.Root.TrimEnd('/') + '/') ? w.Api : null, _ => { });
        server.Start();

        // The pipe name is per user, and CurrentUserOnly limits the connection to the same user.
        await using var pipe = new NamedPipeClientStream(".", "FlickThumbnails-" + Environment.UserName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(10_000);
        // The request is the full path ended by a newline; the reply is a 4-byte little-endian
        // length followed by that many image bytes.
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(path + "\n"));
        var length = new byte[4];
        await pipe.ReadExactlyAsync(length);
        var image = new byte[BinaryPrimitives.ReadInt32LittleEndian(length)];
        await pipe.ReadExactlyAsync(image);

        // The bytes equal the uploaded PNG and the file stays online-only, so the thumbnail was
        // served without hydrating.
        Assert.Equal(Png, image);
        Assert.True(LocalFiles.OnlineOnly(path));
    }

    [Fact]
    public async Task FolderWithACoverGetsItsIconAndDesktopIni()
    {
        // This is set inside the setup delegate so the folder id is known when the icon path is
        // built.
        string covers = "";
        await using var w = await StartAsync(async (w, _) =>
        {
            var media = await w.GroupIdAsync("Media");
            covers = (await w.Api.CreateFolderAsync("Covers", media, null, "covers")).Id;
            var png = Write("cover.png", Png);
            await new DesktopUploader(w.Api).UploadAsync(Queue(png, media, covers), png, "image/png", () => { }, _ => { }, default);
        }, "Media");
        // The icon file is named by the folder's service id.
        var icon = Path.Combine(AppData, "Flick", "Icons", covers + ".ico");
        var ini = w.Full("Media", "Covers", "desktop.ini");

        // desktop.ini must match exactly, CRLF line ends included, and point at the icon with
        // resource index 0.
        await WaitUntil(() => File.Exists(ini) && File.ReadAllText(ini) == $"[.ShellClassInfo]\r\nIconResource={icon},0\r\n");

        var bytes = File.ReadAllBytes(icon);
        Assert.Equal([0, 0, 1, 0, 1, 0, 32, 32], bytes[..8]);
        // After the first 22 bytes, the icon holds the cover PNG unchanged.
        Assert.Equal(Png, bytes[22..]);
    }

    /// <summary>Media/A and Media/B made on another device, and Media/A/x.txt synced down as a placeholder.</summary>
    private static async Task<(SyncedWorkspace, FlickApiClient, Folder, Folder, string, string)> TwoFoldersAsync()
    {
        // A and B are made by the other device, so they reach this workspace only through sync.
        var w = await StartAsync("Media");
        var other = await w.OtherDeviceAsync();
        var media = await w.GroupIdAsync("Media");
        var a = await other.CreateFolderAsync("A", media, null, "a");
        var b = await other.CreateFolderAsync("B", media, null, "b");
        // x.txt goes into A, giving Media/A/x.txt locally.
        var (id, path) = await RemoteFileAsync(w, other, "x.txt", "x"u8.ToArray(), a.Id);
        return (w, other, a, b, id, path);
    }

    /// <summary>Uploads a file to Media from the other device and waits until the engine tracks it; returns its id and local path.</summary>
    private static async Task<(string Id, string Path)> RemoteFileAsync(SyncedWorkspace w, FlickApiClient other, string name, byte[] content,
        string? folderId = null, string mime = "text/plain")
    {
        var source = Write(name, content);
        // The callbacks do nothing, and the upload returns the new file's id.
        var id = await new DesktopUploader(other).UploadAsync(Queue(source, await w.GroupIdAsync("Media"), folderId), source, mime, () => { }, _ => { }, default);
        // The refresh makes the engine see the new file now; the wait that follows covers the
        // rest.
        await w.Engine.RefreshAllMetadataAsync();
        await WaitUntil(() => w.Engine.Snapshot.Items.Any(i => i.Id == id));
        // The relative path already starts with the group folder, so it joins directly onto the
        // root.
        return (id, Path.Combine(w.Root, w.Engine.Snapshot.Items.Single(i => i.Id == id).RelativePath));
    }

    private static Task<JsonElement> DeleteAsync(FlickApiClient api, FlickFile file) =>
        api.RequestAsync<JsonElement>("DELETE", $"/api/files/{file.Id}?baseUpdatedAt={Uri.EscapeDataString(file.UpdatedAt)}&baseVersion={file.ContentVersion}", null);

    /// <summary>The group's folders ("A/") and files ("A/x.txt") on the service, in ordinal order.</summary>
    private static async Task<string[]> ServerPathsAsync(FlickApiClient api, string groupId)
    {
        var items = (await api.FullSyncAsync(groupId)).Items;
        // Folder walks ParentId up to a null parent, so B under A gives A/B/; a file with no
        // folder is just its name.
        string Folder(string? id) => id is null ? "" : Folder(items.Folders[id].ParentId) + items.Folders[id].Name + "/";
        // Ordinal order sorts A/ before A/x.txt before B/.
        return [.. items.Folders.Keys.Select(Folder).Concat(items.Files.Values.Select(f => Folder(f.FolderId) + f.OriginalName)).Order(StringComparer.Ordinal)];
    }

    private static async Task<string> DownloadAsync(FlickApiClient api, string id)
    {
        using var http = new HttpClient();
        // The bytes are read from the URL the service hands out, with a plain HttpClient.
        return await http.GetStringAsync((await api.DownloadUrlAsync(id)).Url);
    }
}
