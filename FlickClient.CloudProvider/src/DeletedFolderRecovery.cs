/*
 * Deletes a folder only if it is a real directory, not a reparse point, and is either empty or
 * holds just a small desktop.ini whose text matches exactly the icon entry built from id. Returns
 * true only when the folder was removed.
 */
using System;
using System.IO;
using System.Linq;

namespace FlickClient.CloudProvider;

public static class DeletedFolderRecovery
{
    /// <summary>Deletes folder only after proving it is an empty non-reparse Flick-only folder.</summary>
    public static bool RemoveEmpty(string folder, string id)
    {
        // A missing folder or a reparse point returns false without changing anything.
        if (!Directory.Exists(folder) ||
            (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return false;
        var entries = Directory.EnumerateFileSystemEntries(folder).ToArray();

        if (entries.Length == 1 &&
            Path.GetFileName(entries[0]).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
        {
            var ini = entries[0];
            // The ini must be a plain file of at most 2048 bytes before it is read and compared.
            if ((File.GetAttributes(ini) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 ||
                new FileInfo(ini).Length > 2048)
                return false;

            var iconPath = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Flick", "Icons", id + ".ico");
            // For id abc the expected text is the [.ShellClassInfo] header, then IconResource=
            // followed by the local icon path ending in abc.ico,0, with each line ending in CRLF;
            // case is ignored.
            var expectedIni = "[.ShellClassInfo]\r\nIconResource=" + iconPath + ",0\r\n";
            if (!string.Equals(File.ReadAllText(ini), expectedIni, StringComparison.OrdinalIgnoreCase))
                return false;

            // Resetting to Normal clears read-only, which would otherwise make File.Delete fail.
            File.SetAttributes(ini, FileAttributes.Normal);
            File.Delete(ini);
        }
        // Checked again after the ini is removed; any other entry, including one added in the
        // meantime, stops the deletion.
        if (Directory.EnumerateFileSystemEntries(folder).Any()) return false;

        // The original attributes are kept so a failed delete restores them before rethrowing.
        var attributes = File.GetAttributes(folder);
        try
        {
            File.SetAttributes(folder, attributes & ~FileAttributes.ReadOnly);
            // Non-recursive, so the delete fails instead of removing anything that appeared after
            // the emptiness check.
            Directory.Delete(folder, false);
            return true;
        }
        catch { if (Directory.Exists(folder)) File.SetAttributes(folder, attributes); throw; }
    }
}
