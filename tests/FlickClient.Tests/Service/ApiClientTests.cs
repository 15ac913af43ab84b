/*
 * Calls the service stand-in through FlickApiClient and RemoteInventory: workspace details,
 * groups, folder creation, full and delta listings, errors, and an inventory kept up to date with
 * another device's changes.
 */
using System.Net;
using System.Text.Json;
using FlickClient.Core.Api;
using FlickClient.Core.Api.Models;
using FlickClient.Core.Sync;

namespace FlickClient.Tests.Service;

public class ApiClientTests
{
    [Fact]
    public async Task ClientReadsTheWorkspaceAndListsChanges()
    {
        var tenant = TestHome.NewTenant();
        // The groups are created in the order given, which ListGroupsAsync is expected to keep.
        await using var service = await FlickService.StartAsync(tenant, "--group", "Media", "--group", "Docs");
        var api = await service.SignInAsync();

        var groups = await api.ListGroupsAsync();
        Assert.Equal(["Media", "Docs"], groups.Select(g => g.Name));
        Assert.Equal(tenant, (await api.FetchCurrentWorkspaceAsync()).Slug);
        // This listing of Media is taken before any folder exists, and its Cursor is the starting
        // point of the delta below.
        var listing = await api.FullSyncAsync(groups[0].Id);
        var folder = await api.CreateFolderAsync("Shoots", groups[0].Id, null, "request-1");
        // Repeating the request id "request-1" returns an equal folder instead of a second one.
        // The single folder in the last listing confirms it.
        Assert.Equal(folder, await api.CreateFolderAsync("Shoots", groups[0].Id, null, "request-1"));

        // With no group id and the earlier cursor, the delta holds exactly one change, the
        // folder's creation, and carries the folder itself.
        var delta = await api.DeltaSyncAsync(null, listing.Cursor);
        Assert.Equal(("create", folder.Id), (Assert.Single(delta.Changes).Action, delta.Changes[0].ItemId));
        Assert.Equal(folder, delta.Items.Folders[folder.Id]);
        Assert.Equal([folder], (await api.FullSyncAsync(groups[0].Id)).Items.Folders.Values);
    }

    [Fact]
    public async Task ServiceErrorBecomesFlickApiException()
    {
        var tenant = TestHome.NewTenant();
        await using var service = await FlickService.StartAsync(tenant, "--group", "Media");
        var api = await service.SignInAsync();

        // An unknown group id gives 404, and the service's message becomes the exception's
        // Message.
        var error = await Assert.ThrowsAsync<FlickApiException>(() => api.CreateFolderAsync("Shoots", "no-such-group", null, "request-1"));
        Assert.Equal((HttpStatusCode.NotFound, "Group not found."), (error.StatusCode, error.Message));
    }

    [Fact]
    public async Task InventoryFollowsAnotherDeviceAndListsInFullOnAnUnknownCursor()
    {
        var tenant = TestHome.NewTenant();
        await using var service = await FlickService.StartAsync(tenant, "--group", "Media");
        var api = await service.SignInAsync();
        // A second sign-in gives a separate client, used to make changes as another device.
        var other = await service.SignInAsync();
        var media = (await api.ListGroupsAsync())[0].Id;
        var a = await api.CreateFolderAsync("A", media, null, "a");
        var b = await api.CreateFolderAsync("B", media, null, "b");
        var c = await api.CreateFolderAsync("C", media, a.Id, "c");
        // x.txt is uploaded into A and then fetched, because its UpdatedAt is needed for the
        // delete below.
        var file = await api.FetchFileAsync(await UploaderTests.UploadAsync(api, UploaderTests.Write("x.txt", "x"u8.ToArray()), media, a.Id));
        var listings = 0;
        // Counting full listings tells a refresh served by a delta apart from one that listed
        // everything.
        Task<DeltaSyncResponse> FullSync(string groupId) { listings++; return api.FullSyncAsync(groupId); }
        // Folders at the top of the group have an empty parent, so they read "A in ".
        static string[] Names(RemoteInventory inventory, string group) =>
        [
            .. inventory.Snapshots[group].Folders.Select(f => $"{f.Name} in {f.ParentId}"),
            .. inventory.Snapshots[group].Files.Select(f => $"{f.OriginalName} in {f.FolderId}"),
        ];

        // With no earlier inventory, RefreshAsync lists the group in full, so listings becomes 1.
        var full = await RemoteInventory.RefreshAsync(null, api.ListGroupsAsync, FullSync, cursor => api.DeltaSyncAsync(null, cursor), default);
        Assert.Equal(["A in ", "B in ", $"C in {a.Id}", $"x.txt in {a.Id}"], Names(full, media).Order());

        // Each change sends baseUpdatedAt, the state it was made against, taken from the objects
        // created above.
        await other.RequestAsync<JsonElement>("PATCH", $"/api/folders/{a.Id}", new { name = "A2", baseUpdatedAt = a.UpdatedAt });
        await other.RequestAsync<JsonElement>("PATCH", $"/api/folders/{c.Id}", new { parentId = b.Id, baseUpdatedAt = c.UpdatedAt });
        // UpdatedAt is escaped because it goes into the query string.
        await other.RequestAsync<JsonElement>("DELETE", $"/api/files/{file.Id}?baseUpdatedAt={Uri.EscapeDataString(file.UpdatedAt)}&baseVersion=1", null);
        var delta = await RemoteInventory.RefreshAsync(full, api.ListGroupsAsync, FullSync, cursor => api.DeltaSyncAsync(null, cursor), default);
        Assert.Equal(["A2 in ", "B in ", $"C in {b.Id}"], Names(delta, media).Order());
        // The rename, move and delete arrived with listings still at 1, so this refresh came from
        // the delta.
        Assert.Equal(1, listings);

        // Prefixing "unknown" gives a cursor the service does not know. RefreshAsync then lists in
        // full, so listings becomes 2, and it gets the same names as before.
        var fallback = await RemoteInventory.RefreshAsync(delta, api.ListGroupsAsync, FullSync, cursor => api.DeltaSyncAsync(null, "unknown" + cursor), default);
        Assert.Equal(Names(delta, media).Order(), Names(fallback, media).Order());
        Assert.Equal(2, listings);
    }
}
