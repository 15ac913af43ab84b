/*
 * Stores groups, folders, files and sync cursor strings in SQLite tables, and turns a cached file
 * or folder id into a relative local path. It builds that path by walking parentId links up to a
 * root folder and putting the group's name in front. Batch saves and the group-wide replace each
 * run inside one transaction, so a failure part way through leaves the earlier contents in place.
 * Every public method catches its own exceptions, reports them through the optional log callback
 * and returns null, an empty list or false, so a caller never sees a throw and cannot tell a
 * failure from a miss.
 */
using System.IO;
using FlickClient.Core.Api.Models;
using Microsoft.Data.Sqlite;

namespace FlickClient.Core.Cache;

public class ItemCache : IDisposable
{
    /// <summary>
    /// Created in the constructor and owned by this cache. Dispose releases it, so one instance
    /// keeps the same database for its whole life.
    /// </summary>
    private readonly DatabaseManager _db;
    /// <summary>
    /// Optional sink for failure messages. Every call goes through ?.Invoke, so when no callback is
    /// given, failures are dropped without any trace.
    /// </summary>
    private readonly Action<string>? _log;

    public ItemCache(string tenant, Action<string>? log = null)
    {
        _db = new DatabaseManager(tenant);
        _log = log;
    }

    // ---- Group ----

