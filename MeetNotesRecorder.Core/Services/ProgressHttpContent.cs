/*
 * HTTP request content that copies a source stream in 64 KiB chunks and reports the running byte
 * total after each write. TryComputeLength always reports the caller-given length, so the request
 * can carry a Content-Length header. Disposing the content also disposes the source stream.
 */
using System.Net;
using System.Net.Http.Headers;

namespace MeetNotesRecorder.Core.Services;

internal sealed class ProgressHttpContent : HttpContent
{
    private const int ChunkSize = 64 * 1024;
    private readonly Stream _source;
    private readonly long _length;
    private readonly Action<long> _onBytesWritten;

    public ProgressHttpContent(Stream source, long length, Action<long> onBytesWritten)
    {
        _source = source; _length = length; _onBytesWritten = onBytesWritten;
    }

    /// <summary>
    /// The overload without a token delegates to the cancellable one with CancellationToken.None.
    /// </summary>
    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
        SerializeToStreamAsync(stream, context, CancellationToken.None);

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
    {
        var buffer = new byte[ChunkSize];
        var written = 0L;
        int read;
        while ((read = await _source.ReadAsync(buffer, ct)) > 0)
        {
            await stream.WriteAsync(buffer.AsMemory(0, read), ct);
            written += read;
            // The callback receives the cumulative total, for example 65,536 and then 131,072
            // after two full chunks, not the size of each chunk.
            _onBytesWritten(written);
        }
    }

    protected override bool TryComputeLength(out long length)
    {
        // The length comes from the constructor and is not compared with the stream's actual size.
        length = _length; return true;
    }

    protected override void Dispose(bool disposing)
    {
        // The content owns the source stream, so callers must not reuse the stream after disposing
        // the content.
        if (disposing) _source.Dispose();
        base.Dispose(disposing);
    }
}
