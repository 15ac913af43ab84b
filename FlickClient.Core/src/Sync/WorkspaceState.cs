/*
 * Holds everything a workspace's sync engine keeps between runs: its settings and flags, the
 * tracked cloud items, the upload queue, the cached remote inventory and the traffic counters. The
 * whole state is also written as one JSON checkpoint file, which WorkspaceStateStore seeds from
 * when its database is empty; Load and Save go through the store so its rows and the checkpoint
 * agree. WithinRoot and SafeName keep every local path inside the sync root and every server name
 * exactly as the server wrote it.
 */
using System.Text.Json;
using FlickClient.Core.Config;

namespace FlickClient.Core.Sync;

public sealed class WorkspaceState
{
    public string? WorkspaceName { get; set; }
    public bool Bootstrapped { get; set; }
    public bool Paused { get; set; }
    public bool RebuildMissingPlaceholders { get; set; }
    public string RootPath { get; set; } = "";
    /// <summary>Relative folder path to the clientRequestId its creation on the server uses.</summary>
    public Dictionary<string, string> FolderRequests { get; set; } = new();
    public List<ImportLease> ImportLeases { get; set; } = [];
    /// <summary>Relative paths whose subtrees sync leaves alone.</summary>
    public List<string> IgnoredPaths { get; set; } = [];
    public long UploadedBytes { get; set; }
    public long DownloadedBytes { get; set; }
    /// <summary>Keyed by UTC day, as yyyy-MM-dd.</summary>
    public Dictionary<string, DailyTraffic> Traffic { get; set; } = new();
    public List<TrackedItem> Items { get; set; } = [];
    public List<PendingUpload> Uploads { get; set; } = [];
    public RemoteInventory? RemoteInventory { get; set; }

    /// <summary>Removes the stopped (cancelled) upload rows and returns how many there were.</summary>
    public int ClearStoppedUploads() => Uploads.RemoveAll(upload => upload.Cancelled);

    public static string StatePath(string tenant) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Flick", "workspaces", FlickConstants.ValidateTenant(tenant), "state.json");

    /// <summary>A missing checkpoint gives a new, empty state.</summary>
    public static WorkspaceState LoadCheckpoint(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<WorkspaceState>(File.ReadAllText(path))! : new();

    /// <summary>Written to a temporary file first and then moved over the checkpoint.</summary>
    public void SaveCheckpoint(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this));
        File.Move(temporary, path, overwrite: true);
    }

    public static WorkspaceState Load(string path)
    {
        using var store = new WorkspaceStateStore(path);
        return store.Load();
    }

    public void Save(string path)
    {
        using var store = new WorkspaceStateStore(path);
        // Loading first gives the store the rows to diff against, so rows this state no longer
        // holds are deleted.
        store.Load();
        store.Save(this);
        store.Checkpoint(this);
    }

    /// <summary>
    /// The full path of a path relative to the root; a path that would leave the root, such as
    /// ..\x or a rooted path, throws IOException.
    /// </summary>
    public static string WithinRoot(string root, string relative)
    {
        var top = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var full = Path.GetFullPath(Path.Combine(top, relative));
        if (!full.Equals(top, StringComparison.OrdinalIgnoreCase)
            && !full.StartsWith(top + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException($"\"{relative}\" is outside the sync folder.");
        return full;
    }

    private static readonly HashSet<string> ReservedNames = new(
        ["CON", "PRN", "AUX", "NUL", .. Enumerable.Range(1, 9).SelectMany(n => new[] { $"COM{n}", $"LPT{n}" })],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the name unchanged, or throws WindowsNameException for a name Windows cannot hold:
    /// empty or over 255 characters, with a control character or one of &lt;&gt;:"/\|?*, ending in a
    /// space or a period, or a device name such as CON or com1.txt.
    /// </summary>
    public static string SafeName(string name)
    {
        if (name.Length is 0 or > 255 || name.EndsWith(' ') || name.EndsWith('.')
            || name.Any(c => c < ' ' || "<>:\"/\\|?*".Contains(c))
            || ReservedNames.Contains(name.Split('.')[0].TrimEnd(' ')))
            throw new WindowsNameException($"Windows cannot use the name \"{name}\".");
        return name;
    }
}

/// <summary>One UTC day's transfer totals.</summary>
public sealed class DailyTraffic
{
    public long Uploaded { get; set; }
    public long Downloaded { get; set; }
    public int UploadedFiles { get; set; }
    public int DownloadedFiles { get; set; }
}
