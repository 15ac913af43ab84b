/*
 * Stand-in for the Windows Cloud Files API generated bindings (CsWin32): the
 * Windows.Win32.Storage.CloudFilters structs, enums, flags and the CF_CALLBACK delegate, with only
 * the members that FlickClient.CloudProvider uses, in the order and names CsWin32 generates.
 */
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;

namespace Windows.Win32.Storage.CloudFilters;

/// <summary>
/// Declares the Cloud Files delegate, structs and enums with fewer members than Windows defines.
/// Many structs, among them CF_CALLBACK_INFO, CF_CALLBACK_PARAMETERS, CF_OPERATION_INFO,
/// CF_SYNC_REGISTRATION, CF_HYDRATION_POLICY and CF_PLACEHOLDER_STANDARD_INFO, hold only some of
/// the fields the Windows structs have. Their sizes and field offsets therefore differ from the
/// native layouts, including where the trailing identity byte sits.
/// </summary>
public unsafe delegate void CF_CALLBACK(CF_CALLBACK_INFO* CallbackInfo, CF_CALLBACK_PARAMETERS* CallbackParameters);

public struct CF_CONNECTION_KEY
{
    public long Internal;
}

public struct CF_CALLBACK_REGISTRATION
{
    public CF_CALLBACK_TYPE Type;
    public CF_CALLBACK? Callback;
}

public enum CF_CALLBACK_TYPE
{
    CF_CALLBACK_TYPE_FETCH_DATA = 0,
    CF_CALLBACK_TYPE_CANCEL_FETCH_DATA = 2,
    CF_CALLBACK_TYPE_NONE = -1,
}

public unsafe struct CF_CALLBACK_INFO
{
    public CF_CONNECTION_KEY ConnectionKey;
    public void* FileIdentity;
    public uint FileIdentityLength;
    public long TransferKey;
    public long RequestKey;
}

public struct CF_CALLBACK_PARAMETERS
{
    public _Anonymous_e__Union Anonymous;

    public struct _Anonymous_e__Union
    {
        public _FetchData_e__Struct FetchData;

        public struct _FetchData_e__Struct
        {
            public long RequiredFileOffset;
            public long RequiredLength;
        }
    }
}

[Flags]
public enum CF_CONNECT_FLAGS
{
    CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO = 2,
    CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH = 4,
}

public enum CF_OPERATION_TYPE
{
    CF_OPERATION_TYPE_TRANSFER_DATA = 0,
}

public struct CF_OPERATION_INFO
{
    public uint StructSize;
    public CF_OPERATION_TYPE Type;
    public CF_CONNECTION_KEY ConnectionKey;
    public long TransferKey;
    public long RequestKey;
}

public struct CF_OPERATION_PARAMETERS
{
    public uint ParamSize;
    public _Anonymous_e__Union Anonymous;

    public struct _Anonymous_e__Union
    {
        public _TransferData_e__Struct TransferData;

        public unsafe struct _TransferData_e__Struct
        {
            public NTSTATUS CompletionStatus;
            public void* Buffer;
            public long Offset;
            public long Length;
        }
    }
}

public struct CF_FS_METADATA
{
    public FILE_BASIC_INFO BasicInfo;
    public long FileSize;
}

public unsafe struct CF_PLACEHOLDER_CREATE_INFO
{
    public PCWSTR RelativeFileName;
    public CF_FS_METADATA FsMetadata;
    public void* FileIdentity;
    public uint FileIdentityLength;
    public CF_PLACEHOLDER_CREATE_FLAGS Flags;
    public HRESULT Result;
}

[Flags]
public enum CF_PLACEHOLDER_CREATE_FLAGS
{
    CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC = 2,
}

[Flags]
public enum CF_CREATE_FLAGS
{
    CF_CREATE_FLAG_NONE = 0,
}

