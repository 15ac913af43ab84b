/*
 * Persists a workspace's sync state as JSON text rows in one SQLite table keyed by kind and id,
 * and keeps in-memory snapshots of what was last read or committed so that saves can be diffed
 * against them. Load reads every row into per-kind maps, checks the format and metadata rows,
 * rebuilds the state and primes the snapshots. When the table is empty, Load seeds the state from
 * the checkpoint instead. Save compares a state with the snapshots and writes changed rows and
 * deletes vanished ones in one transaction. It refreshes the snapshots only after commit and
 * returns a state rebuilt from those snapshots.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace FlickClient.Core.Sync;

// Rows are upserted and deleted surgically; unchanged rows are never rewritten.
public sealed class WorkspaceStateStore : IDisposable
{
    private readonly SqliteConnection _connection;
    private readonly string _path;
    /// <summary>
    /// Shallow record copies keyed by Id; Save compares them with record equality to find edited
    /// items.
    /// </summary>
    private Dictionary<string, TrackedItem> _items = new();
    /// <summary>
    /// Upload Id to stored JSON text; uploads count as changed when their serialized text differs.
    /// </summary>
    private Dictionary<string, string> _uploads = new();
    private Dictionary<string, PendingUpload> _uploadCopies = new();
    private string? _metadata;
    /// <summary>
    /// The source is the caller's object last saved, compared only by reference, so in-place edits
    /// to it go unnoticed unless forceInventory is set; the copy is a separately deserialized
    /// instance handed out in returned states.
    /// </summary>
    private RemoteInventory? _inventorySource, _inventoryCopy;

    /// <summary>
    /// Counts the metadata and inventory rows as one each when flagged; zero means Save opened no
    /// transaction.
    /// </summary>
    public int LastChangedRows { get; private set; }
    public static string DatabasePath(string path) => path + ".sqlite";

    public WorkspaceStateStore(string path)
    {
        _path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // With pooling off, disposing the connection closes the database file instead of returning
        // it to a pool.
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath(path), Pooling = false }.ToString());
        _connection.Open();
        using var c = _connection.CreateCommand();
        // The composite primary key gives each kind and id exactly one row, which the upsert's ON
        // CONFLICT clause relies on.
        c.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA busy_timeout=5000; CREATE TABLE IF NOT EXISTS state (kind TEXT NOT NULL, id TEXT NOT NULL, value TEXT NOT NULL, PRIMARY KEY(kind,id));";
        c.ExecuteNonQuery();
    }

    public WorkspaceState Load()
    {
        var rows = new Dictionary<string, Dictionary<string, string>>();
        using (var c = _connection.CreateCommand())
        {
            c.CommandText = "SELECT kind,id,value FROM state";
            using var r = c.ExecuteReader();
            // Groups rows as kind, then id, then value, in reader order, since the query has no
            // ORDER BY.
            while (r.Read()) { Dictionary<string, string>? b; if (!rows.TryGetValue(r.GetString(0), out b)) rows[r.GetString(0)] = b = []; b.Add(r.GetString(1), r.GetString(2)); }
        }
        if (rows.Count == 0)
        {
            // An empty table means first use: the checkpoint state is persisted with the inventory
            // forced, and that same object is returned.
            var empty = WorkspaceState.LoadCheckpoint(_path); Save(empty, true); return empty;
        }
        // A non-empty table without version 1 or metadata throws rather than reseeding, so
        // existing rows are never overwritten by a checkpoint.
        if (!rows.TryGetValue("format", out var fmt) || fmt.GetValueOrDefault("version") != "1" || !rows.TryGetValue("metadata", out var meta) || !meta.TryGetValue("workspace", out var metaJson)) throw new IOException("The saved sync database could not be read. Local files and the previous checkpoint are kept.");
        var state = JsonSerializer.Deserialize<Metadata>(metaJson)!.ToState();
        state.Items = [.. rows.GetValueOrDefault("item", new())!.Values.Select(v => JsonSerializer.Deserialize<TrackedItem>(v)!)];
        state.Uploads = [.. rows.GetValueOrDefault("upload", new())!.Values.Select(v => JsonSerializer.Deserialize<PendingUpload>(v)!)];
        var inv = rows.GetValueOrDefault("inventory", new())!.GetValueOrDefault("workspace");
        state.RemoteInventory = inv == null ? null : JsonSerializer.Deserialize<RemoteInventory>(inv);
        _items = state.Items.ToDictionary(i => i.Id, i => i with { });
        _uploads = rows.GetValueOrDefault("upload", new())!;
        _uploadCopies = _uploads.ToDictionary(p => p.Key, p => JsonSerializer.Deserialize<PendingUpload>(p.Value)!);
        // Remembering the returned object lets a later Save with the same inventory instance skip
        // that row.
        _metadata = metaJson; _inventorySource = state.RemoteInventory; _inventoryCopy = inv == null ? null : JsonSerializer.Deserialize<RemoteInventory>(inv);
        return state;
    }

    public WorkspaceState Save(WorkspaceState state, bool forceInventory = false)
    {
        var dirtyItems = state.Items.Where(i => !_items.TryGetValue(i.Id, out var old) || old != i).ToArray();
        var ids = state.Items.Select(i => i.Id).ToHashSet();
        // Runs before any write; for example, Ids "a","a" give a set of 1 against 2 items and
        // throw. Duplicate upload Ids also fail early, in ToDictionary below.
        if (ids.Count != state.Items.Count || ids.Contains("")) throw new IOException("The local inventory contains duplicate or missing file identifiers. Local files are kept.");
        var removed = _items.Keys.Where(id => !ids.Contains(id)).ToArray();
        var uploads = state.Uploads.ToDictionary(u => u.Id, u => JsonSerializer.Serialize(u));
        var dirtyUploads = uploads.Where(p => !_uploads.TryGetValue(p.Key, out var old) || old != p.Value).ToArray();
        var removedUploads = _uploads.Keys.Where(id => !uploads.ContainsKey(id)).ToArray();
        var meta = JsonSerializer.Serialize(Metadata.From(state));
        var invChanged = forceInventory || !ReferenceEquals(_inventorySource, state.RemoteInventory);
        // Null here means either delete the row (no inventory) or nothing to write (unchanged).
        var inv = state.RemoteInventory == null || !invChanged ? null : JsonSerializer.Serialize(state.RemoteInventory);
        // Example: two edited items, one dropped upload, identical metadata and the same inventory
        // object give 3. Before any snapshot exists, _metadata is null, so metadata always counts.
        LastChangedRows = dirtyItems.Length + removed.Length + dirtyUploads.Length + removedUploads.Length + (meta != _metadata ? 1 : 0) + (invChanged ? 1 : 0);
        if (LastChangedRows > 0)
        {
            using var tx = _connection.BeginTransaction();
            using var upsert = _connection.CreateCommand();
            // The WHERE clause leaves a row untouched when its stored value is already identical.
            upsert.Transaction = tx; upsert.CommandText = "INSERT INTO state(kind,id,value) VALUES($kind,$id,$value) ON CONFLICT(kind,id) DO UPDATE SET value=excluded.value WHERE state.value <> excluded.value";
            upsert.Parameters.Add("$kind", SqliteType.Text); upsert.Parameters.Add("$id", SqliteType.Text); upsert.Parameters.Add("$value", SqliteType.Text);
            using var del = _connection.CreateCommand(); del.Transaction = tx; del.CommandText = "DELETE FROM state WHERE kind=$kind AND id=$id"; del.Parameters.Add("$kind", SqliteType.Text); del.Parameters.Add("$id", SqliteType.Text);
            void Up(string kind, string id, string value) { upsert.Parameters["$kind"].Value = kind; upsert.Parameters["$id"].Value = id; upsert.Parameters["$value"].Value = value; upsert.ExecuteNonQuery(); }
            void Del(string kind, string id) { del.Parameters["$kind"].Value = kind; del.Parameters["$id"].Value = id; del.ExecuteNonQuery(); }
            // Rewritten in every transaction but not counted in LastChangedRows.
            Up("format", "version", "1");
            if (meta != _metadata) Up("metadata", "workspace", meta);
            if (invChanged) { if (inv != null) Up("inventory", "workspace", inv); else Del("inventory", "workspace"); }
            foreach (var i in dirtyItems) Up("item", i.Id, JsonSerializer.Serialize(i));
            foreach (var id in removed) Del("item", id);
            foreach (var p in dirtyUploads) Up("upload", p.Key, p.Value);
            foreach (var id in removedUploads) Del("upload", id);
            // If any command throws, the transaction is disposed uncommitted and rolled back, and
            // the snapshot updates below never run.
            tx.Commit();
            foreach (var i in dirtyItems) _items[i.Id] = i with { };
            foreach (var id in removed) _items.Remove(id);
            foreach (var p in dirtyUploads) _uploadCopies[p.Key] = JsonSerializer.Deserialize<PendingUpload>(p.Value)!;
            foreach (var id in removedUploads) _uploadCopies.Remove(id);
            _uploads = uploads; _metadata = meta; if (invChanged) { _inventorySource = state.RemoteInventory; _inventoryCopy = inv == null ? null : JsonSerializer.Deserialize<RemoteInventory>(inv); }
        }
        // _metadata is non-null here, because a first Save always counts the metadata row and
        // writes it.
        var renderable = JsonSerializer.Deserialize<Metadata>(_metadata!)!.ToState();
        // Copies, so an item the caller edits in place still differs from its snapshot.
        renderable.Items = [.. _items.Values.Select(i => i with { })];
        renderable.Uploads = [.. _uploadCopies.Values];
        renderable.RemoteInventory = _inventoryCopy;
        return renderable;
    }

    /// <summary>
    /// Writes the checkpoint file that Load seeds from when the table is empty.
    /// </summary>
    public void Checkpoint(WorkspaceState state) => state.SaveCheckpoint(_path);

    public void Dispose() => _connection.Dispose();

    private sealed record Metadata(string WorkspaceName, bool Bootstrapped, bool Paused, bool RebuildMissingPlaceholders, string? RootPath, Dictionary<string, string> FolderRequests, List<ImportLease> ImportLeases, List<string> IgnoredPaths, long UploadedBytes, long DownloadedBytes, Dictionary<string, DailyTraffic> Traffic)
    {
        public static Metadata From(WorkspaceState s) => new(s.WorkspaceName, s.Bootstrapped, s.Paused, s.RebuildMissingPlaceholders, s.RootPath, s.FolderRequests, s.ImportLeases, s.IgnoredPaths, s.UploadedBytes, s.DownloadedBytes, s.Traffic);
        public WorkspaceState ToState() => new() { WorkspaceName = WorkspaceName, Bootstrapped = Bootstrapped, Paused = Paused, RebuildMissingPlaceholders = RebuildMissingPlaceholders, RootPath = RootPath, FolderRequests = FolderRequests, ImportLeases = ImportLeases, IgnoredPaths = IgnoredPaths, UploadedBytes = UploadedBytes, DownloadedBytes = DownloadedBytes, Traffic = Traffic };
    }
}
