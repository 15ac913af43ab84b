/*
 * The activity log: entries persisted newest first, blocked entries resolved and stopped entries
 * cleared per workspace.
 */
using FlickClient.Core.Sync;

namespace FlickClient.Tests.Core;

public class SyncActivityLogTests
{
    /// <summary>
    /// Each call names a file under TestHome.Root with a new GUID in "N" form, so each test gets
    /// its own log and never reads another test's entries.
    /// </summary>
    private static string NewPath() => Path.Combine(TestHome.Root, "activity-" + Guid.NewGuid().ToString("N") + ".json");

    [Fact]
    public void PersistsEntriesNewestFirst()
    {
        var path = NewPath();
        var log = new SyncActivityLog(path);
        var notified = 0;
        // The counter ends at 2, one per Log call, which matches Revision: each entry raises
        // EntriesChanged once and moves Revision up by one.
        log.EntriesChanged += () => notified++;
        log.Log("uploaded", "a.txt", "file", "Completed", "t1", "f1");
        // This entry passes a null detail and leaves out the item id.
        log.Log("deleted", "B", "folder", null, "t1");

        // The entries are read through a second instance on the same path, so they come from the
        // file and not from the first instance's memory.
        var entries = new SyncActivityLog(path).GetEntries();
        // "B" was logged second but comes first, because entries are kept newest first.
        Assert.Equal(["B", "a.txt"], entries.Select(e => e.ItemName));
        Assert.Equal(("uploaded", "file", "Completed", "t1", "f1"), (entries[1].Action, entries[1].Kind, entries[1].Detail, entries[1].Tenant, entries[1].ItemId));
        Assert.Equal(DateTimeKind.Utc, entries[1].Timestamp.Kind);
        Assert.Equal("Just now", entries[1].TimeAgo);
        Assert.Equal((2, 2L), (notified, log.Revision));
    }

    [Fact]
    public void ResolvesBlockedAndClearsStoppedEntriesOfOneWorkspace()
    {
        var path = NewPath();
        var log = new SyncActivityLog(path);
        log.Log("blocked", "a.txt", "file", "Locked", "t1");
        log.Log("blocked", "a.txt", "file", "Locked", "t2");
        log.Log("blocked", "b.txt", "file", "Locked", "t1");
        log.Log("skipped", "c.txt", "file", null, "t1");
        log.Log("skipped", "c.txt", "file", null, "t2");

        // Only the t1 entry for a.txt becomes "resolved". The t2 entry with the same name stays
        // blocked, as the expected list shows.
        log.ResolveBlocked("a.txt", "t1");
        var revision = log.Revision;
        // A second resolve finds no blocked t1 entry for a.txt, and the unchanged Revision shows
        // that a call with nothing to do counts as no change.
        log.ResolveBlocked("a.txt", "t1");
        Assert.Equal(revision, log.Revision);
        // The count is 1 because only t1's "skipped" entry goes. t1's blocked b.txt and t2's
        // skipped c.txt stay.
        Assert.Equal(1, log.ClearStoppedEntries("t1"));

        // "t1 resolved a.txt" is last, in the place of the first blocked entry. Resolving rewrites
        // that entry where it stands rather than logging a new one at the top.
        Assert.Equal(
            ["t2 skipped c.txt", "t1 blocked b.txt", "t2 blocked a.txt", "t1 resolved a.txt"],
            new SyncActivityLog(path).GetEntries().Select(e => $"{e.Tenant} {e.Action} {e.ItemName}"));
    }
}