[Flags]
public enum CF_OPEN_FILE_FLAGS
{
    CF_OPEN_FILE_FLAG_NONE = 0,
    CF_OPEN_FILE_FLAG_EXCLUSIVE = 1,
    CF_OPEN_FILE_FLAG_WRITE_ACCESS = 2,
}

public enum CF_PLACEHOLDER_INFO_CLASS
{
    CF_PLACEHOLDER_INFO_STANDARD = 1,
}

/// <summary>Followed in the caller's buffer by the rest of the FileIdentityLength identity bytes.</summary>
public struct CF_PLACEHOLDER_STANDARD_INFO
{
    public long OnDiskDataSize;
    public CF_PIN_STATE PinState;
    public CF_IN_SYNC_STATE InSyncState;
    public uint FileIdentityLength;
    public byte FileIdentity;
}

public enum CF_PIN_STATE
{
    CF_PIN_STATE_UNSPECIFIED = 0,
    CF_PIN_STATE_PINNED = 1,
    CF_PIN_STATE_UNPINNED = 2,
}

public enum CF_IN_SYNC_STATE
{
    CF_IN_SYNC_STATE_NOT_IN_SYNC = 0,
    CF_IN_SYNC_STATE_IN_SYNC = 1,
}

[Flags]
public enum CF_SET_IN_SYNC_FLAGS
{
    CF_SET_IN_SYNC_FLAG_NONE = 0,
}

[Flags]
public enum CF_SET_PIN_FLAGS
{
    CF_SET_PIN_FLAG_NONE = 0,
    CF_SET_PIN_FLAG_RECURSE = 1,
}

public struct CF_FILE_RANGE
{
    public long StartingOffset;
    public long Length;
}

[Flags]
public enum CF_UPDATE_FLAGS
{
    CF_UPDATE_FLAG_MARK_IN_SYNC = 2,
    CF_UPDATE_FLAG_DEHYDRATE = 4,
    CF_UPDATE_FLAG_CLEAR_IN_SYNC = 0x40,
}

[Flags]
public enum CF_CONVERT_FLAGS
{
    CF_CONVERT_FLAG_NONE = 0,
    CF_CONVERT_FLAG_MARK_IN_SYNC = 1,
}

[Flags]
public enum CF_HYDRATE_FLAGS
{
    CF_HYDRATE_FLAG_NONE = 0,
}

[Flags]
public enum CF_DEHYDRATE_FLAGS
{
    CF_DEHYDRATE_FLAG_NONE = 0,
}

public unsafe struct CF_SYNC_REGISTRATION
{
    public uint StructSize;
    public PCWSTR ProviderName;
    public void* SyncRootIdentity;
    public uint SyncRootIdentityLength;
}

public struct CF_SYNC_POLICIES
{
    public uint StructSize;
    public CF_HYDRATION_POLICY Hydration;
    public CF_POPULATION_POLICY Population;
}

public struct CF_HYDRATION_POLICY
{
    public CF_HYDRATION_POLICY_PRIMARY Primary;
}

public enum CF_HYDRATION_POLICY_PRIMARY : ushort
{
    CF_HYDRATION_POLICY_FULL = 2,
}

public struct CF_POPULATION_POLICY
{
    public CF_POPULATION_POLICY_PRIMARY Primary;
}

public enum CF_POPULATION_POLICY_PRIMARY : ushort
{
    CF_POPULATION_POLICY_ALWAYS_FULL = 3,
}

[Flags]
public enum CF_REGISTER_FLAGS
{
    CF_REGISTER_FLAG_UPDATE = 1,
}

public enum CF_SYNC_ROOT_INFO_CLASS
{
    CF_SYNC_ROOT_INFO_BASIC = 0,
}

/// <summary>Followed in the caller's buffer by the rest of the sync root's identity bytes.</summary>
public struct CF_SYNC_ROOT_BASIC_INFO
{
    public long SyncRootFileId;
    public byte SyncRootIdentity;
}
