/*
 * Deletes local folders of groups that were in the previous list but not in the current one,
 * matching names case-insensitively.
 */
using FlickClient.Core.Api.Models;

namespace FlickClient.Core.Sync;

public static class GroupRoots
{
  // Desktop roots are one level deep. Keep any directory that still has content
  // so a rename or deletion can never take local work with it.
  public static void RemoveEmptyFormerRoots(string root, IEnumerable<Group> previous, IEnumerable<Group> current)
  {
    var names = new HashSet<string>(current.Select(g => g.Name), StringComparer.OrdinalIgnoreCase);
    foreach (var name in previous.Select(g => g.Name).Distinct(StringComparer.OrdinalIgnoreCase).Where(n => !names.Contains(n)))
    {
      // The name is made safe and resolved inside root before the folder is checked for existence
      // and emptiness.
      var path = WorkspaceState.WithinRoot(root, WorkspaceState.SafeName(name));
      if (Directory.Exists(path) &&
          !Directory.EnumerateFileSystemEntries(path).Any())
        Directory.Delete(path);
    }
  }
}
