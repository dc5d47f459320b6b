/*
 * Exposes a remote file as a read-only, seekable stream that fetches data in aligned 256 KiB
 * blocks through the readRange delegate and caches only the latest block. Each read first calls
 * ensureOnline, then copies from the cached block, refetching whenever the position leaves it. The
 * lease stream stays open until this stream is disposed.
 */
namespace CylaVel;

internal sealed class OnlineReadStream : Stream
{
    internal const int BlockSize = 256 * 1024;
    private readonly FileStream lease;
    private readonly RemoteFile file;
    private readonly Func<RemoteFile, long, int, byte[]> readRange;
    private readonly Action ensureOnline;
    private byte[]? block;
    private long blockOffset;
    private long position;
    private bool disposed;

    public OnlineReadStream(FileStream lease, RemoteFile file, Func<RemoteFile, long, int, byte[]> readRange, Action ensureOnline)
    {
        this.lease = lease;
        this.file = file;
        this.readRange = readRange;
        this.ensureOnline = ensureOnline;
        // With block null, a negative offset marks that nothing is cached, so the first read
        // always fetches.
        blockOffset = -1;
    }
    internal FileStream Lease => lease;
    public override bool CanRead => !disposed;
    public override bool CanSeek => !disposed;
    public override bool CanWrite => false;
    public override long Length => file.Size;
    /// <summary>
    /// Positions past Length are allowed; Read then returns 0 because its loop never runs.
    /// </summary>
    public override long Position { get => position; set { if (value < 0) throw new ArgumentOutOfRangeException(nameof(value)); position = value; } }
    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
    public int Read(Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ensureOnline();
        var total = 0;
        while (!destination.IsEmpty && position < file.Size)
        {
            if (block is null || position < blockOffset || position >= blockOffset + block.Length)
            {
                // Rounds down to a block boundary: position 300000 gives start 262144, and for a
                // 400000-byte file the request is 137856 bytes.
                var start = position / BlockSize * BlockSize;
                var bytes = readRange(file, start, (int)Math.Min(BlockSize, file.Size - start));
                // The delegate must return exactly the requested length; anything else aborts the
                // read.
                if (bytes.Length != Math.Min(BlockSize, file.Size - start)) throw new IOException("Short online read");
                blockOffset = start; block = bytes;
            }
            var within = (int)(position - blockOffset);
            var count = Math.Min(destination.Length, block.Length - within);
            block.AsSpan(within, count).CopyTo(destination);
            position += count; total += count; destination = destination[count..];
        }
        return total;
    }
    public override long Seek(long offset, SeekOrigin origin)
    {
        var origin0 = origin switch
        {
            SeekOrigin.Begin => 0,
            SeekOrigin.Current => Position,
            SeekOrigin.End => Length,
            _ => throw new ArgumentOutOfRangeException(nameof(origin))
        };
        // checked makes an overflowing target throw, and the Position setter rejects negative
        // results.
        Position = checked(origin0 + offset);
        return Position;
    }
    public override void Flush() { }
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException("Read-only handle");
    public override void SetLength(long value) => throw new NotSupportedException("Read-only handle");
    protected override void Dispose(bool disposing)
    {
        // The disposed flag makes this run once; the cached bytes are zeroed before the block is
        // dropped and the lease closed.
        if (disposing && !disposed) { disposed = true; if (block is not null) Array.Clear(block); block = null; lease.Dispose(); }
        base.Dispose(disposing);
    }
}
