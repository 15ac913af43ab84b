/*
 * The Cloud Files state of single files in a sync root: whether a file is a placeholder, in sync,
 * online only or pinned (here or on a folder above it), its identity and file-system id, and the
 * bytes it takes on disk. Turns a new cloud version into a dehydrated in-sync placeholder, an
 * uploaded file into the placeholder of its cloud file, and an in-sync file into an online-only one.
 */
using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.CloudFilters;
using Windows.Win32.Storage.FileSystem;

namespace FlickClient.CloudProvider;

public static class LocalFiles
{
    /// <summary>The full path, in extended-length form on Windows so long paths reach the filter.</summary>
    public static string NativePath(string path)
    {
        var full = Path.GetFullPath(path);
        return OperatingSystem.IsWindows() && !full.StartsWith(@"\\") ? @"\\?\" + full : full;
    }

    /// <summary>A placeholder whose data is not all on this PC.</summary>
    public static bool OnlineOnly(string path)
        => Placeholder(path) is { } placeholder && placeholder.Info.OnDiskDataSize < new FileInfo(path).Length;

    /// <summary>Whether Windows reports the placeholder in sync; null when the file is not a placeholder.</summary>
    public static bool? InSync(string path)
        => Placeholder(path) is { } placeholder ? placeholder.Info.InSyncState == CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC : null;

    /// <summary>
    /// Anything but an in-sync placeholder of the tracked size holds local changes: an edited
    /// placeholder, or a plain file (such as one an editor saved over the placeholder).
    /// </summary>
    public static bool HasLocalChanges(string path, long size) => InSync(path) != true || new FileInfo(path).Length != size;

    /// <summary>A new cloud version: the placeholder drops its data and takes the new size and time, in sync.</summary>
    public static void Refresh(string path, string id, long size, DateTime time)
        => Update(path, id, size, time, CF_UPDATE_FLAGS.CF_UPDATE_FLAG_MARK_IN_SYNC | CF_UPDATE_FLAGS.CF_UPDATE_FLAG_DEHYDRATE);

    /// <summary>New metadata for the same content: the local bytes are kept.</summary>
    public static void UpdateMetadata(string path, string id, long size, DateTime time)
        => Update(path, id, size, time, CF_UPDATE_FLAGS.CF_UPDATE_FLAG_MARK_IN_SYNC);

    /// <summary>An uploaded file becomes the placeholder of file:id, in sync only when inSync.</summary>
    public static unsafe void Adopt(string path, string id, bool inSync)
    {
        var isPlaceholder = Placeholder(path) is not null;
        using var handle = Open(path, CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_WRITE_ACCESS);
        var identity = Encoding.UTF8.GetBytes("file:" + id);
        fixed (byte* pIdentity = identity)
        {
            // A replaced file that already is a placeholder takes the identity by update.
            var result = isPlaceholder
                ? PInvoke.CfUpdatePlaceholder(handle, null, pIdentity, (uint)identity.Length, null, 0,
                    inSync ? CF_UPDATE_FLAGS.CF_UPDATE_FLAG_MARK_IN_SYNC : CF_UPDATE_FLAGS.CF_UPDATE_FLAG_CLEAR_IN_SYNC, null, null)
                : PInvoke.CfConvertToPlaceholder(handle, pIdentity, (uint)identity.Length,
                    inSync ? CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC : CF_CONVERT_FLAGS.CF_CONVERT_FLAG_NONE, null, null);
            result.ThrowOnFailure();
        }
    }

    /// <summary>The file-system id of a file or folder (volume and file index), "" when none.</summary>
    public static unsafe string Identity(string path)
    {
        if (PInvoke.CfOpenFileWithOplock(path, CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_NONE, out var handle).Failed) return "";
        using (handle)
        {
            BY_HANDLE_FILE_INFORMATION info;
            var win32 = PInvoke.CfGetWin32HandleFromProtectedHandle((HANDLE)handle.DangerousGetHandle());
            return PInvoke.GetFileInformationByHandle(win32, &info)
                ? $"{info.dwVolumeSerialNumber:X8}-{info.nFileIndexHigh:X8}{info.nFileIndexLow:X8}" : "";
        }
    }

