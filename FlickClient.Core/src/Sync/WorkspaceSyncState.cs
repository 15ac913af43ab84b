/*
 * Four sync states kept per workspace; Current is zero, so it is the default value.
 */
namespace FlickClient.Core.Sync;

public enum WorkspaceSyncState
{
    Current,
    Syncing,
    Paused,
    Problem,
}
