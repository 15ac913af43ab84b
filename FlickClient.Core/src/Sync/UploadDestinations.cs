/*
 * Checks where uploads may go: the message shown when the account has no group to upload into,
 * and the group an upload names, which must be one of the account's groups.
 */
using FlickClient.Core.Api.Models;

namespace FlickClient.Core.Sync;

public static class UploadDestinations
{
    /// <summary>The message for the account's group list when it holds no group to upload into.</summary>
    public static string Unavailable(IReadOnlyCollection<Group> groups) =>
        "You are not a member of any group in this workspace. Ask a workspace admin to add you to a group. Your local files are kept.";

    public static Group RequireGroup(IReadOnlyCollection<Group> groups, string groupId) =>
        groups.FirstOrDefault(group => group.Id == groupId)
        ?? throw new IOException(groups.Count == 0 ? Unavailable(groups) : "You no longer have access to this group. Choose another group.");
}