    public void SaveGroups(IEnumerable<Group> groups)
    {
        try
        {
            // All rows go through one transaction. If any insert throws, the using declaration
            // disposes the uncommitted transaction before the catch runs, and that rolls the whole
            // batch back, so a partial set of groups is never kept.
            using var tx = _db.Connection.BeginTransaction();
            foreach (var g in groups)
            {
                // INSERT OR REPLACE overwrites a row whose key conflicts instead of failing, so
                // saving the same group twice leaves one up-to-date row.
                using var cmd = _db.CreateCommand(@"
                    INSERT OR REPLACE INTO groups (id, name, description, logoDownloadUrl, storageUsedBytes, storageQuotaBytes)
                    VALUES ($id, $name, $desc, $logo, $used, $quota)");
                cmd.Parameters.AddWithValue("$id", g.Id);
                cmd.Parameters.AddWithValue("$name", g.Name);
                // Optional text fields are bound as DBNull.Value when null, which stores SQL NULL;
                // ReadGroup maps NULL back to null with IsDBNull.
                cmd.Parameters.AddWithValue("$desc", (object?)g.Description ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$logo", (object?)g.LogoDownloadUrl ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$used", g.StorageUsedBytes);
                cmd.Parameters.AddWithValue("$quota", g.StorageQuotaBytes);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so the caller is not told that nothing from
            // this batch was stored.
            _log?.Invoke("ItemCache: SaveGroups failed: " + ex.Message);
        }
    }

    public List<Group> LoadGroups()
    {
        try
        {
            var results = new List<Group>();
            // Column order here must match the ordinals 0 to 5 that ReadGroup reads, so adding a
            // column means changing both.
            using var cmd = _db.CreateCommand("SELECT id, name, description, logoDownloadUrl, storageUsedBytes, storageQuotaBytes FROM groups");
            using var r = cmd.ExecuteReader();
            while (r.Read())
                results.Add(ReadGroup(r));
            return results;
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: LoadGroups failed: " + ex.Message);
            // A failed query returns an empty list, which looks the same as a cache with no
            // groups.
            return new List<Group>();
        }
    }

    public Group? LoadGroup(string id)
    {
        try
        {
            using var cmd = _db.CreateCommand("SELECT id, name, description, logoDownloadUrl, storageUsedBytes, storageQuotaBytes FROM groups WHERE id = $id");
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            // Only the first row is read. A null result means either no row with this id or a
            // query that threw.
            return r.Read() ? ReadGroup(r) : null;
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: LoadGroup failed: " + ex.Message);
            return null;
        }
    }

    // ---- Folder ----

    public void SaveFolder(Folder folder)
    {
        try
        {
            using var cmd = _db.CreateCommand(@"
                INSERT OR REPLACE INTO folders (id, name, parentId, groupId, createdById, createdAt, updatedAt)
                VALUES ($id, $name, $parentId, $groupId, $createdById, $createdAt, $updatedAt)");
            // BindFolder fills all seven named parameters, so the SQL must use exactly these
            // parameter names.
            BindFolder(cmd, folder);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: SaveFolder failed: " + ex.Message);
        }
    }

    public void SaveFolders(IEnumerable<Folder> folders)
    {
        try
        {
            // Same pattern as SaveGroups: one transaction for the batch, so a throw on any folder
            // keeps none of them. SaveFolder above writes a single row with no explicit
            // transaction.
            using var tx = _db.Connection.BeginTransaction();
            foreach (var f in folders)
            {
                using var cmd = _db.CreateCommand(@"
                    INSERT OR REPLACE INTO folders (id, name, parentId, groupId, createdById, createdAt, updatedAt)
                    VALUES ($id, $name, $parentId, $groupId, $createdById, $createdAt, $updatedAt)");
                BindFolder(cmd, f);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: SaveFolders failed: " + ex.Message);
        }
    }

    public Folder? LoadFolder(string id)
    {
        try
        {
            using var cmd = _db.CreateCommand("SELECT id, name, parentId, groupId, createdById, createdAt, updatedAt FROM folders WHERE id = $id");
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            return r.Read() ? ReadFolder(r) : null;
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: LoadFolder failed: " + ex.Message);
            return null;
        }
    }

    public List<Folder> LoadRootFolders(string groupId)
    {
        try
        {
            var results = new List<Folder>();
            // Root folders are the ones with a NULL parentId inside the group. SQL's "= NULL"
            // never matches, which is why IS NULL is used.
            using var cmd = _db.CreateCommand("SELECT id, name, parentId, groupId, createdById, createdAt, updatedAt FROM folders WHERE groupId = $groupId AND parentId IS NULL");
            cmd.Parameters.AddWithValue("$groupId", groupId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                results.Add(ReadFolder(r));
            return results;
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: LoadRootFolders failed: " + ex.Message);
            return new List<Folder>();
        }
    }

    public List<Folder> LoadFolderChildren(string parentId)
    {
        try
        {
            var results = new List<Folder>();
            // Filters by parent only, not by group, and returns direct children one level deep. A
            // null parentId cannot find roots here; LoadRootFolders does that.
            using var cmd = _db.CreateCommand("SELECT id, name, parentId, groupId, createdById, createdAt, updatedAt FROM folders WHERE parentId = $parentId");
            cmd.Parameters.AddWithValue("$parentId", parentId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                results.Add(ReadFolder(r));
            return results;
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: LoadFolderChildren failed: " + ex.Message);
            return new List<Folder>();
        }
    }

    /// <summary>Load every cached folder in a group, at any depth.</summary>
    public List<Folder> LoadAllFolders(string groupId)
    {
        try
        {
            var results = new List<Folder>();
            // Unlike LoadRootFolders, there is no parentId filter, so folders at every depth come
            // back in one query, in no stated order.
            using var cmd = _db.CreateCommand("SELECT id, name, parentId, groupId, createdById, createdAt, updatedAt FROM folders WHERE groupId = $groupId");
            cmd.Parameters.AddWithValue("$groupId", groupId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                results.Add(ReadFolder(r));
            return results;
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: LoadAllFolders failed: " + ex.Message);
            return new List<Folder>();
        }
    }

    public void DeleteFolder(string id)
    {
        try
        {
            using var cmd = _db.CreateCommand("DELETE FROM folders WHERE id = $id");
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: DeleteFolder failed: " + ex.Message);
        }
    }

    // ---- FlickFile ----

    public void SaveFile(FlickFile file)
    {
        try
        {
            // Same upsert as the batch form below, but without an explicit transaction.
            using var cmd = _db.CreateCommand(@"
                INSERT OR REPLACE INTO files (id, originalName, mimeType, sizeBytes, fileType, status, hasTranscoded, folderId, groupId, uploadedById, createdAt, updatedAt)
                VALUES ($id, $originalName, $mimeType, $sizeBytes, $fileType, $status, $hasTranscoded, $folderId, $groupId, $uploadedById, $createdAt, $updatedAt)");
            BindFile(cmd, file);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: SaveFile failed: " + ex.Message);
        }
    }

    public void SaveFiles(IEnumerable<FlickFile> files)
    {
        try
        {
            // One transaction for the whole batch; an exception on any file rolls back every file
            // in it.
            using var tx = _db.Connection.BeginTransaction();
            foreach (var f in files)
            {
                using var cmd = _db.CreateCommand(@"
                    INSERT OR REPLACE INTO files (id, originalName, mimeType, sizeBytes, fileType, status, hasTranscoded, folderId, groupId, uploadedById, createdAt, updatedAt)
                    VALUES ($id, $originalName, $mimeType, $sizeBytes, $fileType, $status, $hasTranscoded, $folderId, $groupId, $uploadedById, $createdAt, $updatedAt)");
                BindFile(cmd, f);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: SaveFiles failed: " + ex.Message);
        }
    }

    public FlickFile? LoadFile(string id)
    {
        try
        {
            using var cmd = _db.CreateCommand("SELECT id, originalName, mimeType, sizeBytes, fileType, status, hasTranscoded, folderId, groupId, uploadedById, createdAt, updatedAt FROM files WHERE id = $id");
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            return r.Read() ? ReadFile(r) : null;
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: LoadFile failed: " + ex.Message);
            return null;
        }
    }

    public List<FlickFile> LoadRootFiles(string groupId)
    {
        try
        {
            var results = new List<FlickFile>();
            // Files with a NULL folderId sit directly in the group root; ResolveFilePath builds
            // their path as group name plus file name.
            using var cmd = _db.CreateCommand("SELECT id, originalName, mimeType, sizeBytes, fileType, status, hasTranscoded, folderId, groupId, uploadedById, createdAt, updatedAt FROM files WHERE groupId = $groupId AND folderId IS NULL");
            cmd.Parameters.AddWithValue("$groupId", groupId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                results.Add(ReadFile(r));
            return results;
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: LoadRootFiles failed: " + ex.Message);
            return new List<FlickFile>();
        }
    }

    public List<FlickFile> LoadFilesInFolder(string folderId)
    {
        try
        {
            var results = new List<FlickFile>();
            // Matches on folderId alone and does not look inside subfolders.
            using var cmd = _db.CreateCommand("SELECT id, originalName, mimeType, sizeBytes, fileType, status, hasTranscoded, folderId, groupId, uploadedById, createdAt, updatedAt FROM files WHERE folderId = $folderId");
            cmd.Parameters.AddWithValue("$folderId", folderId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                results.Add(ReadFile(r));
            return results;
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: LoadFilesInFolder failed: " + ex.Message);
            return new List<FlickFile>();
        }
    }

    public void DeleteFile(string id)
    {
        try
        {
            using var cmd = _db.CreateCommand("DELETE FROM files WHERE id = $id");
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: DeleteFile failed: " + ex.Message);
        }
    }

    /// <summary>Atomic replace of all cached content for a group.</summary>
    public void ReplaceGroupContents(string groupId, Group group, List<Folder> folders, List<FlickFile> files)
    {
        try
        {
            // One transaction covers the deletes, the group upsert and all inserts. A failure at
            // any step rolls everything back and leaves the group's previous contents as they
            // were.
            using var tx = _db.Connection.BeginTransaction();

            // Delete from dependents first, then parents (FK order)
            using (var cmd = _db.CreateCommand("DELETE FROM files WHERE groupId = $groupId"))
            {
                // Deletes are keyed on the groupId argument, while the inserted rows carry their
                // own GroupId values. Only rows already filed under groupId are cleared.
                cmd.Parameters.AddWithValue("$groupId", groupId);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = _db.CreateCommand("DELETE FROM folders WHERE groupId = $groupId"))
            {
                cmd.Parameters.AddWithValue("$groupId", groupId);
                cmd.ExecuteNonQuery();
            }

            // The group row is replaced in place rather than deleted first, so it is present
            // before its folders and files are written.
            using (var cmd = _db.CreateCommand(@"
                INSERT OR REPLACE INTO groups (id, name, description, logoDownloadUrl, storageUsedBytes, storageQuotaBytes)
                VALUES ($id, $name, $desc, $logo, $used, $quota)"))
            {
                cmd.Parameters.AddWithValue("$id", group.Id);
                cmd.Parameters.AddWithValue("$name", group.Name);
                cmd.Parameters.AddWithValue("$desc", (object?)group.Description ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$logo", (object?)group.LogoDownloadUrl ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$used", group.StorageUsedBytes);
                cmd.Parameters.AddWithValue("$quota", group.StorageQuotaBytes);
                cmd.ExecuteNonQuery();
            }

            // Folders are written before files, the reverse of the delete order, so by the time a
            // file is inserted the folder its folderId names is already present.
            foreach (var f in folders)
            {
                using var cmd = _db.CreateCommand(@"
                    INSERT OR REPLACE INTO folders (id, name, parentId, groupId, createdById, createdAt, updatedAt)
                    VALUES ($id, $name, $parentId, $groupId, $createdById, $createdAt, $updatedAt)");
                BindFolder(cmd, f);
                cmd.ExecuteNonQuery();
            }

            foreach (var f in files)
            {
                using var cmd = _db.CreateCommand(@"
                    INSERT OR REPLACE INTO files (id, originalName, mimeType, sizeBytes, fileType, status, hasTranscoded, folderId, groupId, uploadedById, createdAt, updatedAt)
                    VALUES ($id, $originalName, $mimeType, $sizeBytes, $fileType, $status, $hasTranscoded, $folderId, $groupId, $uploadedById, $createdAt, $updatedAt)");
                BindFile(cmd, f);
                cmd.ExecuteNonQuery();
            }

            // Nothing is visible as replaced until this commit; an exception before it reaches the
            // catch with the transaction already rolled back.
            tx.Commit();
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: ReplaceGroupContents failed: " + ex.Message);
        }
    }

    // ---- SyncCursor ----

    public void SaveCursor(string key, string cursor)
    {
        try
        {
            using var cmd = _db.CreateCommand(@"
                INSERT OR REPLACE INTO sync_cursors (key, cursor, updatedAt)
                VALUES ($key, $cursor, $updatedAt)");
            cmd.Parameters.AddWithValue("$key", key);
            cmd.Parameters.AddWithValue("$cursor", cursor);
            // Each save stamps the current UTC time in the round-trip "o" format, which keeps the
            // offset and full precision.
            cmd.Parameters.AddWithValue("$updatedAt", DateTimeOffset.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: SaveCursor failed: " + ex.Message);
        }
    }

    public string? LoadCursor(string key)
    {
        try
        {
            using var cmd = _db.CreateCommand("SELECT cursor FROM sync_cursors WHERE key = $key");
            cmd.Parameters.AddWithValue("$key", key);
            // ExecuteScalar gives null when no row matches, and the "as string" cast also turns a
            // NULL or non-text value into null, so every miss returns null.
            return cmd.ExecuteScalar() as string;
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: LoadCursor failed: " + ex.Message);
            return null;
        }
    }

    public void DeleteCursor(string key)
    {
        try
        {
            using var cmd = _db.CreateCommand("DELETE FROM sync_cursors WHERE key = $key");
            cmd.Parameters.AddWithValue("$key", key);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: DeleteCursor failed: " + ex.Message);
        }
    }

    public void DeleteAllCursors()
    {
        try
        {
            // Clears every cursor key at once.
            _db.Execute("DELETE FROM sync_cursors");
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: DeleteAllCursors failed: " + ex.Message);
        }
    }

    // ---- Path resolution ----

    /// <summary>
    /// Build the name part of the full local path: [GroupName, Folder1, …, FolderName].
    /// Returns null when the chain is partially missing from cache — don't guess.
    ///
    /// groupLookup: when supplied, resolves group IDs from a pre-fetched
    /// dictionary instead of hitting SQLite once per group per call. Groups in
    /// this dictionary are used without an SQLite read; any other group falls
    /// back to the SQLite cache.
    /// </summary>
    public List<string>? BuildFolderPathParts(
        string folderId,
        Dictionary<string, Group>? groupLookup = null)
    {
        try
        {
            var parts = new List<string>();
            // Guards the upward walk. If a parentId chain ever leads back to an id already seen,
            // Add returns false and the loop stops instead of spinning forever, and no path is given.
            var visited = new HashSet<string>(); // cycle protection
            string? currentId = folderId;

            while (currentId != null && visited.Add(currentId))
            {
                // Costs one SQLite query per level. A folder missing from the cache stops the walk
                // and returns null instead of a shortened path.
                var folder = LoadFolder(currentId);
                if (folder == null)
                    return null; // partial-path safety
                // A single unsafe name anywhere in the chain rejects the whole path rather than
                // producing one that could point outside the group folder.
                if (!IsPathSegment(folder.Name))
                    return null;

                // The walk goes upward, so each name is put in front. For folder C with parent B,
                // whose parent A is a root, parts grows [C], then [B, C], then [A, B, C].
                parts.Insert(0, folder.Name);
                currentId = folder.ParentId;

                // A null ParentId marks a root folder. The loop condition then ends the walk after
                // the group name is added.
                if (currentId == null)
                {
                    // This is a root folder — prepend group name. Resolution order:
                    //   1. supplied group lookup
                    //   2. SQLite cache
                    string? groupName = null;
                    // The caller's dictionary is checked first. Only a group missing from it costs
                    // a LoadGroup query.
                    if (groupLookup != null && groupLookup.TryGetValue(folder.GroupId, out var g))
                        groupName = g.Name;
                    else
                        groupName = LoadGroup(folder.GroupId)?.Name;

                    // Continuing the example, a group named Media gives [Media, A, B, C]. An
                    // unknown group or an unsafe group name returns null instead of a path without
                    // its group.
                    if (groupName != null && IsPathSegment(groupName))
                        parts.Insert(0, groupName);
                    else
                        return null;
                }
            }

            // Parts is empty only when the loop never ran, which happens when folderId is null. A
            // walk stopped by a loop never reached a root, so it has no group name and gives null.
            return parts.Count > 0 && currentId == null ? parts : null;
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: BuildFolderPathParts failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>Resolve a cache-local file ID to a local relative path.</summary>
    public string? ResolveFilePath(
        string fileId,
        Dictionary<string, Group>? groupLookup = null)
    {
        try
        {
            var file = LoadFile(fileId);
            if (file == null) return null;
            // The file name becomes the last path component, so it must pass the same
            // single-segment check as folder and group names.
            if (!IsPathSegment(file.OriginalName)) return null;

            // A file with no folder sits directly under its group, so no folder walk is needed.
            if (file.FolderId == null)
            {
                // Group root file: [GroupName, FileName]
                string? groupName = null;
                if (groupLookup != null && groupLookup.TryGetValue(file.GroupId, out var g))
                    groupName = g.Name;
                else
                    groupName = LoadGroup(file.GroupId)?.Name;

                // Group Media and file clip.mp4 give Media/clip.mp4, using the platform's
                // directory separator.
                return groupName != null && IsPathSegment(groupName)
                    ? Path.Combine(groupName, file.OriginalName)
                    : null;
            }

            // Reuses the folder walk with the same group dictionary. Any gap or unsafe name in the
            // chain makes the whole file path null.
            var folderParts = BuildFolderPathParts(
                file.FolderId,
                groupLookup);

            if (folderParts == null) return null;

            // The walk returns a fresh list, so appending the file name to it is local to this
            // call. For example, [Media, A, B, C] becomes [Media, A, B, C, clip.mp4].
            folderParts.Add(file.OriginalName);
            // Every part passed IsPathSegment, so none is rooted. That matters because
            // Path.Combine drops everything before a rooted part, and the check keeps the result
            // relative.
            return Path.Combine(folderParts.ToArray());
        }
        catch (Exception ex)
        {
            _log?.Invoke("ItemCache: ResolveFilePath failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>Resolve a cache-local folder ID to a local relative path.</summary>
    public string? ResolveFolderPath(
        string folderId,
        Dictionary<string, Group>? groupLookup = null)
    {
        // No try is needed here, because BuildFolderPathParts catches and logs its own exceptions
        // and returns null.
        var parts = BuildFolderPathParts(folderId, groupLookup);
        return parts == null ? null : Path.Combine(parts.ToArray());
    }

    // ---- Diagnostics ----

    public bool HasGroups()
    {
        // Any failure, including a missing table, is reported as false without logging.
        try { return _db.QueryScalar<long>("SELECT COUNT(*) FROM groups") > 0; }
        catch { return false; }
    }

    public bool HasGroupContent(string groupId)
    {
        try
        {
            // Only files are counted, so a group that has cached folders but no files reports
            // false.
            using var cmd = _db.CreateCommand("SELECT COUNT(*) FROM files WHERE groupId = $groupId");
            cmd.Parameters.AddWithValue("$groupId", groupId);
            var result = cmd.ExecuteScalar();
            // COUNT(*) comes back as a boxed integer; Convert.ToInt64 reads it, and a null result
            // counts as no content.
            return result != null && Convert.ToInt64(result) > 0;
        }
        catch { return false; }
    }

    // ---- Helpers ----

    // A name must map to exactly one path component below its parent.
    private static bool IsPathSegment(string? name) =>
        !string.IsNullOrEmpty(name)
        && name != "."
        && name != ".."
        && name.IndexOf(Path.DirectorySeparatorChar) < 0
        && name.IndexOf(Path.AltDirectorySeparatorChar) < 0
        && !Path.IsPathRooted(name);

    /// <summary>
    /// Binds the parameter names that the folder upserts use. A null ParentId is stored as SQL
    /// NULL, which is what LoadRootFolders selects with IS NULL.
    /// </summary>
    private static void BindFolder(SqliteCommand cmd, Folder f)
    {
        cmd.Parameters.AddWithValue("$id", f.Id);
        cmd.Parameters.AddWithValue("$name", f.Name);
        cmd.Parameters.AddWithValue("$parentId", (object?)f.ParentId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$groupId", f.GroupId);
        cmd.Parameters.AddWithValue("$createdById", f.CreatedById);
        cmd.Parameters.AddWithValue("$createdAt", f.CreatedAt);
        cmd.Parameters.AddWithValue("$updatedAt", f.UpdatedAt);
    }

    /// <summary>
    /// Binds the twelve parameter names that the file upserts use. The order does not matter
    /// because binding is by name.
    /// </summary>
    private static void BindFile(SqliteCommand cmd, FlickFile f)
    {
        cmd.Parameters.AddWithValue("$id", f.Id);
        cmd.Parameters.AddWithValue("$originalName", f.OriginalName);
        cmd.Parameters.AddWithValue("$mimeType", f.MimeType);
        cmd.Parameters.AddWithValue("$sizeBytes", f.SizeBytes);
        cmd.Parameters.AddWithValue("$fileType", f.FileType);
        cmd.Parameters.AddWithValue("$status", f.Status);
        // Stored as integer 1 or 0. The != false test writes 1 for anything but false, which for a
        // nullable value includes null. ReadFile maps any non-zero value back to true.
        cmd.Parameters.AddWithValue("$hasTranscoded", f.HasTranscoded != false ? 1 : 0);
        cmd.Parameters.AddWithValue("$folderId", (object?)f.FolderId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$groupId", f.GroupId);
        cmd.Parameters.AddWithValue("$uploadedById", f.UploadedById);
        cmd.Parameters.AddWithValue("$createdAt", f.CreatedAt);
        cmd.Parameters.AddWithValue("$updatedAt", f.UpdatedAt);
    }

    /// <summary>
    /// Ordinals follow the SELECT lists in LoadGroups and LoadGroup. The owner fields are not
    /// stored in the table, so groups loaded from the cache always have them null.
    /// </summary>
    private static Group ReadGroup(SqliteDataReader r) => new(
        r.GetString(0),           // id
        r.GetString(1),           // name
        r.IsDBNull(2) ? null : r.GetString(2),  // description
        r.IsDBNull(3) ? null : r.GetString(3),  // logoDownloadUrl
        r.GetInt64(4),            // storageUsedBytes
        r.GetInt64(5),            // storageQuotaBytes
        OwnerId: null, OwnerEmail: null, OwnerName: null);

    /// <summary>
    /// Ordinals 0 to 6 follow the column order of every folder SELECT. Only parentId may be NULL;
    /// any other NULL column would throw in GetString and surface as a logged failure.
    /// </summary>
    private static Folder ReadFolder(SqliteDataReader r) => new(
        r.GetString(0),   // id
        r.GetString(1),   // name
        r.IsDBNull(2) ? null : r.GetString(2),  // parentId
        r.GetString(3),   // groupId
        r.GetString(4),   // createdById
        r.GetString(5),   // createdAt
        r.GetString(6));  // updatedAt

    /// <summary>
    /// Ordinals 0 to 11 follow the file SELECTs. The view count, last-viewed time and checksum are
    /// not stored in the table, so every loaded file carries viewCount 1 and nulls for the other
    /// two.
    /// </summary>
    private static FlickFile ReadFile(SqliteDataReader r) => new(
        r.GetString(0),   // id
        r.GetString(1),   // originalName
        r.GetString(2),   // mimeType
        r.GetInt64(3),    // sizeBytes
        r.GetString(4),   // fileType
        r.GetString(5),   // status
        r.GetInt64(6) != 0, // hasTranscoded
        r.IsDBNull(7) ? null : r.GetString(7),  // folderId
        r.GetString(8),   // groupId
        r.GetString(9),   // uploadedById
        r.GetString(10),  // createdAt
        r.GetString(11),  // updatedAt
        ViewCount: 1,
        LastViewedAt: null,
        Sha256Checksum: null);

    /// <summary>
    /// Releases the database manager this cache created. The cache owns it, so it should be
    /// disposed once, when its last use is over.
    /// </summary>
    public void Dispose() => _db.Dispose();
}
