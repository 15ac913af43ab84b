/*
 * Four overall sync states with implicit values, so UpToDate is zero and therefore the enum's
 * default.
 */
namespace FlickClient.Core.Sync;

public enum SyncStatusType
{
    UpToDate,
    Syncing,
    Error,
    Offline,
}
