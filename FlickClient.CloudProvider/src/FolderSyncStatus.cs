/*
 * Walks a sync root for the scanner, skipping ignored subtrees and the folder-icon metadata that
 * FolderImages writes, and tells the Cloud Files API which folders are in sync: a group folder or
 * tracked folder is in sync when no upload is queued under it and no tracked file under it has
 * local changes. A folder made locally is converted to a placeholder on the way.
 */
using System.IO;
using FlickClient.Core.Sync;
using Windows.Win32;
using Windows.Win32.Storage.CloudFilters;

namespace FlickClient.CloudProvider;

public static class FolderSyncStatus
{
    /// <summary>HRESULT_FROM_WIN32(ERROR_NOT_A_CLOUD_FILE).</summary>
    private const int NotACloudFile = unchecked((int)0x80070178);

    /// <summary>Every file and folder below root, parents before children; links are listed, never followed.</summary>
    public static IEnumerable<string> Walk(string root, Func<string, bool> ignored, CancellationToken ct)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(root))
        {
            ct.ThrowIfCancellationRequested();
            if (IsMetadata(Path.GetFileName(entry)) || ignored(entry)) continue;
            yield return entry;
            if (Directory.Exists(entry) && new DirectoryInfo(entry).LinkTarget is null)
                foreach (var child in Walk(entry, ignored, ct)) yield return child;
        }
    }

    public static IEnumerable<string> Walk(string directory) => Walk(directory, _ => false, CancellationToken.None);

    /// <summary>The desktop.ini that carries a folder's Flick icon; the icon itself lives under local app data.</summary>
    public static bool IsMetadata(string fileName) => fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase);

    /// <summary>groupFolders maps each group id to its folder name under the root.</summary>
    public static void Refresh(WorkspaceState state, IReadOnlyDictionary<string, string> groupFolders, Action<string> log, CancellationToken ct)
    {
        var pending = state.Uploads.Where(u => !u.Cancelled).Select(u => u.RelativePath).ToList();
        foreach (var item in state.Items.Where(i => !i.IsFolder))
        {
            ct.ThrowIfCancellationRequested();
            var path = WorkspaceState.WithinRoot(state.RootPath, item.RelativePath);
            if (File.Exists(path) && LocalFiles.HasLocalChanges(path, item.SizeBytes)) pending.Add(item.RelativePath);
        }
        foreach (var folder in groupFolders.Values.Concat(state.Items.Where(i => i.IsFolder).Select(i => i.RelativePath)))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var path = WorkspaceState.WithinRoot(state.RootPath, folder);
                if (Directory.Exists(path)) Mark(path, !pending.Any(p => UploadRetryPolicy.IsWithin(p, folder)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
            {
                log($"Folder status {folder}: {ex.Message}");
            }
        }
    }

    private static unsafe void Mark(string path, bool inSync)
    {
        PInvoke.CfOpenFileWithOplock(path, CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_WRITE_ACCESS, out var handle).ThrowOnFailure();
        using (handle)
        {
            var result = PInvoke.CfSetInSyncState(handle, inSync ? CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC : CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_NOT_IN_SYNC,
                CF_SET_IN_SYNC_FLAGS.CF_SET_IN_SYNC_FLAG_NONE, null);
            if (result.Value == NotACloudFile)
                result = PInvoke.CfConvertToPlaceholder(handle, null, 0, inSync ? CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC : CF_CONVERT_FLAGS.CF_CONVERT_FLAG_NONE, null, null);
            result.ThrowOnFailure();
        }
    }
}
