/*
 * Each public SyncEngine command, called as the dashboard, the upload window and the tray call it,
 * through the real engine, the service stand-in and the Cloud Files stand-in: pause, stop, retry,
 * clearing the queue and stopped items, import, conflicts, freeing space, the recovery commands,
 * lost sign-in or membership, unusable cloud names, unregistering and the local storage summary.
 * Pausing holds rows in the queue so that the commands have something to act on.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using FlickClient.CloudProvider;
using FlickClient.Core.Api;
using FlickClient.Core.Sync;
using Windows.Win32;
using static FlickClient.Tests.SyncedWorkspace;
using Up = FlickClient.Tests.Service.UploaderTests;

namespace FlickClient.Tests.CloudProvider;

/// <summary>
/// Most tests pause the engine before importing so that uploads stay as queue rows, then call one
/// engine command and wait on the engine's snapshot, its status or the files on disk.
/// </summary>
public class CommandTests
{
    /// <summary>A file outside the root at a relative path such as "Set/x.txt", last written a minute ago.</summary>
    private static string Outside(string relative, string text = "local")
    {
        // Each call gets its own random directory under TestHome.Root, so two calls with the same
        // relative name give distinct source files; Path.GetDirectoryName of the result gives the
        // folder to import, such as "Set" for "Set/x.txt".
        var path = Path.Combine(TestHome.Root, Guid.NewGuid().ToString("N"), relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-1));
        return path;
    }

    /// <summary>
    /// Starts a workspace with the given group folders and waits for the status "Up to date". It
    /// returns the workspace with the id of the first group, so at least one group must be passed.
    /// </summary>
    private static async Task<(SyncedWorkspace, string)> ReadyAsync(params string[] groups)
    {
        var w = await StartAsync(groups);
        await WaitUntil(() => w.Engine.Status == "Up to date");
        return (w, await w.GroupIdAsync(groups[0]));
    }

    /// <summary>
    /// Matches on file name alone, so the first row with that name is returned whatever its folder,
    /// and null is returned when no row matches.
    /// </summary>
    private static PendingUpload? Row(SyncedWorkspace w, string name) => w.Engine.Snapshot.Uploads.FirstOrDefault(u => Path.GetFileName(u.RelativePath) == name);
    /// <summary>
    /// The segments are joined with Path.Combine and compared exactly with RelativePath, so Item(w,
    /// "Media", "a.txt") finds only the item whose path is Media joined with a.txt by the platform
    /// separator.
    /// </summary>
    private static TrackedItem? Item(SyncedWorkspace w, params string[] path) => w.Engine.Snapshot.Items.FirstOrDefault(i => i.RelativePath == Path.Combine(path));
    /// <summary>
    /// True only when the whole upload queue is empty, not just the named row, and the item is
    /// tracked. A cancelled or failed row for any other file keeps it false.
    /// </summary>
    private static bool Uploaded(SyncedWorkspace w, params string[] path) => w.Engine.Snapshot.Uploads.Count == 0 && Item(w, path) is not null;

    /// <summary>Files another device puts in Media, once they are tracked here as placeholders.</summary>
    private static async Task<string[]> CloudFilesAsync(SyncedWorkspace w, string group, params string[] names)
    {
        // The files are uploaded through a second device's client, not through this engine. They
        // appear here only after the metadata refresh and the wait for every name under Media, and
        // the ids are returned in the order of names.
        var other = await w.OtherDeviceAsync();
        var ids = new List<string>();
        // Each file's content is "cloud " plus its name, which later tests read back; "cloud
        // a.txt" is 11 bytes.
        foreach (var name in names) ids.Add(await Up.UploadAsync(other, Outside(name, "cloud " + name), group));
        await w.Engine.RefreshAllMetadataAsync();
        await WaitUntil(() => names.All(n => Item(w, "Media", n) is not null));
        return [.. ids];
    }

    /// <summary>A folder the user makes in the group folder, once the engine tracks it.</summary>
    private static async Task<string> FolderAsync(SyncedWorkspace w, string name)
    {
        // The folder is made straight on disk, and the engine must notice and track it before its
        // id can serve as an import target.
        Directory.CreateDirectory(w.Full("Media", name));
        await WaitUntil(() => Item(w, "Media", name) is not null);
        return Item(w, "Media", name)!.Id;
    }

    [Fact]
    public async Task PauseHoldsUploadsAcrossARestartUntilResumed()
    {
        var (w, media) = await ReadyAsync("Media");
        await using var _ = w;
        // Pausing before the import keeps the row queued, so the restart happens while an upload
        // is still unsent.
        w.Engine.Paused = true;
        await w.Engine.ImportAsync([Outside("a.txt")], media, null, default);
        await w.RestartAsync();

        await WaitUntil(() => w.Engine.Status == "Paused");
        Assert.Equal("Queued", Row(w, "a.txt")?.Status);
        w.Engine.Paused = false;
        await WaitUntil(() => Uploaded(w, "Media", "a.txt"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task StopKeepsAFileOrAFolderOutOfTheQueue(bool folder)
    {
        var (w, media) = await ReadyAsync("Media");
        await using var _ = w;
        w.Engine.Paused = true;
        await w.Engine.ImportAsync([Outside("b.txt"), Path.GetDirectoryName(Outside("Shots/c.txt"))!], media, null, default);
        // In the folder case the Shots folder is stopped and b.txt is kept; in the file case b.txt
        // is stopped and c.txt, inside Shots, is kept.
        var (stopped, kept) = folder ? ("c.txt", "b.txt") : ("b.txt", "c.txt");

        // The path is relative to the root and starts with the group folder; the second argument
        // tells the engine whether it names a folder.
        await w.Engine.StopTransfersAsync(Path.Combine("Media", folder ? "Shots" : "b.txt"), folder);

        // Stopping marks rows as Cancelled instead of removing them from the queue.
        Assert.Equal((true, false), (Row(w, stopped)!.Cancelled, Row(w, kept)!.Cancelled));
        w.Engine.Paused = false;
        // The wait needs an empty queue, so the cancelled row must also leave it, and the stopped
        // file must not end up tracked.
        await WaitUntil(() => w.Engine.Snapshot.Uploads.Count == 0 && w.Engine.Snapshot.Items.Any(i => i.RelativePath.EndsWith(kept)));
        Assert.DoesNotContain(w.Engine.Snapshot.Items, i => i.RelativePath.EndsWith(stopped));
    }

    [Fact]
    public async Task RetryRequeuesAFailedRow()
    {
        var (w, media) = await ReadyAsync("Media");
        await using var _ = w;
        w.Engine.Paused = true;
        await w.Engine.ImportAsync([Outside("a.txt")], media, null, default);
        const string edit = "edited after it was queued";
        // The copy in the root is changed after its row was queued, and the test then waits for
        // that row to report Failed.
        File.WriteAllText(w.Full("Media", "a.txt"), edit);
        w.Engine.Paused = false;
        await WaitUntil(() => Row(w, "a.txt")?.Status == "Failed");

        await w.Engine.RetryAsync(Row(w, "a.txt")!.Id);

        await WaitUntil(() => Uploaded(w, "Media", "a.txt"));
        // The edit is 26 characters, so a size of 26 rather than the 5 of "local" shows that the
        // retried upload sent the current content.
        Assert.Equal(edit.Length, Item(w, "Media", "a.txt")!.SizeBytes);
    }

    [Fact]
    public async Task ClearQueueCancelsEveryRowAndReleasesTheLease()
    {
        var (w, media) = await ReadyAsync("Media");
        await using var _ = w;
        w.Engine.Paused = true;
        await w.Engine.ImportAsync([Outside("a.txt"), Outside("b.txt")], media, null, default);
        // One import of two files holds a single lease.
        var lease = Assert.Single(w.Engine.Snapshot.ImportLeases).LeaseId;

        await w.Engine.ClearQueueAsync();

        // Clearing keeps both rows in the queue and marks each one cancelled.
        Assert.Equal([true, true], w.Engine.Snapshot.Uploads.Select(u => u.Cancelled));
        Assert.Empty(w.Engine.Snapshot.ImportLeases);
        // Renewing the lease through the API gives 404 Not Found, so the lease was released on the
        // server and not only dropped from the snapshot.
        var gone = await Assert.ThrowsAsync<FlickApiException>(() => w.Api.RequestAsync<JsonElement>("POST", "/api/transfers/lease", new { action = "renew", leaseId = lease }));
        Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
    }

    [Fact]
    public async Task ClearStoppedItemsRemovesStoppedRowsAndSkippedEntries()
    {
        var (w, media) = await ReadyAsync("Media");
        await using var _ = w;
        // A queued file removed locally is skipped.
        w.Engine.Paused = true;
        await w.Engine.ImportAsync([Outside("gone.txt")], media, null, default);
        File.Delete(w.Full("Media", "gone.txt"));
        w.Engine.Paused = false;
        // The deleted file's row must leave the queue before pausing again, so that stop.txt is
        // the only row left to stop.
        await WaitUntil(() => w.Engine.Snapshot.Uploads.Count == 0);
        w.Engine.Paused = true;
        await w.Engine.ImportAsync([Outside("stop.txt")], media, null, default);
        await w.Engine.StopTransfersAsync(Path.Combine("Media", "stop.txt"));

        // The count of 2 is the skipped entry for gone.txt plus the stopped row for stop.txt.
        Assert.Equal(2, await w.Engine.ClearStoppedItemsAsync());

        Assert.Empty(w.Engine.Snapshot.Uploads);
        // Clearing also removes the log's skipped entry.
        Assert.DoesNotContain(w.Log.GetEntries(), e => e.Action == "skipped");
    }

    [Fact]
    public async Task ImportCopiesIntoAFolderNumbersClashesAndUploadsUnderALease()
    {
        var (w, media) = await ReadyAsync("Media");
        await using var _ = w;
        // The id of Shots is the import target, so the copies land under Media/Shots.
        var shots = await FolderAsync(w, "Shots");
        w.Engine.Paused = true;

        // Both sources are named a.txt; the second one, with content "two", is given the number "a
        // (2).txt", and the Set folder is copied with its own structure.
        await w.Engine.ImportAsync([Outside("a.txt", "one"), Outside("a.txt", "two"), Path.GetDirectoryName(Outside("Set/x.txt"))!], media, shots, default);

        var lease = Assert.Single(w.Engine.Snapshot.ImportLeases).LeaseId;
        Assert.Equal(["a (2).txt", "a.txt", "x.txt"], w.Engine.Snapshot.Uploads.Select(u => Path.GetFileName(u.RelativePath)).Order());
        Assert.Equal("two", File.ReadAllText(w.Full("Media", "Shots", "a (2).txt")));
        w.Engine.Paused = false;
        await WaitUntil(() => w.Engine.Snapshot.Uploads.Count == 0 && w.Engine.Snapshot.ImportLeases.Count == 0);
        var set = Item(w, "Media", "Shots", "Set")!.Id;
        var files = (await w.Api.FullSyncAsync(media)).Items.Files.Values;
        // The full sync shows the server's view: both a files sit in Shots and x.txt sits in the
        // Set folder, whose id comes from the tracked item.
        Assert.Equal([("a (2).txt", shots), ("a.txt", shots), ("x.txt", set)], files.Select(f => (f.OriginalName, f.FolderId!)).Order());
        // Once the queue and the leases have drained, the lease from the import no longer renews.
        var released = await Assert.ThrowsAsync<FlickApiException>(() => w.Api.RequestAsync<JsonElement>("POST", "/api/transfers/lease", new { action = "renew", leaseId = lease }));
        Assert.Equal(HttpStatusCode.NotFound, released.StatusCode);
    }

    [Fact]
    public async Task ImportingAFolderIntoItselfIsRefused()
    {
        var (w, media) = await ReadyAsync("Media");
        await using var _ = w;
        var shots = await FolderAsync(w, "Shots");

        // Importing Shots into itself throws IOException.
        await Assert.ThrowsAsync<IOException>(() => w.Engine.ImportAsync([w.Full("Media", "Shots")], media, shots, default));

        // The refusal comes before any copying, so Shots stays empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(w.Full("Media", "Shots")));
    }

    [Fact]
    public async Task CloudVersionOverAPendingEditIsAConflictAndSaveCopyKeepsBoth()
    {
        var (w, media) = await ReadyAsync("Media");
        await using var _ = w;
        var id = (await CloudFilesAsync(w, media, "a.txt"))[0];
        var path = w.Full("Media", "a.txt");
        Assert.Equal(0, Open(path).Value);
        w.Engine.Paused = true;
        // The local edit is made while paused, so it is still pending when the other device's
        // version arrives.
        File.WriteAllText(path, "local edit");
        var cloud = Outside("a.txt", "cloud v2");
        // The other device replaces the same file id with base version 1, putting a newer cloud
        // version over the one this device edited.
        await Up.UploadAsync(await w.OtherDeviceAsync(), cloud, media, pending: Up.Queue(cloud, media, replace: id, baseVersion: 1));
        await w.Engine.RefreshAllMetadataAsync();
        w.Engine.Paused = false;
        await WaitUntil(() => Row(w, "a.txt")?.Status == "Conflict");

        await w.Engine.SaveCopyAsync(Row(w, "a.txt")!.Id);

        // The kept copy is found by a name that begins "a (local edit ".
        bool Copy(TrackedItem i) => i.RelativePath.Contains("a (local edit ");
        await WaitUntil(() => w.Engine.Snapshot.Uploads.Count == 0 && Item(w, "Media", "a.txt") is not null && w.Engine.Snapshot.Items.Any(Copy));
        // The copy holds the local edit, while the original path now holds the cloud version.
        Assert.Equal("local edit", File.ReadAllText(w.Full(w.Engine.Snapshot.Items.Single(Copy).RelativePath)));
        Assert.Equal(0, Open(path).Value);
        Assert.Equal("cloud v2", File.ReadAllText(path));
    }

    [Fact]
    public async Task FreeLocalSpaceKeepsPinnedQueuedAndEditedFiles()
    {
        var (w, media) = await ReadyAsync("Media");
        await using var _ = w;
        // All four files start as cloud files.
        string[] names = ["free.txt", "pinned.txt", "queued.txt", "edited.txt"];
        await CloudFilesAsync(w, media, names);
        foreach (var name in names) Assert.Equal(0, Open(w.Full("Media", name)).Value);
        Pin(w.Full("Media", "pinned.txt"));
        w.Engine.Paused = true;
        // queued.txt is edited while paused, so the scan done by the import can queue it.
        File.AppendAllText(w.Full("Media", "queued.txt"), " edit");
        // The import's scan queues the edit.
        await w.Engine.ImportAsync([Outside("new.txt")], media, null, default);
        Assert.NotNull(Row(w, "queued.txt"));
        // edited.txt is changed after the import's scan, so it differs from the cloud but has no
        // row.
        File.AppendAllText(w.Full("Media", "edited.txt"), " edit");

        // The result is (1, 3, 0): only free.txt is made online-only, and the three others stay
        // local, as the asserts below check.
        Assert.Equal((1, 3, 0), await w.Engine.FreeLocalSpaceAsync());

        // A freed file must be online-only and have no bytes allocated on disk.
        Assert.Equal((true, 0L), (LocalFiles.OnlineOnly(w.Full("Media", "free.txt")), LocalFiles.AllocatedBytes(w.Full("Media", "free.txt"))));
        // names[1..] is the pinned, the queued and the edited file.
        Assert.DoesNotContain(names[1..], n => LocalFiles.OnlineOnly(w.Full("Media", n)));
    }

    [Fact]
    public async Task ReconnectAfterWindowsDroppedTheRootOpensPlaceholdersAgain()
    {
        var (w, media) = await ReadyAsync("Media");
        await using var _ = w;
        await CloudFilesAsync(w, media, "a.txt");
        // The sync root is unregistered through Cloud Files directly, after which the placeholder
        // can no longer be opened.
        PInvoke.CfUnregisterSyncRoot(w.Root);
        Assert.True(Open(w.Full("Media", "a.txt")).Failed);

        // Reconnecting registers the root again, so the placeholder opens and reads back the cloud
        // content.
        await w.Engine.ReconnectAsync();

        Assert.Equal(0, Open(w.Full("Media", "a.txt")).Value);
        Assert.Equal("cloud a.txt", File.ReadAllText(w.Full("Media", "a.txt")));
    }

    [Fact]
    public async Task RefreshAllMetadataListsInFull()
    {
        var (w, media) = await ReadyAsync("Media");
        await using var _ = w;
        await CloudFilesAsync(w, media, "a.txt");
        // A stale saved listing that no delta corrects.
        await w.Engine.StopAsync();
        var state = WorkspaceState.Load(WorkspaceState.StatePath(w.Tenant));
        // Clearing the files of the Media snapshot leaves a saved listing without a.txt, and once
        // the engine starts on it the local file is removed.
        state.RemoteInventory!.Snapshots[media].Files.Clear();
        state.Save(WorkspaceState.StatePath(w.Tenant));
        await w.StartEngineAsync();
        await WaitUntil(() => !File.Exists(w.Full("Media", "a.txt")));

        // A full listing brings a.txt back, which no delta would do.
        await w.Engine.RefreshAllMetadataAsync();

        await WaitUntil(() => File.Exists(w.Full("Media", "a.txt")));
    }

    [Fact]
    public async Task ConnectionAvailableRequeuesRowsWaitingToRetry()
    {
        var (w, _) = await ReadyAsync("Media");
        await using var __ = w;
        var address = Environment.GetEnvironmentVariable("FLICK_BASE_URL");
        // A listener on port 0 gets a free port, and stopping it leaves nothing listening there,
        // so the engine's requests to that address fail.
        var nothing = new TcpListener(IPAddress.Loopback, 0);
        nothing.Start();
        Environment.SetEnvironmentVariable("FLICK_BASE_URL", $"http://127.0.0.1:{((IPEndPoint)nothing.LocalEndpoint).Port}");
        nothing.Stop();
        try
        {
            File.Copy(Outside("a.txt"), w.Full("Media", "a.txt"));
            // The original address is restored in the finally block whether or not the wait
            // succeeds.
            await WaitUntil(() => Row(w, "a.txt")?.Status == "Waiting to retry");
        }
        finally { Environment.SetEnvironmentVariable("FLICK_BASE_URL", address); }

        // With the address restored, the command puts the waiting row back in the queue at once.
        await w.Engine.ConnectionAvailableAsync();

        // Sooner than the 15 s back-off.
        await WaitUntil(() => Uploaded(w, "Media", "a.txt"), seconds: 10);
    }

    [Fact]
    public async Task RejectedTokenNeedsSignIn()
    {
        var (w, _) = await ReadyAsync("Media");
        await using var __ = w;
        // The sessions are deleted through the other device's client, and the engine's next
        // refresh is expected to end in "Sign-in needed".
        await (await w.OtherDeviceAsync()).RequestAsync<JsonElement>("DELETE", "/api/sessions", null);

        await w.Engine.RefreshAllMetadataAsync();

        await WaitUntil(() => w.Engine.Status == "Sign-in needed");
    }

    [Fact]
    public async Task LeftGroupTurnsItsRowsToAccessRemoved()
    {
        var (w, docs) = await ReadyAsync("Docs");
        await using var _ = w;
        w.Engine.Paused = true;
        await w.Engine.ImportAsync([Outside("a.txt")], docs, null, default);
        // The membership in Docs is removed on the server while the row is still held by the
        // pause.
        await (await w.OtherDeviceAsync()).RequestAsync<JsonElement>("DELETE", $"/api/groups/{docs}/membership", null);

        await w.Engine.RefreshAllMetadataAsync();
        // Unpausing only after the refresh lets the engine handle the row knowing the membership
        // is gone.
        w.Engine.Paused = false;

        await WaitUntil(() => Row(w, "a.txt")?.Status == "Access removed");
    }

    [Fact]
    public async Task CloudNameWindowsCannotUseNeedsAttentionWhileOthersSync()
    {
        var (w, media) = await ReadyAsync("Media");
        await using var _ = w;
        // The name contains ':', which Windows file names cannot contain.
        await Up.UploadAsync(await w.OtherDeviceAsync(), Outside("bad:name.txt"), media);

        // CloudFilesAsync waits until good.txt is tracked, so the other file is still synced while
        // the bad name is held back.
        await CloudFilesAsync(w, media, "good.txt");

        await WaitUntil(() => w.Engine.Status == "Needs attention");
        // The error starts with the count of cloud files it could not place, here 1.
        Assert.StartsWith("1 cloud files", w.Engine.Error);
        Assert.False(File.Exists(w.Full("Media", "bad:name.txt")));
    }

    [Fact]
    public async Task UnregisterRemovesTheRegistration()
    {
        var (w, _) = await ReadyAsync("Media");
        await using var __ = w;
        // Before unregistering, the registered path for the tenant is the workspace root.
        Assert.Equal(w.Root, SyncRootRegistrar.GetRegisteredPath(w.Tenant));

        w.Engine.Unregister();

        Assert.Null(SyncRootRegistrar.GetRegisteredPath(w.Tenant));
    }

    [Fact]
    public async Task LocalStorageSummaryCountsDownloadedAndOnlineFilesAndBytesOnDisk()
    {
        var (w, media) = await ReadyAsync("Media");
        await using var _ = w;
        await CloudFilesAsync(w, media, "a.txt", "b.txt");
        Assert.Equal(0, Open(w.Full("Media", "a.txt")).Value);

        // Only a.txt was opened, so the expected bytes are its 11 bytes, with the two counts after
        // them at 1 each.
        Assert.Equal(new LocalStorageSummary("cloud a.txt".Length, 1, 1, 0), LocalStorageSummary.Read(w.Root, w.Engine.Snapshot));
    }
}
