/*
 * The item cache: groups, folders and files saved, and a file's or folder's local path resolved
 * from them, or null when a parent is missing or a name is unsafe.
 */
using FlickClient.Core.Api.Models;
using FlickClient.Core.Cache;

namespace FlickClient.Tests.Core;

public class ItemCacheTests
{
    private static FlickFile File(string id, string name, string? folderId) =>
        new(id, name, "video/mp4", 10, "VIDEO", "READY", FolderId: folderId, GroupId: "g");

    private static ItemCache Cache()
    {
        var cache = new ItemCache(TestHome.NewTenant());
        cache.SaveGroups([new Group("g", "Media")]);
        cache.SaveFolders([new Folder("a", "A", null, "g"), new Folder("b", "B", "a", "g"), new Folder("bad", "..", "a", "g")]);
        return cache;
    }

    [Fact]
    public void ResolvesPathsUnderTheGroupFolder()
    {
        using var cache = Cache();
        cache.SaveFiles([File("nested", "clip.mp4", "b"), File("top", "notes.txt", null)]);

        Assert.Equal(Path.Combine("Media", "A", "B"), cache.ResolveFolderPath("b"));
        Assert.Equal(Path.Combine("Media", "A", "B", "clip.mp4"), cache.ResolveFilePath("nested"));
        Assert.Equal(Path.Combine("Media", "notes.txt"), cache.ResolveFilePath("top"));
    }

    [Theory]
    [InlineData("missing", "clip.mp4")]
    [InlineData("bad", "clip.mp4")]
    [InlineData("b", "x/y.mp4")]
    [InlineData("b", "..")]
    public void MissingParentOrUnsafeNameGivesNull(string folderId, string name)
    {
        using var cache = Cache();
        cache.SaveFile(File("f", name, folderId));
        Assert.Null(cache.ResolveFilePath("f"));
    }
}
