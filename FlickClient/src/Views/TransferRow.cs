/*
 * Immutable display row for one file transfer, whose available actions are recomputed on every
 * read from status, pending state, item-id presence and the error flag.
 */
using FlickClient.Core.Sync;

namespace FlickClient.Views;

public sealed record TransferRow(
    string Id,
    string Name,
    string Detail,
    string Status,
    string Size,
    double Progress,
    string Symbol,
    string Color,
    string Path,
    bool Pending,
    string? ItemId = null,
    bool HasError = false)
{
    public TransferActions Actions => TransferActions.For(Status, Pending, ItemId is not null, HasError);
    public bool HasActions => Actions.HasActions;
}