    /// <summary>The bytes the file takes on disk; 0 for a dehydrated placeholder.</summary>
    public static unsafe long AllocatedBytes(string path)
    {
        uint high;
        var low = PInvoke.GetCompressedFileSize(path, &high);
        return (long)high << 32 | low;
    }

    /// <summary>
    /// Whether "Always keep on this device" applies: the nearest explicit pin state from the file up
    /// to the root decides, so a file unpinned inside a pinned folder is not pinned.
    /// </summary>
    public static bool PinnedInTree(string path, string root)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        for (var current = Path.GetFullPath(path); current is not null && current.Length >= root.Length; current = Path.GetDirectoryName(current))
        {
            var pin = Placeholder(current)?.Info.PinState;
            if (pin == CF_PIN_STATE.CF_PIN_STATE_PINNED) return true;
            if (pin == CF_PIN_STATE.CF_PIN_STATE_UNPINNED) return false;
        }
        return false;
    }

    /// <summary>Makes an in-sync file online-only again.</summary>
    public static unsafe void FreeSpace(string path)
    {
        using var handle = Open(path, CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_WRITE_ACCESS | CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_EXCLUSIVE);
        PInvoke.CfDehydratePlaceholder(handle, 0, -1, CF_DEHYDRATE_FLAGS.CF_DEHYDRATE_FLAG_NONE, null).ThrowOnFailure();
    }

    /// <summary>The standard placeholder info and the UTF-8 identity; null for a plain or missing file.</summary>
    internal static unsafe (CF_PLACEHOLDER_STANDARD_INFO Info, string Identity)? Placeholder(string path)
    {
        if (PInvoke.CfOpenFileWithOplock(path, CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_NONE, out var handle).Failed) return null;
        using (handle)
        {
            // Room for the largest identity the filter accepts (4 KB).
            var size = sizeof(CF_PLACEHOLDER_STANDARD_INFO) + 4096;
            var buffer = stackalloc byte[size];
            uint length;
            if (PInvoke.CfGetPlaceholderInfo(handle, CF_PLACEHOLDER_INFO_CLASS.CF_PLACEHOLDER_INFO_STANDARD, buffer, (uint)size, &length).Failed) return null;
            var info = (CF_PLACEHOLDER_STANDARD_INFO*)buffer;
            return (*info, Encoding.UTF8.GetString(&info->FileIdentity, (int)info->FileIdentityLength));
        }
    }

    private static SafeFileHandle Open(string path, CF_OPEN_FILE_FLAGS flags)
    {
        PInvoke.CfOpenFileWithOplock(path, flags, out var handle).ThrowOnFailure();
        return handle;
    }

    /// <summary>Sets identity file:id, size and last-write time; dehydrating needs an exclusive handle.</summary>
    private static unsafe void Update(string path, string id, long size, DateTime time, CF_UPDATE_FLAGS flags)
    {
        using var handle = Open(path, flags.HasFlag(CF_UPDATE_FLAGS.CF_UPDATE_FLAG_DEHYDRATE)
            ? CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_WRITE_ACCESS | CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_EXCLUSIVE
            : CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_WRITE_ACCESS);
        var identity = Encoding.UTF8.GetBytes("file:" + id);
        // Zero times and attributes in FILE_BASIC_INFO are left as they are.
        var metadata = new CF_FS_METADATA { FileSize = size, BasicInfo = new FILE_BASIC_INFO { LastWriteTime = time.ToFileTimeUtc() } };
        fixed (byte* pIdentity = identity)
            PInvoke.CfUpdatePlaceholder(handle, &metadata, pIdentity, (uint)identity.Length, null, 0, flags, null, null).ThrowOnFailure();
    }
}
