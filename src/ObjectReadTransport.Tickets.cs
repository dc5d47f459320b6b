/*
 * Turns the control server's JSON reply into a read ticket for one chunk of a remote file, and
 * accepts it only when every field matches what the caller asked for. A parse, missing-field,
 * type, overflow or mismatch failure leaves as an IOException that wraps the cause, so callers
 * handle one exception type.
 */
using System.Text.Json;

namespace CylaVel;
static partial class ObjectReadTransport
{
    /// <summary>
    /// A ticket is accepted only for this file generation and this chunk: a GET with the exact
    /// range and chunk hash, or a HEAD at end of file, on HTTPS (plain HTTP only between loopback
    /// hosts) and not yet expired.
    /// </summary>
    private static Ticket ParseTicket(string body, RemoteFile file, long offset, int requestedCount, Uri controlOrigin)
    {
        try
        {
            using var json = JsonDocument.Parse(body);
            SyncStateStorage.RejectDuplicateProperties(json.RootElement);
            var document = new TicketDocument { root = json.RootElement };
            // A missing "ok" throws KeyNotFoundException and a non-boolean one throws
            // InvalidOperationException; both are caught below and rewrapped.
            if (document.root.ValueKind != JsonValueKind.Object || !document.root.GetProperty("ok").GetBoolean())
                throw new InvalidDataException("Read ticket refused");
            var eof = offset == file.Size;
            var url = new Uri(RequiredString("url", ref document), UriKind.Absolute);
            // The checked cast turns a length beyond the int range into an OverflowException
            // rather than a wrapped value; at end of file no chunk hash is read.
            var ticket = new Ticket(
                RequiredString("method", ref document), url,
                document.root.TryGetProperty("range", out var range) && range.ValueKind == JsonValueKind.String ? range.GetString() : null,
                RequiredInt64("expires_at", ref document), RequiredInt64("offset", ref document),
                checked((int)RequiredInt64("length", ref document)), RequiredInt64("file_size", ref document),
                RequiredString("file_sha256", ref document), eof ? "" : RequiredString("chunk_sha256", ref document),
                RequiredInt64("revision", ref document),
                document.root.TryGetProperty("object_version_id", out var version) ? version.GetString() ?? "" : "");
            // The expected length is the request clipped to the file's end: size 1000, offset 768
            // and a request of 512 give 232 bytes and the range "bytes=768-999".
            var length = eof ? 0 : (int)Math.Min(requestedCount, file.Size - offset);
            // Plain HTTP passes only when both the ticket URL and the control origin are loopback;
            // user info or a fragment in the URL refuses the ticket.
            if (ticket.Method != (eof ? "HEAD" : "GET") || ticket.Offset != offset || ticket.Length != length
                || ticket.Range != (eof ? null : $"bytes={offset}-{offset + length - 1}")
                || ticket.FileSize != file.Size || ticket.Revision != file.Revision
                || !ticket.FileSha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)
                || (!eof && (ticket.ChunkSha256.Length != 64 || ticket.ChunkSha256.Any(c => !Uri.IsHexDigit(c))))
                || ticket.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                || url.UserInfo.Length != 0 || url.Fragment.Length != 0
                || (url.Scheme != "https" && (url.Scheme != "http" || !url.IsLoopback || !controlOrigin.IsLoopback)))
                throw new InvalidDataException("Read ticket does not match the requested chunk");
            return ticket;
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or OverflowException or InvalidDataException)
        { throw new IOException("Invalid cloud read ticket", exception); }
    }
}
