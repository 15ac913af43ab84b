/*
 * Decides which actions a transfer row offers: queued uploads and history entries of a known item
 * can be shown in Explorer, known items opened on Flick, failed uploads retried, an upload in
 * conflict saved as a copy, and any error copied.
 */
namespace FlickClient.Core.Sync;

public sealed record TransferActions(bool ShowInExplorer, bool ViewOnFlick, bool Retry, bool SaveCopy, bool CopyError)
{
    public bool HasActions => ShowInExplorer || ViewOnFlick || Retry || SaveCopy || CopyError;

    /// <summary>
    /// A conflict is settled by saving a copy, so retrying it, which would meet the same conflict,
    /// is not offered.
    /// </summary>
    public static TransferActions For(string status, bool pending, bool hasItemId, bool hasError) => new(
        ShowInExplorer: pending || hasItemId,
        ViewOnFlick: hasItemId,
        Retry: pending && hasError && status != "Conflict",
        SaveCopy: pending && status == "Conflict",
        CopyError: hasError);
}
