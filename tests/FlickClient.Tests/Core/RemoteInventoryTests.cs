/*
 * RemoteInventory.RefreshAsync with delegates in place of the service: deltas applied to earlier
 * snapshots, new and dirty groups listed in full, and a full listing when forced or when the cursor
 * is refused.
 */
using System.Net;
using FlickClient.Core.Api;
using FlickClient.Core.Api.Models;
using FlickClient.Core.Sync;

namespace FlickClient.Tests.Core;

/// <summary>
/// RefreshAsync takes the previous inventory, a group lister, a per-group full lister and a delta
/// reader that is given a cursor.
/// </summary>
public class RemoteInventoryTests
{
    /// <summary>
    /// The previous inventory knows only the first two groups, so g3 is new.
    /// </summary>
    private static readonly List<Group> Groups = [new("g1", "One"), new("g2", "Two"), new("g3", "Three")];

    private static FlickFile File(string id, string name, string groupId) => new(id, name, "text/plain", 1, "DOCUMENT", "READY", GroupId: groupId);

    /// <summary>
    /// A page holds the changes, the next cursor, whether more pages follow, and the files keyed by
    /// id.
    /// </summary>
    private static DeltaSyncResponse Page(string cursor, bool hasMore, FlickFile[] files, params ChangeLogEntry[] changes) =>
        new([.. changes], cursor, hasMore, new(files.ToDictionary(f => f.Id), []));

    private static ChangeLogEntry Change(string id, string action) => new(id, "file", id, action);

    /// <summary>
    /// Previous state: cursor c1, g2 marked dirty, g1 holding folder Docs and files f1 and f2, g2
    /// holding one stale file.
    /// </summary>
    private static RemoteInventory Previous() => new()
    {
        Groups = Groups[..2], Cursor = "c1", DirtyGroups = ["g2"],
        Snapshots =
        {
            ["g1"] = new(Groups[0], [new Folder("d1", "Docs", null, "g1")], [File("f1", "old.txt", "g1"), File("f2", "gone.txt", "g1")]),
            ["g2"] = new(Groups[1], [], [File("stale", "stale.txt", "g2")]),
        },
    };

    /// <summary>
    /// A full listing returns cursor full-&lt;group&gt; and one file named in-&lt;group&gt;.
    /// </summary>
    private static Task<DeltaSyncResponse> Listing(string groupId) =>
        Task.FromResult(Page("full-" + groupId, false, [File("in-" + groupId, "listed.txt", groupId)]));

    [Fact]
    public async Task AppliesDeltasToKeptGroupsAndListsNewAndDirtyGroups()
    {
        var previous = Previous();
        var cursors = new List<string>();
        var listed = new List<string>();
        var inventory = await RemoteInventory.RefreshAsync(previous, () => Task.FromResult(Groups),
            id => { listed.Add(id); return Listing(id); },
            cursor =>
            {
                cursors.Add(cursor);
                // From c1 the page renames f1, deletes f2 and says more follows. From c2 the last
                // page, with cursor c3, creates f3 in g1 and f4 in g2.
                return Task.FromResult(cursor == "c1"
                    ? Page("c2", true, [File("f1", "new.txt", "g1")], Change("f1", "rename"), Change("f2", "delete"))
                    : Page("c3", false, [File("f3", "added.txt", "g1"), File("f4", "other.txt", "g2")], Change("f3", "create"), Change("f4", "create")));
            }, CancellationToken.None);

        // Delta pages are read in turn until hasMore is false.
        Assert.Equal(["c1", "c2"], cursors);
        // Only g2 (dirty) and g3 (new) are listed in full; g1 keeps its snapshot with the deltas
        // applied.
        Assert.Equal(["g2", "g3"], listed);
        Assert.Equal("c3", inventory.Cursor);
        Assert.Equal(["new.txt", "added.txt"], inventory.Snapshots["g1"].Files.Select(f => f.OriginalName));
        Assert.Equal("Docs", inventory.Snapshots["g1"].Folders.Single().Name);
        // g2 holds only the listing's file, so the delta-created f4 and the stale file are both
        // absent.
        Assert.Equal(["in-g2"], inventory.Snapshots["g2"].Files.Select(f => f.Id));
        Assert.Equal(["in-g3"], inventory.Snapshots["g3"].Files.Select(f => f.Id));
        // Listing a dirty group in full clears its mark.
        Assert.Empty(inventory.DirtyGroups);
        // The previous inventory is left as it was.
        Assert.Equal(["old.txt", "gone.txt"], previous.Snapshots["g1"].Files.Select(f => f.OriginalName));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ListsEveryGroupInFullWhenForcedOrWhenTheCursorIsRefused(bool force)
    {
        var deltas = 0;
        var inventory = await RemoteInventory.RefreshAsync(Previous(), () => Task.FromResult(Groups[..2]), Listing,
            _ => { deltas++; throw new FlickApiException(HttpStatusCode.Gone, "The sync cursor is unknown."); },
            CancellationToken.None, forceFull: force);

        // When forced, the delta reader is never called; otherwise its single Gone refusal makes
        // the refresh list every group in full.
        Assert.Equal(force ? 0 : 1, deltas);
        // The cursor then comes from the first group's listing.
        Assert.Equal("full-g1", inventory.Cursor);
        Assert.Equal(["in-g1"], inventory.Snapshots["g1"].Files.Select(f => f.Id));
        // g1's Docs folder is dropped because its snapshot is rebuilt from the listing alone.
        Assert.Empty(inventory.Snapshots["g1"].Folders);
        // Only the groups the lister returns keep snapshots.
        Assert.Equal(["g1", "g2"], inventory.Snapshots.Keys);
    }
}
