/*
 * Declares a record for import leases, compared by value, and an IOException subtype that generic
 * I/O handlers also catch.
 */
using System.IO;

namespace FlickClient.Core.Sync;

public sealed record ImportLease(string Id, string LeaseId, string RelativePath, string GroupId, string FolderId);

public sealed class WindowsNameException : IOException
{
    public WindowsNameException(string message) : base(message) { }
}
