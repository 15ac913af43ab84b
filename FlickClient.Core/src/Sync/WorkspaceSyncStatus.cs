/*
 * Maps a raw sync status string, together with pause, transfer and error flags, to one of three
 * states and a short message for the user.
 */
namespace FlickClient.Core.Sync;

public sealed record WorkspaceSyncStatus(WorkspaceSyncState State, string Text)
{
    /// <summary>
    /// Checks run in a fixed order and the first match wins: paused, sign-in, offline, errors, then
    /// up to date or connecting only when nothing is transferring. Status strings must match
    /// exactly, including case.
    /// </summary>
    public static WorkspaceSyncStatus Describe(
        string status,
        bool paused = false,
        bool transferring = false,
        string? error = null)
    {
        if (paused || status == "Paused")
        {
            return new WorkspaceSyncStatus(WorkspaceSyncState.Paused, "File syncing is paused.");
        }

        if (status == "Sign-in needed")
        {
            return new WorkspaceSyncStatus(WorkspaceSyncState.Problem, "Sign in to sync your files.");
        }

        if (status == "Offline")
        {
            return new WorkspaceSyncStatus(WorkspaceSyncState.Problem, "Offline. Files will sync when reconnected.");
        }

        // A non-null error gives this result even when the status is Up to date, but a paused,
        // sign-in or offline result is chosen first.
        if (error is not null || status is "Needs attention" or "Failed" or "Conflict" or "Access removed")
        {
            return new WorkspaceSyncStatus(WorkspaceSyncState.Problem, "Files need attention.");
        }

        if (status == "Up to date" && !transferring)
        {
            return new WorkspaceSyncStatus(WorkspaceSyncState.Current, "All files are up-to-date.");
        }

        if (status == "Connecting" && !transferring)
        {
            return new WorkspaceSyncStatus(WorkspaceSyncState.Syncing, "Connecting to your workspace…");
        }

        // Any other status, including unknown strings, and Up to date or Connecting while a
        // transfer runs, all fall through to this message.
        return new WorkspaceSyncStatus(WorkspaceSyncState.Syncing, "Files are currently syncing.");
    }
}
