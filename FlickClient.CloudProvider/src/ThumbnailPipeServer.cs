/*
 * Serves placeholder thumbnails from the Flick service to Explorer's thumbnail handler, which runs
 * in another process, over the named pipe "FlickThumbnails-<user name>" (current user only; on
 * Linux a Unix socket). One request per connection: the client writes the file's full path as one
 * UTF-8 line ending in \n; the server answers a 4-byte little-endian length and that many image
 * bytes, or a length of 0 when the path is in no workspace, is not a Flick placeholder, the service
 * has no thumbnail for it, or the lookup fails. Each connection is answered on its own task.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text;
using FlickClient.Core.Api;

namespace FlickClient.CloudProvider;

/// <param name="resolve">The API client of the workspace holding a path, or null.</param>
public sealed class ThumbnailPipeServer(Func<string, FlickApiClient?> resolve, Action<string> log) : IDisposable
{
    private readonly CancellationTokenSource _cts = new();

    public void Start() => _ = Task.Run(() => ListenAsync(_cts.Token));

    public void Dispose() => _cts.Cancel();

    /// <summary>The cloud file id in the placeholder's "file:" identity; null for anything else.</summary>
    public static string? GetFileIdFromPlaceholder(string path)
        => LocalFiles.Placeholder(path)?.Identity is { } identity && identity.StartsWith("file:") ? identity[5..] : null;

    private async Task ListenAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var pipe = new NamedPipeServerStream("FlickThumbnails-" + Environment.UserName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                try { await pipe.WaitForConnectionAsync(ct); }
                catch { await pipe.DisposeAsync(); throw; }
                _ = ServeAsync(pipe, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { log($"Thumbnails: {ex.Message}"); }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using var _ = pipe;
        byte[]? image = null;
        try
        {
            var path = await new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true).ReadLineAsync(ct);
            if (path is not null && resolve(path) is { } api && GetFileIdFromPlaceholder(path) is { } id)
                image = await api.ThumbnailAsync(id, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { log($"Thumbnail: {ex.Message}"); }
        try
        {
            var answer = new byte[4 + (image?.Length ?? 0)];
            BinaryPrimitives.WriteInt32LittleEndian(answer, image?.Length ?? 0);
            image?.CopyTo(answer, 4);
            await pipe.WriteAsync(answer, ct);
        }
        catch (IOException) { } // the handler stopped waiting
    }
}
