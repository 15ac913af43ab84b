/*
 * Stand-in for the Windows Cloud Files API generated bindings (CsWin32): the Windows.Win32.PInvoke
 * calls FlickClient.CloudProvider makes, in CsWin32's shapes, playing the Cloud Files filter's part
 * on this machine's real file system (Linux). Sync roots and placeholders (identity, in-sync flag,
 * pin state, bytes on disk, and the size and last-write time the filter last saw) are JSON records
 * under <local app data>/CloudFilesStandIn, outside every root; a placeholder's record is keyed by
 * the file id (device, inode and birth time, read with statx), so it follows renames and moves and
 * survives a restart. Connections live only in this process. A dehydrated file is a sparse file of
 * its full size. CfHydratePlaceholder plays a program opening a file: FETCH_DATA to the connected
 * provider, then a wait for CfExecute TRANSFER_DATA writes, which keep the last-write time. A file
 * whose size or last-write time changed since the filter last saw it was edited by a user: it is no
 * longer in sync and all its data is local. Protected handles are O_PATH file descriptors.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.CloudFilters;
using Windows.Win32.Storage.FileSystem;

namespace Windows.Win32;

public static unsafe partial class PInvoke
{
    // Win32 error codes, returned as HRESULT_FROM_WIN32.
    private const int FileNotFound = 2, InsufficientBuffer = 122, AlreadyExists = 183, MoreData = 234,
        ProviderNotRunning = 362, NotACloudFile = 376, NotInSync = 377, AlreadyConnected = 378, InvalidRequest = 380,
        NotUnderSyncRoot = 390, NotASyncRoot = 405, Timeout = 1460;
    private const int StatusCloudFileUnsuccessful = unchecked((int)0xC000CF12);
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true };
    private static readonly object Filter = new();
    private static readonly Dictionary<long, Connection> Connections = [];
    private static readonly ConcurrentDictionary<long, Transfer> Transfers = new();
    private static long _lastKey;

    private sealed record Connection(long Key, string Root, CF_CALLBACK_REGISTRATION[] Callbacks);
    private sealed record SyncRoot(byte[] Identity, string ProviderName, bool FullHydration);

    private sealed class Placeholder
    {
        public byte[] Identity = [];
        public bool InSync;
        public CF_PIN_STATE Pin;
        public long OnDisk, Size, Written;
    }

    /// <summary>One waiting hydration: [Covered, End) is still to be written.</summary>
    private sealed class Transfer(string path, long connection, long request, long covered, long end)
    {
        public readonly string Path = path;
        public readonly long Connection = connection, Request = request, End = end;
        public long Covered = covered, Activity = Environment.TickCount64;
        public readonly TaskCompletionSource<int> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public static HRESULT CfRegisterSyncRoot(string SyncRootPath, in CF_SYNC_REGISTRATION Registration, in CF_SYNC_POLICIES Policies, CF_REGISTER_FLAGS RegisterFlags)
    {
        if (!Directory.Exists(SyncRootPath)) return Error(FileNotFound);
        lock (Filter)
        {
            var roots = Roots();
            if (roots.ContainsKey(Full(SyncRootPath)) && !RegisterFlags.HasFlag(CF_REGISTER_FLAGS.CF_REGISTER_FLAG_UPDATE)) return Error(AlreadyExists);
            roots[Full(SyncRootPath)] = new SyncRoot(Bytes(Registration.SyncRootIdentity, Registration.SyncRootIdentityLength),
                Registration.ProviderName.ToString(), Policies.Hydration.Primary == CF_HYDRATION_POLICY_PRIMARY.CF_HYDRATION_POLICY_FULL);
            File.WriteAllText(Store("roots"), JsonSerializer.Serialize(roots));
        }
        return default;
    }

    public static HRESULT CfUnregisterSyncRoot(string SyncRootPath)
    {
        var root = Full(SyncRootPath);
        lock (Filter)
        {
            var roots = Roots();
            if (!roots.Remove(root)) return Error(NotASyncRoot);
            File.WriteAllText(Store("roots"), JsonSerializer.Serialize(roots));
            foreach (var connection in Connections.Values.Where(c => c.Root == root).ToList()) Disconnect(connection.Key);
        }
        return default;
    }

    /// <summary>
    /// InfoClass is ignored, so BASIC info is always written, whereas Windows also answers the
    /// STANDARD and PROVIDER classes.
    /// </summary>
    public static HRESULT CfGetSyncRootInfoByPath(string FilePath, CF_SYNC_ROOT_INFO_CLASS InfoClass, void* InfoBuffer, uint InfoBufferLength, uint* ReturnedLength)
    {
        string? root;
        SyncRoot? sync;
        lock (Filter) root = RootOf(Full(FilePath), out sync);
        if (sync is null) return Error(NotUnderSyncRoot);
        if (InfoBufferLength < sizeof(long)) return Error(InsufficientBuffer);
        var info = (CF_SYNC_ROOT_BASIC_INFO*)InfoBuffer;
        info->SyncRootFileId = Stat(root!) is { } stat ? (long)FileIndex(stat) : 0;
        return Trailer(sync.Identity, (byte*)InfoBuffer, &info->SyncRootIdentity, InfoBufferLength, ReturnedLength);
    }

    /// <summary>
    /// CallbackContext and ConnectFlags are ignored, so no callback ever gets the context back,
    /// unlike Windows, which hands the context to each callback in its info.
    /// </summary>
    public static HRESULT CfConnectSyncRoot(string SyncRootPath, ReadOnlySpan<CF_CALLBACK_REGISTRATION> CallbackTable, void* CallbackContext,
        CF_CONNECT_FLAGS ConnectFlags, out CF_CONNECTION_KEY ConnectionKey)
    {
        ConnectionKey = default;
        var root = Full(SyncRootPath);
        var callbacks = new List<CF_CALLBACK_REGISTRATION>();
        foreach (var entry in CallbackTable)
        {
            if (entry.Type == CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NONE) break;
            callbacks.Add(entry);
        }
        lock (Filter)
        {
            if (!Roots().ContainsKey(root)) return Error(NotASyncRoot);
            if (Connections.Values.Any(c => c.Root == root)) return Error(AlreadyConnected);
            ConnectionKey.Internal = Interlocked.Increment(ref _lastKey);
            Connections[ConnectionKey.Internal] = new Connection(ConnectionKey.Internal, root, callbacks.ToArray());
        }
        return default;
    }

    public static HRESULT CfDisconnectSyncRoot(CF_CONNECTION_KEY ConnectionKey)
    {
        lock (Filter) return Disconnect(ConnectionKey.Internal) ? default : Error(InvalidRequest);
    }

    /// <summary>Fails the connection's waiting hydrations.</summary>
    private static bool Disconnect(long key)
    {
        foreach (var transfer in Transfers.Values.Where(t => t.Connection == key)) transfer.Done.TrySetResult(StatusCloudFileUnsuccessful);
        return Connections.Remove(key);
    }

    /// <summary>
    /// CreateFlags are ignored, and SetTimes applies only the last-write and last-access times.
    /// Creation time and the attributes other than the directory bit are not applied, unlike
    /// Windows, which sets them on the new placeholder.
    /// </summary>
    public static HRESULT CfCreatePlaceholders(PCWSTR BaseDirectoryPath, CF_PLACEHOLDER_CREATE_INFO* PlaceholderArray, uint PlaceholderCount,
        CF_CREATE_FLAGS CreateFlags, uint* EntriesProcessed)
    {
        var directory = BaseDirectoryPath.ToString();
        lock (Filter)
            if (RootOf(Full(directory), out _) is null) return Error(NotUnderSyncRoot);
        HRESULT first = default;
        uint processed = 0;
        for (var i = 0; i < PlaceholderCount; i++)
        {
            ref var info = ref PlaceholderArray[i];
            var path = Path.Combine(directory, info.RelativeFileName.ToString());
            try
            {
                if (Path.Exists(path)) throw new IOException(null, Error(AlreadyExists).Value);
                if ((info.FsMetadata.BasicInfo.FileAttributes & (uint)FILE_ATTRIBUTE_FLAGS.FILE_ATTRIBUTE_DIRECTORY) != 0) Directory.CreateDirectory(path);
                // The full size with no data written: a sparse file, nothing on disk yet.
                else using (var file = new FileStream(path, FileMode.CreateNew)) file.SetLength(info.FsMetadata.FileSize);
                SetTimes(path, info.FsMetadata.BasicInfo);
                var inSync = info.Flags.HasFlag(CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC);
                lock (Filter) Save(path, new Placeholder { Identity = Bytes(info.FileIdentity, info.FileIdentityLength), InSync = inSync });
                info.Result = default;
                processed++;
            }
            catch (Exception ex) { info.Result = new HRESULT(ex.HResult); }
            if (info.Result.Failed && first.Succeeded) first = info.Result;
        }
        if (EntriesProcessed != null) *EntriesProcessed = processed;
        return first;
    }

    /// <summary>
    /// Flags are ignored: the descriptor takes no oplock and opens no data, so EXCLUSIVE and
    /// WRITE_ACCESS give neither exclusivity nor write access, unlike Windows, which opens the file
    /// under an oplock with the access asked for.
    /// </summary>
    public static HRESULT CfOpenFileWithOplock(string FilePath, CF_OPEN_FILE_FLAGS Flags, out SafeFileHandle ProtectedHandle)
    {
        const int O_PATH = 0x200000, O_CLOEXEC = 0x80000;
        var fd = open(FilePath, O_PATH | O_CLOEXEC);
        ProtectedHandle = new SafeFileHandle(fd, true);
        return fd >= 0 ? default : Error(FileNotFound);
    }

    public static HANDLE CfGetWin32HandleFromProtectedHandle(HANDLE ProtectedHandle) => ProtectedHandle;

    /// <summary>
    /// InfoClass is ignored, so STANDARD info is always written. Fields that Windows fills, such as
    /// the validated and modified data sizes and the file ids, do not exist in this struct.
    /// </summary>
    public static HRESULT CfGetPlaceholderInfo(SafeHandle FileHandle, CF_PLACEHOLDER_INFO_CLASS InfoClass, void* InfoBuffer, uint InfoBufferLength, uint* ReturnedLength)
    {
        Placeholder? placeholder;
        lock (Filter) placeholder = Load(PathOf(FileHandle));
        if (placeholder is null) return Error(NotACloudFile);
        var info = (CF_PLACEHOLDER_STANDARD_INFO*)InfoBuffer;
        if (InfoBufferLength < (uint)Marshal.OffsetOf<CF_PLACEHOLDER_STANDARD_INFO>(nameof(CF_PLACEHOLDER_STANDARD_INFO.FileIdentity))) return Error(InsufficientBuffer);
        info->OnDiskDataSize = placeholder.OnDisk;
        info->PinState = placeholder.Pin;
        info->InSyncState = placeholder.InSync ? CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC : CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_NOT_IN_SYNC;
        info->FileIdentityLength = (uint)placeholder.Identity.Length;
        return Trailer(placeholder.Identity, (byte*)InfoBuffer, &info->FileIdentity, InfoBufferLength, ReturnedLength);
    }

    /// <summary>
    /// InSyncFlags are ignored and InSyncUsn is never read or written, whereas Windows checks and
    /// returns the file's update sequence number there.
    /// </summary>
    public static HRESULT CfSetInSyncState(SafeHandle FileHandle, CF_IN_SYNC_STATE InSyncState, CF_SET_IN_SYNC_FLAGS InSyncFlags, long* InSyncUsn)
        => Change(PathOf(FileHandle), p => p.InSync = InSyncState == CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC);

    /// <summary>Records the pin state; with RECURSE also on every placeholder below a folder.</summary>
    public static HRESULT CfSetPinState(SafeHandle FileHandle, CF_PIN_STATE PinState, CF_SET_PIN_FLAGS PinFlags, NativeOverlapped* Overlapped)
    {
        var path = PathOf(FileHandle);
        var result = Change(path, p => p.Pin = PinState);
        if (result.Succeeded && PinFlags.HasFlag(CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_RECURSE) && Directory.Exists(path))
            foreach (var child in Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories)) Change(child, p => p.Pin = PinState);
        return result;
    }

    public static HRESULT CfUpdatePlaceholder(SafeHandle FileHandle, CF_FS_METADATA* FsMetadata, void* FileIdentity, uint FileIdentityLength,
        CF_FILE_RANGE* DehydrateRangeArray, uint DehydrateRangeCount, CF_UPDATE_FLAGS UpdateFlags, long* UpdateUsn, NativeOverlapped* Overlapped)
    {
        var path = PathOf(FileHandle);
        return Change(path, p =>
        {
            // The dehydrate ranges are ignored: DEHYDRATE always drops the whole file's data,
            // unlike Windows, which drops only the ranges given. UpdateUsn and Overlapped are
            // never used.
            var dehydrate = UpdateFlags.HasFlag(CF_UPDATE_FLAGS.CF_UPDATE_FLAG_DEHYDRATE);
            var size = FsMetadata != null ? FsMetadata->FileSize : p.Size;
            if (File.Exists(path) && (dehydrate || size != p.Size)) Resize(path, p, size, dehydrate);
            if (FsMetadata != null) SetTimes(path, FsMetadata->BasicInfo);
            if (FileIdentity != null) p.Identity = Bytes(FileIdentity, FileIdentityLength);
            if (UpdateFlags.HasFlag(CF_UPDATE_FLAGS.CF_UPDATE_FLAG_MARK_IN_SYNC)) p.InSync = true;
            if (UpdateFlags.HasFlag(CF_UPDATE_FLAGS.CF_UPDATE_FLAG_CLEAR_IN_SYNC)) p.InSync = false;
        });
    }

    /// <summary>Makes a plain file or folder under a sync root a placeholder, with all its data local.</summary>
    public static HRESULT CfConvertToPlaceholder(SafeHandle FileHandle, void* FileIdentity, uint FileIdentityLength, CF_CONVERT_FLAGS ConvertFlags,
        long* ConvertUsn, NativeOverlapped* Overlapped)
    {
        var path = PathOf(FileHandle);
        lock (Filter)
        {
            if (RootOf(path, out _) is null) return Error(NotUnderSyncRoot);
            if (Load(path) is not null) return Error(InvalidRequest);
            Save(path, new Placeholder
            {
                Identity = Bytes(FileIdentity, FileIdentityLength),
                InSync = ConvertFlags.HasFlag(CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC),
                OnDisk = File.Exists(path) ? new FileInfo(path).Length : 0,
            });
        }
        return default;
    }

    /// <summary>Drops the whole file's data (the range is not split); an edited file is refused.</summary>
    public static HRESULT CfDehydratePlaceholder(SafeHandle FileHandle, long StartingOffset, long Length, CF_DEHYDRATE_FLAGS DehydrateFlags, NativeOverlapped* Overlapped)
    {
        var path = PathOf(FileHandle);
        lock (Filter)
            if (Load(path) is { InSync: false }) return Error(NotInSync);
        return Change(path, p => Resize(path, p, p.Size, true));
    }

    /// <summary>
    /// A program opening the file: FETCH_DATA (the whole file under FULL hydration), then a wait (60 s
    /// without progress at most) until the range is written or a failure status comes back as HRESULT_FROM_NT.
    /// </summary>
    public static HRESULT CfHydratePlaceholder(SafeHandle FileHandle, long StartingOffset, long Length, CF_HYDRATE_FLAGS HydrateFlags, NativeOverlapped* Overlapped)
    {
        // Overlapped and HydrateFlags are ignored, so the call always blocks this thread until the
        // transfer ends or stalls, unlike Windows, where an overlapped call can complete
        // asynchronously.
        var path = PathOf(FileHandle);
        Placeholder? placeholder;
        SyncRoot? root;
        Connection? connection;
        lock (Filter)
        {
            placeholder = Load(path);
            var rootPath = RootOf(path, out root);
            connection = Connections.Values.FirstOrDefault(c => c.Root == rootPath);
        }
        if (placeholder is null) return Error(NotACloudFile);
        if (root is null) return Error(NotUnderSyncRoot);
        var end = Length < 0 ? placeholder.Size : Math.Min(placeholder.Size, StartingOffset + Length);
        if (root.FullHydration) (StartingOffset, end) = (0, placeholder.Size);
        if (placeholder.OnDisk >= end) return default;
        if (connection is null) return Error(ProviderNotRunning);

        var key = Interlocked.Increment(ref _lastKey);
        var transfer = Transfers[key] = new Transfer(path, connection.Key, Interlocked.Increment(ref _lastKey), StartingOffset, end);
        try
        {
            fixed (byte* identity = placeholder.Identity)
            {
                var info = new CF_CALLBACK_INFO
                {
                    ConnectionKey = new CF_CONNECTION_KEY { Internal = connection.Key },
                    FileIdentity = identity, FileIdentityLength = (uint)placeholder.Identity.Length, TransferKey = key, RequestKey = transfer.Request,
                };
                var parameters = new CF_CALLBACK_PARAMETERS();
                parameters.Anonymous.FetchData.RequiredFileOffset = StartingOffset;
                parameters.Anonymous.FetchData.RequiredLength = end - StartingOffset;
                Callback(connection, CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA)?.Invoke(&info, &parameters);
                while (!transfer.Done.Task.Wait(1000))
                    if (Environment.TickCount64 - Interlocked.Read(ref transfer.Activity) > 60_000) return Error(Timeout);
            }
            var status = transfer.Done.Task.Result;
            return status < 0 ? new HRESULT(status | 0x10000000) : default;
        }
        finally { Transfers.TryRemove(key, out _); }
    }

    /// <summary>
    /// Only TRANSFER_DATA is handled. Any other operation, such as acknowledging data or
    /// transferring placeholders, gets an invalid-request error here, while Windows carries it out.
    /// </summary>
    public static HRESULT CfExecute(in CF_OPERATION_INFO OpInfo, ref CF_OPERATION_PARAMETERS OpParams)
    {
        if (OpInfo.Type != CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA || !Transfers.TryGetValue(OpInfo.TransferKey, out var transfer)
            || transfer.Connection != OpInfo.ConnectionKey.Internal || transfer.Request != OpInfo.RequestKey || transfer.Done.Task.IsCompleted)
            return Error(InvalidRequest);
        var data = OpParams.Anonymous.TransferData;
        Interlocked.Exchange(ref transfer.Activity, Environment.TickCount64);
        if (data.CompletionStatus.Value < 0)
        {
            transfer.Done.TrySetResult(data.CompletionStatus.Value);
            return default;
        }
        lock (Filter)
        {
            if (Load(transfer.Path) is not { } placeholder) return Error(NotACloudFile);
            using (var file = new FileStream(transfer.Path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            {
                file.Position = data.Offset;
                file.Write(new ReadOnlySpan<byte>(data.Buffer, (int)data.Length));
            }
            // The provider's data is no user edit: the placeholder keeps its last-write time.
            File.SetLastWriteTimeUtc(transfer.Path, DateTime.UnixEpoch.AddTicks(placeholder.Written));
            placeholder.OnDisk = Math.Min(placeholder.Size, Math.Max(placeholder.OnDisk, data.Offset + data.Length));
            Save(transfer.Path, placeholder);
            if (data.Offset <= transfer.Covered) transfer.Covered = Math.Max(transfer.Covered, data.Offset + data.Length);
        }
        if (transfer.Covered >= transfer.End) transfer.Done.TrySetResult(0);
        return default;
    }

    /// <summary>
    /// Only refreshes the transfer's activity time, which restarts the 60-second stall limit in
    /// CfHydratePlaceholder. The totals are ignored, whereas Windows shows them to the user as
    /// progress.
    /// </summary>
    public static HRESULT CfReportProviderProgress(CF_CONNECTION_KEY ConnectionKey, long TransferKey, long ProviderProgressTotal, long ProviderProgressCompleted)
    {
        if (!Transfers.TryGetValue(TransferKey, out var transfer) || transfer.Connection != ConnectionKey.Internal) return Error(InvalidRequest);
        Interlocked.Exchange(ref transfer.Activity, Environment.TickCount64);
        return default;
    }

    /// <summary>
    /// Only the volume serial and file index are filled, the serial built from the device major and
    /// minor numbers. Windows also returns attributes, times, size and link count, which this
    /// struct lacks.
    /// </summary>
    public static BOOL GetFileInformationByHandle(HANDLE hFile, BY_HANDLE_FILE_INFORMATION* lpFileInformation)
    {
        if (Stat((int)hFile.Value) is not { } stat) return new BOOL(false);
        var index = FileIndex(stat);
        *lpFileInformation = new BY_HANDLE_FILE_INFORMATION
        {
            dwVolumeSerialNumber = stat.DeviceMajor << 20 | stat.DeviceMinor, nFileIndexHigh = (uint)(index >> 32), nFileIndexLow = (uint)index,
        };
        return new BOOL(true);
    }

    /// <summary>The bytes the file takes on disk: none for a dehydrated placeholder.</summary>
    public static uint GetCompressedFileSize(string lpFileName, uint* lpFileSizeHigh)
    {
        // INVALID_FILE_SIZE for a missing file.
        var allocated = Stat(lpFileName) is { } stat ? Math.Min(stat.Blocks * 512, stat.Size) : uint.MaxValue;
        if (lpFileSizeHigh != null) *lpFileSizeHigh = (uint)(allocated >> 32);
        return (uint)allocated;
    }

    private static HRESULT Error(int win32) => new(unchecked((int)0x80070000) | win32);

    private static byte[] Bytes(void* data, uint length) => new ReadOnlySpan<byte>(data, (int)length).ToArray();

    private static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    private static CF_CALLBACK? Callback(Connection connection, CF_CALLBACK_TYPE type) => connection.Callbacks.FirstOrDefault(c => c.Type == type).Callback;

    private static string Store(string name)
    {
        var directory = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "CloudFilesStandIn"));
        return Path.Combine(directory.FullName, name + ".json");
    }

    private static Dictionary<string, SyncRoot> Roots()
        => File.Exists(Store("roots")) ? JsonSerializer.Deserialize<Dictionary<string, SyncRoot>>(File.ReadAllText(Store("roots")))! : [];

    /// <summary>The innermost registered root holding the path, or null.</summary>
    private static string? RootOf(string path, out SyncRoot? root)
    {
        var match = Roots().Where(r => path == r.Key || path.StartsWith(r.Key + Path.DirectorySeparatorChar))
            .OrderByDescending(r => r.Key.Length).FirstOrDefault();
        root = match.Value;
        return match.Key;
    }

    /// <summary>The record of the placeholder at path, null for a plain file; a user's edit is noticed here.</summary>
    private static Placeholder? Load(string path)
    {
        if (Stat(path) is not { } stat || !File.Exists(Store(Key(stat)))) return null;
        var placeholder = JsonSerializer.Deserialize<Placeholder>(File.ReadAllText(Store(Key(stat))), Json)!;
        if ((stat.Mode & 0xF000) != 0x4000 && (placeholder.Size != stat.Size || placeholder.Written != Ticks(stat)))
        {
            placeholder.InSync = false;
            placeholder.OnDisk = stat.Size;
            Save(path, placeholder);
        }
        return placeholder;
    }

    /// <summary>Stores the record; the size and last-write time it keeps are those the file has now.</summary>
    private static void Save(string path, Placeholder placeholder)
    {
        var stat = Stat(path) ?? throw new FileNotFoundException(null, path);
        placeholder.Written = Ticks(stat);
        placeholder.Size = stat.Size;
        File.WriteAllText(Store(Key(stat)), JsonSerializer.Serialize(placeholder, Json));
    }

    private static HRESULT Change(string path, Action<Placeholder> change)
    {
        lock (Filter)
        {
            if (Load(path) is not { } placeholder) return Error(NotACloudFile);
            change(placeholder);
            Save(path, placeholder);
            return default;
        }
    }

    /// <summary>Sets the file's length, dropping all its data first when dehydrating; the last-write time stays.</summary>
    private static void Resize(string path, Placeholder placeholder, long size, bool dehydrate)
    {
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
        {
            if (dehydrate) file.SetLength(0);
            file.SetLength(size);
        }
        File.SetLastWriteTimeUtc(path, DateTime.UnixEpoch.AddTicks(placeholder.Written));
        placeholder.OnDisk = dehydrate ? 0 : Math.Min(placeholder.OnDisk, size);
    }

    private static void SetTimes(string path, FILE_BASIC_INFO times)
    {
        if (times.LastWriteTime != 0) File.SetLastWriteTimeUtc(path, DateTime.FromFileTimeUtc(times.LastWriteTime));
        if (times.LastAccessTime != 0) File.SetLastAccessTimeUtc(path, DateTime.FromFileTimeUtc(times.LastAccessTime));
    }

    /// <summary>Copies the variable-length bytes that follow a fixed head; ERROR_MORE_DATA when not all fit.</summary>
    private static HRESULT Trailer(byte[] bytes, byte* buffer, byte* start, uint length, uint* returned)
    {
        var copied = (int)Math.Min(bytes.Length, Math.Max(0, buffer + length - start));
        bytes.AsSpan(0, copied).CopyTo(new Span<byte>(start, copied));
        if (returned != null) *returned = (uint)(start - buffer + copied);
        return copied < bytes.Length ? Error(MoreData) : default;
    }

    private static string PathOf(SafeHandle handle) => new FileInfo($"/proc/self/fd/{handle.DangerousGetHandle()}").LinkTarget ?? "";

    /// <summary>struct statx, laid out alike on every Linux architecture.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 256)]
    private struct Statx
    {
        [FieldOffset(0)] public uint Mask;
        [FieldOffset(28)] public ushort Mode;
        [FieldOffset(32)] public ulong Inode;
        [FieldOffset(40)] public long Size;
        [FieldOffset(48)] public long Blocks;
        [FieldOffset(80)] public long BirthSeconds;
        [FieldOffset(88)] public uint BirthNanoseconds;
        [FieldOffset(112)] public long WriteSeconds;
        [FieldOffset(120)] public uint WriteNanoseconds;
        [FieldOffset(136)] public uint DeviceMajor;
        [FieldOffset(140)] public uint DeviceMinor;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int statx(int dirfd, [MarshalAs(UnmanagedType.LPUTF8Str)] string pathname, int flags, uint mask, out Statx statxbuf);

    [DllImport("libc", SetLastError = true)]
    private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string pathname, int flags);

    // AT_FDCWD, or a descriptor with AT_EMPTY_PATH; STATX_BASIC_STATS | STATX_BTIME.
    private static Statx? Stat(string path) => statx(-100, path, 0, 0xFFF, out var stat) == 0 ? stat : null;
    private static Statx? Stat(int fd) => statx(fd, "", 0x1000, 0xFFF, out var stat) == 0 ? stat : null;

    private static long Ticks(Statx stat) => stat.WriteSeconds * TimeSpan.TicksPerSecond + stat.WriteNanoseconds / 100;

    /// <summary>Like an NTFS file reference: the inode, and a 16-bit sequence from the birth time, so a reused inode gets a new id.</summary>
    private static ulong FileIndex(Statx stat)
        => ((stat.Mask & 0x800) != 0 ? (ulong)(stat.BirthSeconds ^ stat.BirthNanoseconds) & 0xFFFF : 0) << 48 | stat.Inode & 0xFFFF_FFFF_FFFF;

    private static string Key(Statx stat) => $"{stat.DeviceMajor:X}.{stat.DeviceMinor:X}-{FileIndex(stat):X16}";
}
