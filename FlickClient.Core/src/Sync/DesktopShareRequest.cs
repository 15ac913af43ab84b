/*
 * Validates a selection of tracked items and turns it into a share request with a title and a
 * typed item list. Sharing options take the record's defaults, and the response record carries the
 * new share's id and URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace FlickClient.Core.Sync;

/// <summary>Build a shareable root from validated synced items.</summary>
public sealed record DesktopShareRequest(
    string Title,
    IReadOnlyList<DesktopShareItem> Items,
    string ShareType = "PUBLIC",
    bool AllowDownloads = true,
    bool AllowComments = false,
    bool AllowFavorites = true)
{
    public static DesktopShareRequest For(IReadOnlyList<TrackedItem> selection)
    {
        // The count is checked before duplicates are removed, so 60 entries with 40 distinct ids
        // still throw.
        if (selection.Count is < 1 or > 50)
            throw new IOException("Select between 1 and 50 synced files or folders.");

        var items = selection.DistinctBy(item => item.Id).ToArray();
        if (items.Any(item => string.IsNullOrEmpty(item.Id))
            || items.Select(item => item.GroupId).Distinct().Count() != 1)
            throw new IOException("Select synced files and folders from one group.");

        var name = Path.GetFileName(items[0].RelativePath);
        // For three items whose first path ends in a.txt, the title is "a.txt and 2 more", which
        // is then cut to at most 200 characters.
        var title = items.Length == 1
            ? name
            : $"{name} and {items.Length - 1} more";
        return new(
            title[..Math.Min(title.Length, 200)],
            items.Select(item => new DesktopShareItem(
                item.Id,
                item.IsFolder ? "folder" : "file")).ToArray()
        );
    }
}

public sealed record DesktopShareItem(string Id, string Type);

public sealed record DesktopShareResponse(string Id, string ShareUrl);
