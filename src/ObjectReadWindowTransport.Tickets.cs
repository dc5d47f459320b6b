using System.Text.Json;

namespace CylaVel
{
    internal sealed partial class ObjectReadWindowTransport
    {
        /// <summary>
        /// Progress is the number of bytes of this read received so far.
        /// </summary>
        public Task<byte[]> ReadRangeAsync(RemoteFile file, long offset, int count, Action<long>? progress, CancellationToken cancellationToken) =>
            ReadAsync(file, offset, count, cancellationToken, progress is null ? null : (received, _) => progress(received));

        /// <summary>
        /// A window ticket must be for exactly the window this read needs: the file's own object,
        /// the aligned start, the full window length (nothing at end of file, which is a HEAD),
        /// one block hash per 256 KiB and an expiry still ahead.
        /// </summary>
        private Ticket Parse(ReadOnlyMemory<byte> metadata, RemoteFile file, long offset)
        {
            try
            {
                using var document = JsonDocument.Parse(metadata);
                SyncStateStorage.RejectDuplicateProperties(document.RootElement);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.GetProperty("ok").GetBoolean()) throw new IOException("Read authorization refused");
                var eof = offset == file.Size;
                var start = eof ? file.Size : offset / _windowBytes * _windowBytes;
                var length = eof ? 0 : (int)Math.Min(_windowBytes, file.Size - start);
                var method = root.GetProperty("method").GetString();
                var url = new Uri(root.GetProperty("url").GetString()!, UriKind.Absolute);
                var chunks = root.GetProperty("chunks").EnumerateArray().Select(chunk => chunk.GetString()!).ToArray();
                var ticket = new Ticket(method!, url, root.GetProperty("expires_at").GetInt64(), root.GetProperty("offset").GetInt64(),
                    root.GetProperty("length").GetInt32(), root.GetProperty("version_id").GetString() ?? "", chunks);
                if (ticket.Method != (eof ? "HEAD" : "GET") || ticket.Offset != start || ticket.Length != length
                    || url.GetLeftPart(UriPartial.Authority) != _target.Endpoint.GetLeftPart(UriPartial.Authority)
                    || url.AbsolutePath != _target.ObjectPath(file.Sha256) || url.UserInfo.Length != 0 || url.Fragment.Length != 0
                    || ticket.Expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                    || chunks.Length != (length + BlockBytes - 1) / BlockBytes
                    || chunks.Any(chunk => chunk.Length != 64 || chunk.Any(c => !Uri.IsHexDigit(c))))
                    throw new IOException("Read authorization does not match the requested window");
                return ticket;
            }
            catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or UriFormatException)
            { throw new IOException("Invalid read authorization", exception); }
        }
    }
}
