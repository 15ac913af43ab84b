/*
 * Keeps the activity history that the dashboard lists: what sync did to which file or folder, in
 * which workspace and when, newest first, persisted as one JSON file. Every change raises Revision,
 * rewrites the file and then raises EntriesChanged. Blocked entries turn into resolved ones once
 * their cause is gone, and the user can clear a workspace's stopped (skipped) entries.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FlickClient.Core.Sync;

public sealed class SyncActivityLog
{
    private readonly string _path;
    private readonly object _gate = new();
    private readonly List<SyncActivityEntry> _entries;

    /// <summary>Changes on every change to the entries.</summary>
    public long Revision { get; private set; }
    public event Action? EntriesChanged;

    public SyncActivityLog(string path)
    {
        _path = path;
        // A damaged file starts an empty history rather than stopping the client.
        try { _entries = File.Exists(path) ? JsonSerializer.Deserialize<List<SyncActivityEntry>>(File.ReadAllText(path)) ?? [] : []; }
        catch (JsonException) { _entries = []; }
    }

    /// <summary>Action is such as uploaded, downloaded, moved, deleted, error, blocked or skipped; kind is file or folder.</summary>
    public void Log(string action, string itemName, string kind, string? detail, string tenant, string? itemId = null) =>
        Change(() =>
        {
            _entries.Insert(0, new(Guid.NewGuid().ToString(), DateTime.UtcNow, action, itemName, kind, detail, tenant, itemId));
            return 1;
        });

    public IReadOnlyList<SyncActivityEntry> GetEntries()
    {
        lock (_gate) return _entries.ToArray();
    }

    /// <summary>Turns the workspace's blocked entries for that name into resolved ones.</summary>
    public void ResolveBlocked(string itemName, string tenant) => Change(() =>
    {
        var resolved = 0;
        for (var i = 0; i < _entries.Count; i++)
            if (_entries[i] is { Action: "blocked" } entry && entry.ItemName == itemName && entry.Tenant == tenant)
            { _entries[i] = entry with { Action = "resolved" }; resolved++; }
        return resolved;
    });

    /// <summary>Removes the workspace's skipped entries and returns how many there were.</summary>
    public int ClearStoppedEntries(string tenant) =>
        Change(() => _entries.RemoveAll(entry => entry.Action == "skipped" && entry.Tenant == tenant));

    /// <summary>Runs the edit under the lock; when it changed any entry, saves and notifies.</summary>
    private int Change(Func<int> edit)
    {
        int changed;
        lock (_gate)
        {
            changed = edit();
            if (changed == 0) return 0;
            Revision++;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_entries));
        }
        EntriesChanged?.Invoke();
        return changed;
    }
}

/// <summary>One activity entry; Timestamp is UTC and Kind is file or folder.</summary>
public sealed record SyncActivityEntry(
    string Id,
    DateTime Timestamp,
    string Action,
    string ItemName,
    string Kind,
    string? Detail,
    string Tenant,
    string? ItemId)
{
    /// <summary>The entry's age in words, such as "Just now", "5 min ago", "3 h ago" or "2 d ago".</summary>
    [JsonIgnore]
    public string TimeAgo
    {
        get
        {
            var age = DateTime.UtcNow - Timestamp;
            return age.TotalMinutes < 1 ? "Just now"
                : age.TotalHours < 1 ? $"{(int)age.TotalMinutes} min ago"
                : age.TotalDays < 1 ? $"{(int)age.TotalHours} h ago"
                : $"{(int)age.TotalDays} d ago";
        }
    }
}
