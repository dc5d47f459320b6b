/*
 * Reads a byte range of a cloud object in two steps. It asks the control server for a signed
 * access description, then fetches that URL with a separate data client. Status, length,
 * Content-Range, metadata headers and a SHA-256 of the chunk are checked before any bytes are
 * returned. Reads go by 262144-byte chunks, and an offset equal to the file size sends a HEAD
 * request that only verifies the object's identity. Ticket fields come from JSON through the
 * RequiredString and RequiredInt64 helpers.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace CylaVel;
static partial class ObjectReadTransport
{
    /// <summary>
    /// Redirects, decompression and cookies are off, so the headers and bytes checked are exactly
    /// what the signed URL returns; each request times out after 20 seconds.
    /// </summary>
    public static HttpClient CreateDataClient()
    {
        var client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false
        })
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        return client;
    }

    public static async Task<byte[]> ReadAsync(
        HttpClient controlClient, HttpClient dataClient, string baseUrl,
        RemoteFile file, long offset, int count, CancellationToken cancellationToken)
    {
        // Offsets must fall on a chunk boundary unless they sit at end of file; e.g. offset 524288
        // with count 4096 passes, while offset 1000 throws.
        if (offset < 0 || offset > file.Size || count < 1 ||
            count > 262144 ||
            (offset != file.Size && (offset % 262144) != 0))
            throw new IOException("Invalid object read range");
        // A whole chunk is requested and later trimmed; e.g. count 4096 at offset 0 asks for
        // 262144 bytes and returns the first 4096.
        var requestedCount = offset == file.Size ? count : 262144;
        var controlOrigin = new Uri(baseUrl.TrimEnd('/') + "/", UriKind.Absolute);
        var ticketUrl = baseUrl.TrimEnd('/') +
            "/api/agent/object_read_ticket.php?path=" + Uri.EscapeDataString(file.Path) +
            $"&revision={file.Revision}&offset={offset}&length={requestedCount}" +
            "&sha256=" + Uri.EscapeDataString(file.Sha256.ToLowerInvariant());
        using var ticketResponse = await controlClient.GetAsync(
            ticketUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!ticketResponse.IsSuccessStatusCode)
            throw new HttpRequestException(
                "ไม่สามารถขอสิทธิ์อ่านไฟล์จากคลาวด์ได้",
                null).WithStatus(ticketResponse.StatusCode);
        var ticketBody = await ticketResponse.Content.ReadAsStringAsync(cancellationToken);

        var ticket = ParseTicket(ticketBody, file, offset, requestedCount, controlOrigin);
        using var request = new HttpRequestMessage(new HttpMethod(ticket.Method), ticket.Url);
        // The ticket's Range header is added without validation; if the header collection still
        // rejects it, the read fails.
        if (ticket.Range is not null && !request.Headers.TryAddWithoutValidation("Range", ticket.Range))
            throw new IOException("Invalid signed range header");
        using var response = await dataClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (ticket.Method == "HEAD")
        {
            if (response.StatusCode != HttpStatusCode.OK ||
                response.Content.Headers.ContentLength != file.Size)
                throw new IOException("Cloud object identity does not match the requested file");
            ValidateIdentityHeaders(response, ticket);
            return [];
        }
        if (response.StatusCode != HttpStatusCode.PartialContent ||
            response.Content.Headers.ContentLength != ticket.Length)
            throw new IOException("Cloud object returned an invalid range");
        var contentRange = response.Content.Headers.ContentRange;
        // The range must match the ticket exactly, including the total object size, so a partial
        // range or a differently sized object is rejected.
        if (contentRange?.From != ticket.Offset ||
            contentRange.To != ticket.Offset + ticket.Length - 1 ||
            contentRange.Length != ticket.FileSize)
            throw new IOException("Cloud object range identity is incomplete");
        ValidateIdentityHeaders(response, ticket);
        using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        var bytes = new byte[ticket.Length];
        await input.ReadExactlyAsync(bytes, cancellationToken);
        // A one-byte read after the exact read catches a body longer than its declared length.
        var sentinel = new byte[1];
        if (await input.ReadAsync(sentinel, cancellationToken) != 0 ||
            !Convert.ToHexString(SHA256.HashData(bytes))
                .Equals(ticket.ChunkSha256, StringComparison.OrdinalIgnoreCase))
        {
            // The buffer is zeroed before throwing so data that failed the check does not stay in
            // it.
            Array.Clear(bytes);
            throw new IOException("Cloud object range failed its integrity check");
        }
        return bytes.Length <= count ? bytes : bytes.AsSpan(0, count).ToArray();
    }

    private static void ValidateIdentityHeaders(
        HttpResponseMessage response, Ticket ticket)
    {
        if (!SingleHeader(response, "x-amz-meta-veltemex-sha256")
                .Equals(ticket.FileSha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Cloud object checksum metadata does not match");
        // The version is compared only when the ticket supplied one.
        if (ticket.ObjectVersionId.Length > 0 &&
            SingleHeader(response, "x-amz-version-id") != ticket.ObjectVersionId)
            throw new IOException("Cloud object version changed");
    }

    /// <summary>
    /// Yields the value only when the header appears exactly once; a missing or repeated header
    /// gives an empty string.
    /// </summary>
    private static string SingleHeader(HttpResponseMessage response, string name) =>
        response.Headers.TryGetValues(name, out var values) &&
        values.Take(2).ToArray() is [var value] ? value : "";

    private sealed record Ticket(
        string Method, Uri Url, string? Range, long ExpiresAt,
        long Offset, int Length, long FileSize, string FileSha256,
        string ChunkSha256, long Revision, string ObjectVersionId);

    [StructLayout(LayoutKind.Auto)]
    private struct TicketDocument
    {
        public JsonElement root;
    }

    /// <summary>
    /// Throws InvalidDataException naming the field when it is absent or not a JSON string.
    /// </summary>
    private static string RequiredString(string name, ref TicketDocument document)
    {
        if (!document.root.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("Missing ticket field " + name);
        return v.GetString()!;
    }
    /// <summary>
    /// Also fails when the value is not a whole number that fits in Int64.
    /// </summary>
    private static long RequiredInt64(string name, ref TicketDocument document)
    {
        if (!document.root.TryGetProperty(name, out var v) || !v.TryGetInt64(out var n))
            throw new InvalidDataException("Missing ticket field " + name);
        return n;
    }
}
