/*
 * Stand-in for the Windows Cloud Files API generated bindings (CsWin32): the few
 * Windows.Win32.Storage.FileSystem types that placeholder metadata and file ids use.
 */
namespace Windows.Win32.Storage.FileSystem;

public struct FILE_BASIC_INFO
{
    /// <summary>Windows file times (100-ns ticks since 1601 UTC); 0 leaves a time unchanged.</summary>
    public long CreationTime;
    public long LastAccessTime;
    public long LastWriteTime;
    public long ChangeTime;
    public uint FileAttributes;
}

[Flags]
public enum FILE_ATTRIBUTE_FLAGS : uint
{
    FILE_ATTRIBUTE_DIRECTORY = 0x10,
    FILE_ATTRIBUTE_NORMAL = 0x80,
}

public struct BY_HANDLE_FILE_INFORMATION
{
    public uint dwVolumeSerialNumber;
    public uint nFileIndexHigh;
    public uint nFileIndexLow;
}
