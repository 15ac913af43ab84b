/*
 * Connects a local sync-root folder to the Windows Cloud Files filter, creates in-sync, dehydrated
 * placeholders whose identity is the UTF-8 remote ID, and supplies file content when the filter
 * asks for it. Connect must run first: it registers OnFetchData and OnCancelFetchData and stores
 * the connection key that Dispose releases. A fetch request is decoded on the callback thread in
 * OnFetchData, then DispatchDownload continues on the thread pool. There it either streams the
 * remote body through StreamTransferData or reads a downloaded file in TransferFileData, and both
 * pass 4 MB chunks to TransferChunk. Any exception ends in ReportTransferFailure, so the waiting
 * I/O completes with an error.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.CloudFilters;

namespace FlickClient.CloudProvider;

/// <summary>
/// Encapsulates the CF_CALLBACK + sync root connection lifecycle.
/// Handles FETCH_DATA (hydration), CANCEL_FETCH_DATA, and placeholder creation.
/// </summary>
public class CloudSyncEngine : IDisposable
{
    private readonly string _syncRootPath;
    /// <summary>
    /// Used only when _downloadStreamAsync is null; it must return a local file path, which
    /// DispatchDownload deletes after the transfer.
    /// </summary>
    private readonly Func<string, Task<string>> _downloadFileAsync;
    private readonly Func<string, Task<(Stream Stream, long ContentLength)>>? _downloadStreamAsync;
    private readonly Action<string> _log;
    /// <summary>
    /// Meaningful only while _connected is true; Connect sets it and Dispose passes it to
    /// CfDisconnectSyncRoot.
    /// </summary>
    private CF_CONNECTION_KEY _connectionKey;
    private bool _connected;

    // Delegate references that must stay alive as long as the connection is active.
    private CF_CALLBACK? _fetchDataCallback;
    private CF_CALLBACK? _cancelFetchDataCallback;
    /// <summary>
    /// Held in a field next to the delegates for as long as the connection lasts.
    /// </summary>
    private CF_CALLBACK_REGISTRATION[]? _callbackTable;

    public CloudSyncEngine(string syncRootPath, Func<string, Task<string>> downloadFileAsync,
        Func<string, Task<(Stream Stream, long ContentLength)>>? downloadStreamAsync, Action<string> log)
    {
        _syncRootPath = syncRootPath;
        _downloadFileAsync = downloadFileAsync;
        _downloadStreamAsync = downloadStreamAsync;
        _log = log;
    }

    /// <summary>
    /// Connect to the sync root and register callbacks.
    /// Must be called once before creating any placeholders.
    /// </summary>
    public unsafe void Connect()
    {
        // A second call does nothing, so callbacks are registered at most once per connection;
        // after Dispose clears _connected, Connect registers again.
        if (_connected) return;

        _fetchDataCallback = OnFetchData;
        _cancelFetchDataCallback = OnCancelFetchData;

        _callbackTable = [
            new CF_CALLBACK_REGISTRATION
            {
                Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA,
                Callback = _fetchDataCallback,
            },
            new CF_CALLBACK_REGISTRATION
            {
                Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_CANCEL_FETCH_DATA,
                Callback = _cancelFetchDataCallback,
            },
            new CF_CALLBACK_REGISTRATION
            {
                // Required terminator of the callback table.
                Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NONE,
                Callback = null,
            },
        ];

        unsafe
        {
            // The flags ask the filter to include the requesting process details and the full file
            // path in every callback info; no callback context is passed.
            var result = PInvoke.CfConnectSyncRoot(
                _syncRootPath,
                _callbackTable,
                null,
                CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO |
                CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH,
                out var key);
            // A failing HRESULT throws before _connected is set, so Dispose never disconnects a
            // key that was never issued.
            result.ThrowOnFailure();
            _connectionKey = key;
        }
        _connected = true;
        _log($"CloudSyncEngine: connected to {_syncRootPath}");
    }

    /// <summary>
    /// Create placeholders for all items in the given directory.
    /// Each item's identity blob is its remote ID (UTF-8).
    /// </summary>
    public unsafe void CreatePlaceholders(string baseDirectoryPath, IReadOnlyList<PlaceholderInfo> items)
    {
        // An empty list returns before any allocation, native call or log line.
        if (items.Count == 0) return;

        var createInfos = new CF_PLACEHOLDER_CREATE_INFO[items.Count];
        // Pin the identity blobs and filenames for the duration of the call
        var pinnedBlobs = new List<GCHandle>();
        var pinnedNames = new List<GCHandle>();

        try
        {
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // The identity is the UTF-8 encoding of the remote ID; OnFetchData decodes these
                // same bytes back into the ID, so both sides must keep using UTF-8.
                var blob = Encoding.UTF8.GetBytes(item.RemoteId);
                // Pinned so the address stored in FileIdentity stays fixed until the finally block
                // frees it.
                var blobHandle = GCHandle.Alloc(blob, GCHandleType.Pinned);
                pinnedBlobs.Add(blobHandle);

                // ToFileTime gives Windows file time (100-nanosecond ticks since 1601 UTC), the
                // format FILE_BASIC_INFO expects.
                var creationTime = item.CreatedAt.ToFileTime();
                var modTime = item.ModifiedAt.ToFileTime();

                // The relative name must be null-terminated and must reference
                // memory that outlives the placeholder calls.
                var nameHandle = GCHandle.Alloc((item.RelativePath + "\0").ToCharArray(), GCHandleType.Pinned);
                pinnedNames.Add(nameHandle);

                // Directories get size 0 and the DIRECTORY attribute whatever item.FileSize says;
                // files get NORMAL and their reported size.
                createInfos[i] = new CF_PLACEHOLDER_CREATE_INFO
                {
                    RelativeFileName = new PCWSTR((char*)nameHandle.AddrOfPinnedObject()),
                    FsMetadata = new CF_FS_METADATA
                    {
                        FileSize = item.IsDirectory ? 0 : item.FileSize,
                        BasicInfo = new Windows.Win32.Storage.FileSystem.FILE_BASIC_INFO
                        {
                            CreationTime = creationTime,
                            LastWriteTime = modTime,
                            LastAccessTime = modTime,
                            ChangeTime = modTime,
                            FileAttributes = item.IsDirectory
                                ? (uint)Windows.Win32.Storage.FileSystem.FILE_ATTRIBUTE_FLAGS.FILE_ATTRIBUTE_DIRECTORY
                                : (uint)Windows.Win32.Storage.FileSystem.FILE_ATTRIBUTE_FLAGS.FILE_ATTRIBUTE_NORMAL,
                        },
                    },
                    FileIdentity = (void*)blobHandle.AddrOfPinnedObject(),
                    FileIdentityLength = (uint)blob.Length,

                    // Start in-sync, dehydrated; the cloud already has the content.
                    Flags = CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC,
                };
            }

            // Receives how many entries the filter processed; the log line compares it with the
            // requested count.
            uint entriesProcessed;
            // The string returned by LocalFiles.NativePath is pinned and passed as the base
            // directory for every RelativeFileName in createInfos.
            fixed (char* pRoot = LocalFiles.NativePath(baseDirectoryPath))
            fixed (CF_PLACEHOLDER_CREATE_INFO* pInfos = createInfos)
            {
                var result = PInvoke.CfCreatePlaceholders(
                    new PCWSTR(pRoot),
                    pInfos,
                    (uint)createInfos.Length,
                    CF_CREATE_FLAGS.CF_CREATE_FLAG_NONE,
                    &entriesProcessed);
                // A failing HRESULT throws, and the finally block still frees every handle
                // allocated so far, including when an allocation failed partway through the loop.
                result.ThrowOnFailure();
            }

            _log($"CloudSyncEngine: created {entriesProcessed}/{items.Count} placeholders in {baseDirectoryPath}");
        }
        finally
        {
            // Handles are freed only after CfCreatePlaceholders has returned, because the native
            // call reads names and identities through the pinned addresses.
            foreach (var h in pinnedBlobs)
            {
                if (h.IsAllocated) h.Free();
            }
            foreach (var h in pinnedNames)
            {
                if (h.IsAllocated) h.Free();
            }
        }
    }

    // ---------------------- CALLBACK HANDLERS ----------------------

    /// <summary>
    /// Kicks off the download on a background task without blocking the caller —
    /// so callbacks for different files can download concurrently. The caller
    /// (the platform's cloud filter) may invoke callbacks on a single thread, so
    /// blocking here would serialize every transfer.
    /// </summary>
    private unsafe void OnFetchData(CF_CALLBACK_INFO* pCallbackInfo, CF_CALLBACK_PARAMETERS* pCallbackParameters)
    {
        // Keys and the requested range are copied into locals because the pointed-to structs
        // belong to this callback, and the work continues on another thread after it returns.
        var connectionKey = pCallbackInfo->ConnectionKey;
        var transferKey = pCallbackInfo->TransferKey;
        var requestKey = pCallbackInfo->RequestKey;
        var requiredOffset = pCallbackParameters->Anonymous.FetchData.RequiredFileOffset;
        var requiredLength = pCallbackParameters->Anonymous.FetchData.RequiredLength;

        // Capture the remote ID now (synchronously) — the identity pointer
        // belongs to the callback info struct and isn't valid after we return.
        string remoteId;
        try
        {
            // The span covers exactly FileIdentityLength bytes, the identity written when the
            // placeholder was created.
            var identity = new ReadOnlySpan<byte>(pCallbackInfo->FileIdentity, (int)pCallbackInfo->FileIdentityLength);
            remoteId = Encoding.UTF8.GetString(identity);
        }
        catch
        {
            // If the identity cannot be read, the request is failed at once instead of leaving the
            // reading process waiting.
            ReportTransferFailure(connectionKey, transferKey, requestKey, requiredOffset);
            return;
        }

        _log($"CloudSyncEngine: FETCH_DATA for {remoteId} (offset={requiredOffset}, length={requiredLength})");

        // Returns without waiting, which frees the callback thread for other requests while this
        // download runs.
        DispatchDownload(remoteId, connectionKey, transferKey, requestKey, requiredOffset, requiredLength);
    }

    /// <summary>
    /// Runs the download and transfer on the thread pool.
    /// </summary>
    private void DispatchDownload(string remoteId, CF_CONNECTION_KEY connectionKey, long transferKey, long requestKey,
        long requiredOffset, long requiredLength)
    {
        // Fire-and-forget: the task reports its own outcome to the cloud filter.
        _ = Task.Run(async () =>
        {
            // No caller awaits this task, so every exception from the delegates, the transfer or
            // CfExecute has to be caught here and reported to the filter.
            try
            {
                if (_downloadStreamAsync is not null)
                {
                    // The delegate supplies the body stream together with its total length, which
                    // StreamTransferData uses to clamp the requested range.
                    var (stream, contentLength) = await _downloadStreamAsync(remoteId);
                    try
                    {
                        await StreamTransferData(connectionKey, transferKey, requestKey, stream,
                            contentLength, requiredOffset, requiredLength);
                    }
                    finally
                    {
                        // The stream is disposed whether the transfer succeeds or throws; a throw
                        // still reaches the outer catch.
                        if (stream is not null)
                            await stream.DisposeAsync();
                    }
                }
                else
                {
                    // No streaming delegate set: file-based transfer
                    var localFilePath = await _downloadFileAsync(remoteId);
                    try
                    {
                        TransferFileData(connectionKey, transferKey, requestKey, localFilePath,
                            requiredOffset, requiredLength);
                    }
                    finally
                    {
                        // The temporary file is deleted whether the transfer succeeds or throws. A
                        // failure to delete it is ignored, so a finished transfer is never reported
                        // as failed because of cleanup.
                        try { File.Delete(localFilePath); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                _log($"CloudSyncEngine: FETCH_DATA failed for {remoteId}: {ex.Message}");
                // The failure is reported at the original requiredOffset, whatever number of
                // chunks was already sent.
                ReportTransferFailure(connectionKey, transferKey, requestKey, requiredOffset);
            }
        });
    }

    /// <summary>
    /// Streams data from a network stream in chunks directly to the cloud filter.
    /// Reads at most requiredLength (or to end of stream) and transfers via CF_OPERATION_TYPE_TRANSFER_DATA.
    /// Memory usage stays at one chunk (4 MB) regardless of file size.
    /// </summary>
    private async Task StreamTransferData(CF_CONNECTION_KEY connectionKey, long transferKey, long requestKey,
        Stream networkStream, long contentLength, long requiredOffset, long requiredLength)
    {
        const int chunkSize = 4 * 1024 * 1024; // 4 MB chunks

        // Example: contentLength 10 MB, requiredOffset 4 MB and requiredLength 2 MB give min(2, 6)
        // = 2 MB; a requiredLength of 0 or less means everything from the offset to the end, here
        // 6 MB.
        var totalToTransfer = requiredLength > 0 ? Math.Min(requiredLength, contentLength - requiredOffset) : contentLength - requiredOffset;

        // Reports 0 of totalToTransfer before any bytes are read.
        PInvoke.CfReportProviderProgress(connectionKey, transferKey, totalToTransfer, 0);

        long transferred = 0;
        var buffer = new byte[chunkSize];

        // Skip any bytes before requiredOffset
        long skipped = 0;
        // The stream is read from its beginning, so bytes before the offset are read and discarded
        // in buffer-sized pieces; an offset of 9 MB takes reads of up to 4, 4 and 1 MB.
        while (skipped < requiredOffset)
        {
            var read = await networkStream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, requiredOffset - skipped)));
            if (read == 0)
                throw new EndOfStreamException("The download ended before the requested offset.");
            skipped += read;
        }

        while (transferred < totalToTransfer)
        {
            // A chunk is at most 4 MB and never goes past totalToTransfer; a 6 MB range gives a 4
            // MB chunk, then a 2 MB chunk.
            var toRead = (int)Math.Min(chunkSize, totalToTransfer - transferred);
            int bytesInBuffer = 0;
            // ReadAsync may return fewer bytes than requested, so this loop keeps filling the
            // chunk until it is full or the stream ends.
            while (bytesInBuffer < toRead)
            {
                var read = await networkStream.ReadAsync(buffer.AsMemory(bytesInBuffer, toRead - bytesInBuffer));
                if (read == 0) break;
                bytesInBuffer += read;
            }
            // An empty read stops the loop early; the length check after the loop turns that
            // shortfall into an exception.
            if (bytesInBuffer == 0) break;

            // The file offset sent to the filter is requiredOffset plus the bytes already sent, so
            // chunks land one after another with no gaps.
            TransferChunk(connectionKey, transferKey, requestKey, buffer, bytesInBuffer, requiredOffset + transferred);

            transferred += bytesInBuffer;
            // Progress is reported after every chunk against the same total reported at the start.
            PInvoke.CfReportProviderProgress(connectionKey, transferKey, totalToTransfer, transferred);
        }

        // The cloud filter accepts a truncated transfer without complaint, which
        // would leave a partial file silently saved as if it were the whole thing.
        if (transferred != totalToTransfer)
            throw new EndOfStreamException("The download was incomplete. Try again.");

        _log($"CloudSyncEngine: streamed {transferred} bytes");
    }

    /// <summary>
    /// Executes a single CF_OPERATION_TYPE_TRANSFER_DATA for one chunk.
    /// </summary>
    private unsafe void TransferChunk(CF_CONNECTION_KEY connectionKey, long transferKey, long requestKey,
        byte[] buffer, int length, long offset)
    {
        // The buffer is pinned only while CfExecute runs; the caller reuses it for the next chunk
        // once this call returns.
        fixed (byte* pData = buffer)
        {
            var opInfo = new CF_OPERATION_INFO
            {
                StructSize = (uint)sizeof(CF_OPERATION_INFO),
                Type = CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA,
                ConnectionKey = connectionKey,
                TransferKey = transferKey,
                RequestKey = requestKey,
            };

            // A default CompletionStatus is the success status, which marks Buffer[0..Length) as
            // valid data for this offset.
            var opParams = new CF_OPERATION_PARAMETERS
            {
                ParamSize = (uint)sizeof(CF_OPERATION_PARAMETERS),
                Anonymous = new CF_OPERATION_PARAMETERS._Anonymous_e__Union
                {
                    TransferData = new CF_OPERATION_PARAMETERS._Anonymous_e__Union.
                        _TransferData_e__Struct
                    {
                        CompletionStatus = default,
                        Buffer = pData,
                        Offset = offset,
                        Length = length,
                    },
                },
            };

            var result = PInvoke.CfExecute(in opInfo, ref opParams);
            // A failing HRESULT becomes an IOException, so the catch in DispatchDownload fails the
            // whole request.
            if (result.Failed)
            {
                _log($"CloudSyncEngine: CfExecute failed: HRESULT 0x{result.Value:X8}");
                throw new IOException($"CfExecute failed: 0x{result.Value:X8}");
            }
        }
    }

    /// <summary>
    /// Reads a downloaded file and transfers its content to the cloud filter
    /// via CF_OPERATION_TYPE_TRANSFER_DATA.
    /// </summary>
    private void TransferFileData(CF_CONNECTION_KEY connectionKey, long transferKey, long requestKey,
        string localFilePath, long requiredOffset, long requiredLength)
    {
        // The file is closed when the method returns, even on exception, before DispatchDownload
        // tries to delete it.
        using var fileStream = File.OpenRead(localFilePath);
        var fileLength = fileStream.Length;

        // Calculate the range to transfer
        // Uses the same range rule as StreamTransferData: a non-positive requiredLength means from
        // the offset to the end of the file.
        var length = requiredLength > 0 ? Math.Min(requiredLength, fileLength - requiredOffset) : fileLength - requiredOffset;

        // Unlike the network stream, the local file can seek straight to the offset instead of
        // reading past the earlier bytes.
        fileStream.Position = requiredOffset;

        // Transfer in chunks
        var chunkSize = 4 * 1024 * 1024; // 4 MB chunks
        long transferred = 0;
        var buffer = new byte[chunkSize];

        while (transferred < length)
        {
            var toRead = (int)Math.Min(chunkSize, length - transferred);
            var bytesRead = fileStream.Read(buffer, 0, toRead);
            if (bytesRead == 0) break;

            TransferChunk(connectionKey, transferKey, requestKey, buffer, bytesRead, requiredOffset + transferred);

            transferred += bytesRead;

            // Report progress
            PInvoke.CfReportProviderProgress(connectionKey, transferKey, length, transferred);
        }

        _log($"CloudSyncEngine: transferred {transferred} bytes");
    }

    /// <summary>
    /// Reports a transfer failure to the cloud filter via CF_OPERATION_TYPE_TRANSFER_DATA
    /// with a failure completion status and no data buffer. This unblocks the original I/O
    /// instead of leaving it waiting for a timeout.
    /// </summary>
    private unsafe void ReportTransferFailure(CF_CONNECTION_KEY connectionKey, long transferKey, long requestKey, long offset)
    {
        var opInfo = new CF_OPERATION_INFO
        {
            StructSize = (uint)sizeof(CF_OPERATION_INFO),
            Type = CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA,
            ConnectionKey = connectionKey,
            TransferKey = transferKey,
            RequestKey = requestKey,
        };

        // Sends no buffer and a length of 0, carrying only the failure status in CompletionStatus,
        // at the offset of the request the filter is waiting on.
        var opParams = new CF_OPERATION_PARAMETERS
        {
            ParamSize = (uint)sizeof(CF_OPERATION_PARAMETERS),
            Anonymous = new CF_OPERATION_PARAMETERS._Anonymous_e__Union
            {
                TransferData = new CF_OPERATION_PARAMETERS._Anonymous_e__Union.
                    _TransferData_e__Struct
                {
                    CompletionStatus = new NTSTATUS(unchecked((int)0xC000CF06u)),
                    Buffer = null,
                    Offset = offset,
                    Length = 0,
                },
            },
        };

        PInvoke.CfExecute(in opInfo, ref opParams);
    }

    /// <summary>
    /// Callback: sent when a fetch data operation is cancelled.
    /// Transfers are not tracked per request, so this only logs the cancellation.
    /// </summary>
    private unsafe void OnCancelFetchData(CF_CALLBACK_INFO* pCallbackInfo, CF_CALLBACK_PARAMETERS* pCallbackParameters)
    {
        _log($"CloudSyncEngine: CANCEL_FETCH_DATA received");
    }

    public void Dispose()
    {
        // Disconnects only after a successful Connect; any later Dispose call does nothing.
        if (_connected)
        {
            PInvoke.CfDisconnectSyncRoot(_connectionKey);
            _connected = false;
            _log($"CloudSyncEngine: disconnected from {_syncRootPath}");
        }
    }
}
