/*
 * Shows each folder's cover from Flick as its icon in Explorer: the cover PNG, wrapped in an .ico,
 * goes to Flick/Icons/<id>.ico under local app data, and the folder gets a hidden desktop.ini
 * naming it, the exact text DeletedFolderRecovery recognises. A folder whose cover is gone loses
 * both. A failing folder is logged and the others continue.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using FlickClient.Core.Api;
using FlickClient.Core.Sync;

namespace FlickClient.CloudProvider;

public sealed class FolderImages(FlickApiClient api, Action<string> log)
{
    public async Task RefreshAsync(string groupId, string root, IReadOnlyList<TrackedItem> folders, CancellationToken ct)
    {
        var icons = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Flick", "Icons");
        foreach (var folder in folders)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var path = WorkspaceState.WithinRoot(root, folder.RelativePath);
                if (!Directory.Exists(path)) continue;
                var icon = Path.Combine(icons, folder.Id + ".ico");
                var ini = Path.Combine(path, "desktop.ini");
                var text = "[.ShellClassInfo]\r\nIconResource=" + icon + ",0\r\n";
                var cover = await api.FolderCoverAsync(folder.Id, ct);
                if (cover is null)
                {
                    // Only Flick's own desktop.ini is removed.
                    if (File.Exists(ini) && File.ReadAllText(ini) == text)
                    {
                        File.SetAttributes(ini, FileAttributes.Normal);
                        File.Delete(ini);
                        File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.System);
                    }
                    File.Delete(icon);
                    continue;
                }
                Directory.CreateDirectory(icons);
                var bytes = Icon(cover);
                if (!File.Exists(icon) || !File.ReadAllBytes(icon).AsSpan().SequenceEqual(bytes)) await File.WriteAllBytesAsync(icon, bytes, ct);
                if (File.Exists(ini) && File.ReadAllText(ini) == text) continue;
                // A hidden file cannot be overwritten on Windows until its attributes are cleared.
                if (File.Exists(ini)) File.SetAttributes(ini, FileAttributes.Normal);
                // UTF-16 with a BOM, so Explorer reads a non-ASCII profile path correctly.
                File.WriteAllText(ini, text, Encoding.Unicode);
                File.SetAttributes(ini, FileAttributes.Hidden | FileAttributes.System);
                // Explorer reads desktop.ini only in a System or ReadOnly folder; System keeps it writable.
                File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.System);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log($"Folder preview {folder.RelativePath} ({groupId}): {ex.Message}");
            }
        }
    }

    /// <summary>An .ico holding the PNG as its one image, sized from the PNG header (0 means 256 or more).</summary>
    private static byte[] Icon(byte[] png)
    {
        var icon = new byte[22 + png.Length];
        var span = icon.AsSpan();
        BinaryPrimitives.WriteUInt16LittleEndian(span[2..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(span[4..], 1);
        span[6] = (byte)Math.Min(BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), 256);
        span[7] = (byte)Math.Min(BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)), 256);
        BinaryPrimitives.WriteUInt16LittleEndian(span[10..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(span[12..], 32);
        BinaryPrimitives.WriteInt32LittleEndian(span[14..], png.Length);
        BinaryPrimitives.WriteInt32LittleEndian(span[18..], 22);
        png.CopyTo(span[22..]);
        return icon;
    }
}
