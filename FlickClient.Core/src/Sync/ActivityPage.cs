/*
 * Splits a list into fixed-size pages and reports one-based first and last positions for the
 * chosen page.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FlickClient.Core.Sync;

public sealed record ActivityPage<T>(
    IReadOnlyList<T> Items,
    int Index,
    int Pages,
    int Total,
    int First,
    int Last
)
{
    public const int Size = 20;

    public static ActivityPage<T> From(IReadOnlyList<T> items, int requested)
    {
        var pages = Math.Max(1, (items.Count + Size - 1) / Size);
        // With 45 items, a request for page 9 clamps to index 2, giving offset 40, five items,
        // First 41 and Last 45; an empty list yields one page with First and Last both 0.
        var index = Math.Clamp(requested, 0, pages - 1);
        var offset = index * Size;
        var page = items.Skip(offset).Take(Size).ToArray();
        return new(page, index, pages, items.Count, items.Count == 0 ? 0 : offset + 1, offset + page.Length);
    }
}
