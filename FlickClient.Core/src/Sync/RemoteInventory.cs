/*
 * Keeps the last listing of the workspace's groups, each group's folders and files, and the cursor
 * the next delta continues from. RefreshAsync lists a group in full when forced, when the group is
 * new or marked dirty, or when the service refuses the cursor; every other group's snapshot is
 * brought up to date by applying the delta's changes. It returns a new inventory and leaves the
 * previous one as it was, so a caller can keep it until the new one is saved.
 */
using System.Net;
using FlickClient.Core.Api;
using FlickClient.Core.Api.Models;

namespace FlickClient.Core.Sync;

public sealed class RemoteInventory
{
    public List<Group> Groups { get; set; } = [];
    /// <summary>Group id to that group's listing.</summary>
    public Dictionary<string, GroupSnapshot> Snapshots { get; set; } = new();
    /// <summary>Groups this client changed since their listing; the next refresh lists them in full.</summary>
    public HashSet<string> DirtyGroups { get; set; } = [];
    public string? Cursor { get; set; }

    public static async Task<RemoteInventory> RefreshAsync(
        RemoteInventory? previous,
        Func<Task<List<Group>>> listGroups,
        Func<string, Task<DeltaSyncResponse>> fullSync,
        Func<string, Task<DeltaSyncResponse>> delta,
        CancellationToken ct,
        bool forceFull = false)
    {
        var inventory = new RemoteInventory { Groups = await listGroups() };
        var pages = new List<DeltaSyncResponse>();
        string? cursor = null;
        if (!forceFull && previous?.Cursor is not null)
        {
            try
            {
                cursor = previous.Cursor;
                do
                {
                    ct.ThrowIfCancellationRequested();
                    pages.Add(await delta(cursor));
                    cursor = pages[^1].Cursor;
                } while (pages[^1].HasMore);
            }
            catch (FlickApiException ex) when (ex.StatusCode == HttpStatusCode.Gone) { cursor = null; }
        }
        if (cursor is not null)
        {
            // Copies, so the changes below never reach the previous inventory.
            foreach (var group in inventory.Groups)
                if (previous!.Snapshots.TryGetValue(group.Id, out var old) && !previous.DirtyGroups.Contains(group.Id))
                    inventory.Snapshots[group.Id] = new(group, [.. old.Folders], [.. old.Files]);
            foreach (var page in pages) Apply(page, inventory.Snapshots);
        }
        foreach (var group in inventory.Groups.Where(g => !inventory.Snapshots.ContainsKey(g.Id)))
        {
            ct.ThrowIfCancellationRequested();
            var listing = await fullSync(group.Id);
            // The earliest cursor is kept: replaying a change that a later listing already holds
            // does no harm, while skipping one would.
            cursor ??= listing.Cursor;
            inventory.Snapshots[group.Id] = new(group, [.. listing.Items.Folders.Values], [.. listing.Items.Files.Values]);
        }
        inventory.Cursor = cursor;
        return inventory;
    }

    /// <summary>
    /// Each changed item leaves every snapshot and, while it still exists, goes into the snapshot of
    /// the group its current record names; changes to groups listed in full are skipped here.
    /// </summary>
    private static void Apply(DeltaSyncResponse page, Dictionary<string, GroupSnapshot> snapshots)
    {
        foreach (var change in page.Changes)
        {
            if (change.ItemType == "folder")
            {
                foreach (var snapshot in snapshots.Values) snapshot.Folders.RemoveAll(f => f.Id == change.ItemId);
                if (page.Items.Folders.TryGetValue(change.ItemId, out var folder) && snapshots.TryGetValue(folder.GroupId, out var target))
                    target.Folders.Add(folder);
            }
            else
            {
                foreach (var snapshot in snapshots.Values) snapshot.Files.RemoveAll(f => f.Id == change.ItemId);
                if (page.Items.Files.TryGetValue(change.ItemId, out var file) && snapshots.TryGetValue(file.GroupId, out var target))
                    target.Files.Add(file);
            }
        }
    }
}

public sealed record GroupSnapshot(Group Group, List<Folder> Folders, List<FlickFile> Files);
