/*
 * What a workspace's cloud files take on this PC: the bytes on disk, the files downloaded, the
 * files online only (not all their data here), and the tracked files missing or unreadable locally.
 */
using System.IO;
using FlickClient.Core.Sync;

namespace FlickClient.CloudProvider;

public sealed record LocalStorageSummary(long Bytes, int DownloadedFiles, int OnlineFiles, int UnavailableFiles)
{
    public static LocalStorageSummary Read(string root, WorkspaceState snapshot)
    {
        long bytes = 0;
        int downloaded = 0, online = 0, unavailable = 0;
        foreach (var item in snapshot.Items.Where(i => !i.IsFolder))
        {
            try
            {
                var path = WorkspaceState.WithinRoot(root, item.RelativePath);
                if (!File.Exists(path)) { unavailable++; continue; }
                bytes += LocalFiles.AllocatedBytes(path);
                if (LocalFiles.OnlineOnly(path)) online++; else downloaded++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { unavailable++; }
        }
        return new LocalStorageSummary(bytes, downloaded, online, unavailable);
    }
}
