/*
 * The body of one streamed download, owning its HTTP response and client: it reports the bytes of
 * every read, reports completion once with the bytes read (complete when the whole body was read,
 * not complete when it is disposed before that), and disposes the body, response and client with
 * itself.
 */
using System.IO;
using System.Net.Http;

namespace FlickClient.CloudProvider;

public sealed class OwnedDownloadStream : Stream
{
    private readonly Stream _source;
    private readonly HttpResponseMessage _response;
    private readonly HttpClient _http;
    private readonly Action<long> _onRead;
    private readonly Action<long, bool> _onComplete;
    private readonly long? _length;
    private long _read;
    private bool _completed;

    public OwnedDownloadStream(Stream source, HttpResponseMessage response, HttpClient http, Action<long> onRead, Action<long, bool> onComplete)
    {
        _source = source;
        _response = response;
        _http = http;
        _onRead = onRead;
        _onComplete = onComplete;
        _length = response.Content.Headers.ContentLength;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _length ?? throw new NotSupportedException();
    public override long Position { get => _read; set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) => Counted(_source.Read(buffer, offset, count), count);

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        => Counted(await _source.ReadAsync(buffer, cancellationToken), buffer.Length);

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    private int Counted(int read, int requested)
    {
        _read += read;
        if (read > 0) _onRead(read);
        // Whole at the announced length, or at the end of a body sent without one.
        if (_read == _length || (read == 0 && requested > 0 && _length is null)) Complete(true);
        return read;
    }

    private void Complete(bool complete)
    {
        if (_completed) return;
        _completed = true;
        _onComplete(_read, complete);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Complete(false);
            _source.Dispose();
            _response.Dispose();
            _http.Dispose();
        }
        base.Dispose(disposing);
    }
}
