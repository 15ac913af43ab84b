/*
 * Workspace state through WorkspaceStateStore: seeding from the checkpoint, row-level saves, reloads
 * and refused duplicates; and the path rules SafeName and WithinRoot.
 */
using System.Text.Json;
using FlickClient.Core.Sync;

namespace FlickClient.Tests.Core;

public class WorkspaceStateTests
{
    /// <summary>
    /// Each item is in group "g" at G/&lt;id&gt;.txt, built with the platform's separator, with
    /// size 1, so tests only vary the id or change the size afterwards.
    /// </summary>
    private static TrackedItem Item(string id) => new() { Id = id, GroupId = "g", RelativePath = Path.Combine("G", id + ".txt"), SizeBytes = 1 };

    [Fact]
    public void LoadSeedsFromTheCheckpointAndReloadsTheSameState()
    {
        // A new tenant gives a state path with nothing saved yet.
        var path = WorkspaceState.StatePath(TestHome.NewTenant());
        var seeded = new WorkspaceState
        {
            WorkspaceName = "Studio", RootPath = "/sync", IgnoredPaths = ["G/old"], Items = [Item("a")],
            Uploads = [new PendingUpload { RelativePath = "G/b.txt", GroupId = "g", Parts = [new(1, "e1")] }],
            Traffic = { ["2025-01-02"] = new DailyTraffic { Uploaded = 5, UploadedFiles = 1 } },
            RemoteInventory = new RemoteInventory { Cursor = "c1", DirtyGroups = ["g"] },
        };
        // Only the checkpoint is written here. Load then seeds from it, and comparing the two JSON
        // serializations checks every public property, nested lists and the traffic dictionary
        // included.
        seeded.SaveCheckpoint(path);
        Assert.Equal(JsonSerializer.Serialize(seeded), JsonSerializer.Serialize(WorkspaceState.Load(path)));

        // Once the rows exist, the checkpoint is no longer read.
        new WorkspaceState { WorkspaceName = "Other" }.SaveCheckpoint(path);
        // The second checkpoint names "Other", yet the seeded state comes back. The earlier Load
        // wrote the rows that are read now.
        Assert.Equal(JsonSerializer.Serialize(seeded), JsonSerializer.Serialize(WorkspaceState.Load(path)));
    }

    [Fact]
    public void SaveWritesOnlyChangedRowsAndDeletesVanishedOnes()
    {
        var path = WorkspaceState.StatePath(TestHome.NewTenant());
        // The store is disposed at the end of this block, before WorkspaceState.Load opens the
        // same path again.
        using (var store = new WorkspaceStateStore(path))
        {
            var state = store.Load();
            state.Items = [Item("a"), Item("b"), Item("c")];
            // Three new items give three written rows.
            store.Save(state);
            Assert.Equal(3, store.LastChangedRows);
            // Saving the same state again writes nothing.
            store.Save(state);
            Assert.Equal(0, store.LastChangedRows);

            state.Items[0].SizeBytes = 9;
            state.Items.RemoveAt(2);
            // The two rows are a's changed size and c's deletion.
            var returned = store.Save(state);
            Assert.Equal(2, store.LastChangedRows);

            // An item of the returned state, edited in place, is saved again.
            returned.Items.Single(i => i.Id == "b").SizeBytes = 7;
            store.Save(returned);
            // Only b's row differs, so the count is 1 even though the edit was made on the
            // returned state.
            Assert.Equal(1, store.LastChangedRows);
        }
        var reloaded = WorkspaceState.Load(path);
        // Order() is used because the order of reloaded items is not part of what is checked.
        Assert.Equal(["a", "b"], reloaded.Items.Select(i => i.Id).Order());
        Assert.Equal([9L, 7L], reloaded.Items.OrderBy(i => i.Id).Select(i => i.SizeBytes));

        // Saving through the state writes the checkpoint that agrees with the rows.
        reloaded.Items.RemoveAll(i => i.Id == "b");
        reloaded.Save(path);
        Assert.Equal(["a"], WorkspaceState.Load(path).Items.Select(i => i.Id));
        // LoadCheckpoint reads the checkpoint alone, so this shows that b's removal reached both
        // the rows and the checkpoint.
        Assert.Equal(["a"], WorkspaceState.LoadCheckpoint(path).Items.Select(i => i.Id));
    }

    [Fact]
    public void DuplicateItemIdIsRefusedAndNothingIsWritten()
    {
        var path = WorkspaceState.StatePath(TestHome.NewTenant());
        // The second "a" makes Save throw, and the empty Load below shows that not even the first
        // "a" was kept.
        Assert.Throws<IOException>(() => new WorkspaceState { Items = [Item("a"), Item("a")] }.Save(path));
        Assert.Empty(WorkspaceState.Load(path).Items);
    }

    /// <summary>
    /// The refused cases cover an empty name, ':' and '?', a control character, a trailing dot or
    /// space, and reserved device names. "com1.tar.gz" is refused despite its lowercase form and
    /// its extensions. Non-ASCII text and spaces inside a name are kept.
    /// </summary>
    [Theory]
    [InlineData("Report 2025.pdf", true)]
    [InlineData("Café – notes", true)]
    [InlineData("", false)]
    [InlineData("a:b", false)]
    [InlineData("what?", false)]
    [InlineData("tab\tname", false)]
    [InlineData("ends.", false)]
    [InlineData("ends ", false)]
    [InlineData("CON", false)]
    [InlineData("com1.tar.gz", false)]
    public void SafeNameKeepsUsableNamesAndRefusesTheRest(string name, bool usable)
    {
        if (usable) Assert.Equal(name, WorkspaceState.SafeName(name));
        else Assert.Throws<WindowsNameException>(() => WorkspaceState.SafeName(name));
    }

    /// <summary>
    /// "." resolves to the root itself and is allowed. "../root-old/x" lands in a sibling whose
    /// name begins with the root's name, so a plain string-prefix test would wrongly let it in.
    /// Path.Combine with a rooted second part returns that part, so "/etc/passwd" points outside.
    /// </summary>
    [Theory]
    [InlineData("G/a.txt", true)]
    [InlineData(".", true)]
    [InlineData("../x", false)]
    [InlineData("G/../../x", false)]
    [InlineData("../root-old/x", false)]
    [InlineData("/etc/passwd", false)]
    public void WithinRootKeepsPathsInsideTheRoot(string relative, bool inside)
    {
        var root = Path.Combine(TestHome.Root, "root");
        // The slashes become the platform's separator so the same data holds on Windows and
        // elsewhere.
        relative = relative.Replace('/', Path.DirectorySeparatorChar);
        // An accepted path comes back as the full, normalized path under the root.
        if (inside) Assert.Equal(Path.GetFullPath(Path.Combine(root, relative)), WorkspaceState.WithinRoot(root, relative));
        else Assert.Throws<IOException>(() => WorkspaceState.WithinRoot(root, relative));
    }
}
