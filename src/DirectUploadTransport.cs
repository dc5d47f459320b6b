/*
 * Uploads a local file straight to object storage, with a separate control endpoint that grants
 * and commits the transfer. UploadAsync hashes the file once into a manifest of SHA-256 digests:
 * one for the whole file, one per 16 MiB part and one per 256 KiB block. It sends that manifest in
 * a begin request and then follows the server's status: return a result already committed, finish
 * a verified upload, or send the data. Single-part files go up as one PUT, and larger ones as
 * numbered parts, two at a time, with signed tickets fetched through one shared gate. Each PUT
 * checks its ticket against the manifest and rehashes the bytes as they go out, and the final
 * commit reply must match the manifest.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace CylaVel;

internal static class DirectUploadTransport
{
    /// <summary>
    /// Part size of 16 MiB; the server must echo it as part_bytes, and it also sets the ceiling of
    /// 10000 parts checked in CaptureAsync.
    /// </summary>
    internal const int PartBytes = 16777216;
    /// <summary>
    /// Block size of 256 KiB, used for the manifest's chunk digests, the file stream buffer and
    /// each read while a part is sent; a full part holds 64 blocks.
    /// </summary>
    private const int BlockBytes = 262144;
    // Synchronous APIs are forbidden for object payload I/O in the sync engine.

    public static HttpClient CreateDataClient() => new(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None, UseCookies = false })
    { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Returns the committed UploadResponse, or one carrying only Error when the control endpoint
    /// refuses a request. Reply shapes the code cannot read become IOException, and the file stays
    /// open until the method ends so every PUT reads through the same handle.
    /// </summary>
    public static async Task<UploadResponse> UploadAsync(HttpClient control, HttpClient data, string baseUrl, DirectUploadTarget target, string localPath, string relativePath, long previousRevision, string operationId, CancellationToken ct, Action<long, long>? progress = null, bool postgresControl = false)
    {
        // The operation id must be exactly 32 lowercase hex digits; it goes out with begin as
        // operation_id.
        if (operationId is null || !Regex.IsMatch(operationId, "^[a-f0-9]{32}$"))
            throw new IOException("A durable upload operation identity is required");
        // FileShare.Read admits other readers but keeps writers out while the upload runs, and
        // PartContent reads parts by offset from this one handle.
        var input = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, BlockBytes, FileOptions.RandomAccess | FileOptions.Asynchronous);
        try
        {
            // The manifest is fixed before begin, and PartContent compares each part against it,
            // so edits made after this point fail the send.
            var manifest = await CaptureAsync(input, ct);
            var reporter = new Progress(manifest, progress);
            try
            {
                var begin = await ControlAsync(control, baseUrl, new { action = "begin", path = relativePath, previous_revision = previousRevision, operation_id = operationId, manifest }, ct, postgresControl);
                var id = Text(begin, "upload_id");
                // Session ids are 64 lowercase hex digits; anything else stops the upload before
                // any data moves.
                if (!Regex.IsMatch(id, "^[a-f0-9]{64}$")) throw new IOException("Invalid upload session identity");
                var status = Text(begin, "status");
                if (status == "completed") return Accepted(begin, manifest, reporter);
                // A verified or completing session already holds its data, so only the commit is
                // repeated.
                if (status is "verified" or "completing")
                {
                    var resumed = await ControlAsync(control, baseUrl, new { action = "complete", upload_id = id }, ct, postgresControl);
                    return Accepted(resumed, manifest, reporter);
                }
                // Any other status, or a part size or count that differs from the manifest, means
                // the two sides split the file differently; for example, a 40 MiB file needs
                // part_count 3.
                if (status != "uploading" || Integer(begin, "part_bytes") != PartBytes || Integer(begin, "part_count") != manifest.Parts.Count)
                    throw new IOException("Unexpected upload transfer contract");
                // A single part covers files up to 16 MiB, empty ones included, and uses a plain
                // PUT with no partNumber or uploadId.
                if (manifest.Parts.Count == 1)
                {
                    string etag = null;
                    for (var attempt = 0; ; attempt++)
                    {
                        // The first attempt uses the ticket from begin; retries ask inspect for a
                        // fresh reply, which may also show that the upload is already committed.
                        var ticketReply = attempt == 0 ? begin : await ControlAsync(control, baseUrl, new { action = "inspect", upload_id = id }, ct, postgresControl);
                        if (Text(ticketReply, "status") == "completed") return Accepted(ticketReply, manifest, reporter);
                        // Up to three attempts: retryable status codes and timeouts not caused by
                        // ct wait 1 s, then 2 s, and the third failure propagates.
                        try { etag = await PutAsync(data, target, ticketReply.GetProperty("ticket"), manifest, 0, null, input.SafeFileHandle, reporter, ct); break; }
                        catch (HttpRequestException failure) when (attempt < 2 && Retryable(failure.StatusCode)) { await Task.Delay(TimeSpan.FromSeconds(attempt + 1), ct); }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested && attempt < 2) { await Task.Delay(TimeSpan.FromSeconds(attempt + 1), ct); }
                    }
                    // The etag is the object version id returned by PutAsync, which the commit
                    // needs for a single-part upload.
                    var committed = await ControlAsync(control, baseUrl, new { action = "complete", upload_id = id, etag }, ct, postgresControl);
                    return Accepted(committed, manifest, reporter);
                }
                // Multipart sessions can be resumed, so inspect lists the parts the server already
                // holds.
                var inspected = await ControlAsync(control, baseUrl, new { action = "inspect", upload_id = id }, ct, postgresControl);
                if (Text(inspected, "status") == "completed") return Accepted(inspected, manifest, reporter);
                var parts = inspected.GetProperty("uploaded_parts");
                if (parts.ValueKind != JsonValueKind.Array) throw new IOException("Invalid resumable part list");
                var complete = new HashSet<int>();
                foreach (var part in parts.EnumerateArray())
                {
                    // Each listed part must be in range, listed once, and carry the base64 SHA-256
                    // of the local part; otherwise the local file no longer matches the session.
                    var number = checked((int)Integer(part, "number"));
                    if (number < 1 || number > manifest.Parts.Count || !complete.Add(number) || Text(part, "checksum") != Base64(manifest.Parts[number - 1].Sha))
                        throw new IOException("Resumable part identity differs");
                    // Parts the server already holds count as fully sent in progress.
                    reporter.Report(number - 1, manifest.Parts[number - 1].Size);
                }
                // Only missing part numbers are sent, in ascending order, so the adjacent lookup
                // in TicketAsync finds the next one.
                var pending = Enumerable.Range(1, manifest.Parts.Count).Where(n => !complete.Contains(n)).ToArray();
                // Serializes ticket requests and guards ticketCache and issued, which both
                // parallel workers touch.
                var ticketGate = new SemaphoreSlim(1, 1);
                try
                {
                // Holds tickets fetched ahead of use, keyed by part number, while issued records
                // every number a ticket was ever requested for.
                var ticketCache = new Dictionary<int, JsonElement>();
                var issued = new HashSet<int>();
                async Task<JsonElement> TicketAsync(int number, bool renew, CancellationToken token)
                {
                    await ticketGate.WaitAsync(token);
                    try
                    {
                        // A cached ticket is removed either way and reused only on a first attempt
                        // with more than 10 seconds left, so a retry always fetches a new one.
                        if (ticketCache.Remove(number, out var cached) && !renew
                            && Integer(cached, "expires_at") > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 10)
                            return cached;
                        var batch = new List<int> { number };
                        // When nothing is cached, a first attempt also asks for the next pending
                        // part not yet issued. Example: with pending 2, 3, 4 and part 2 asking
                        // first, the batch is [2, 3]; FirstOrDefault yields 0 when none is left,
                        // and the check skips it because parts start at 1.
                        if (!renew && ticketCache.Count == 0)
                        {
                            var adjacent = pending.FirstOrDefault(n => n > number && !issued.Contains(n));
                            if (adjacent > 0) batch.Add(adjacent);
                        }
                        var reply = await ControlAsync(control, baseUrl, new { action = "parts", upload_id = id, numbers = batch }, token, postgresControl);
                        if (Text(reply, "status") != "uploading") throw new IOException("Upload is no longer writable");
                        var tickets = reply.GetProperty("tickets");
                        // Tickets must come back one per requested number, in the same order.
                        if (tickets.ValueKind != JsonValueKind.Array || tickets.GetArrayLength() != batch.Count) throw new IOException("Part ticket batch identity differs");
                        for (var i = 0; i < batch.Count; i++)
                        {
                            if (Integer(tickets[i], "part_number") != batch[i]) throw new IOException("Part ticket identity differs");
                            ticketCache[batch[i]] = tickets[i];
                            issued.Add(batch[i]);
                        }
                        // Only the requested ticket is returned; the prefetched one stays cached
                        // for the worker that asks next.
                        var selected = ticketCache[number];
                        ticketCache.Remove(number);
                        return selected;
                    }
                    finally { ticketGate.Release(); }
                }
                // At most two parts are in flight. Each retries like the single-part path, but a
                // retry renews its ticket through TicketAsync instead of calling inspect.
                await Parallel.ForEachAsync(pending, new ParallelOptions { MaxDegreeOfParallelism = 2, CancellationToken = ct }, async (number, token) =>
                {
                    for (var attempt = 0; ; attempt++)
                    {
                        var ticket = await TicketAsync(number, attempt > 0, token);
                        try
                        {
                            await PutAsync(data, target, ticket, manifest, number - 1, number, input.SafeFileHandle, reporter, token);
                            break;
                        }
                        catch (HttpRequestException failure) when (attempt < 2 && Retryable(failure.StatusCode)) { await Task.Delay(TimeSpan.FromSeconds(attempt + 1), token); }
                        catch (OperationCanceledException) when (!token.IsCancellationRequested && attempt < 2) { await Task.Delay(TimeSpan.FromSeconds(attempt + 1), token); }
                    }
                });
                // The commit is sent only after every pending part has had a successful PUT.
                var committed = await ControlAsync(control, baseUrl, new { action = "complete", upload_id = id }, ct, postgresControl);
                return Accepted(committed, manifest, reporter);
                }
                finally { ticketGate.Dispose(); }
            }
            catch (ControlFailure failure) { return new() { Error = failure.Code }; }
            catch (JsonException) { throw new IOException("Incomplete direct upload response; original payload retained"); }
            catch (InvalidOperationException) { throw new IOException("Invalid direct upload response; original payload retained"); }
            catch (KeyNotFoundException) { throw new IOException("Missing direct upload response field; original payload retained"); }
        }
        finally { await input.DisposeAsync(); }
    }

    /// <summary>
    /// Reads the file once, one part at a time, feeding the whole-file hash, one hash per part and
    /// one per 256 KiB block. Example: a 40 MiB file gives parts of 16, 16 and 8 MiB and 64 + 64 +
    /// 32 = 160 chunk hashes.
    /// </summary>
    private static async Task<Manifest> CaptureAsync(FileStream input, CancellationToken ct)
    {
        // The ceiling is 10000 parts of 16 MiB, which is 167772160000 bytes.
        if (input.Length < 0 || input.Length > 10000L * PartBytes) throw new IOException("File exceeds direct multipart limits");
        var chunks = new List<string>();
        var parts = new List<Part>();
        using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The buffer needs only the smaller of one part and the file, and at least one byte so
        // that an empty file still rents one.
        var buffer = ArrayPool<byte>.Shared.Rent((int)Math.Max(1, Math.Min(PartBytes, input.Length)));
        try
        {
            long offset = 0;
            while (offset < input.Length)
            {
                var length = (int)Math.Min(PartBytes, input.Length - offset);
                // ReadExactlyAsync throws if the file ends early, so a file that shrank during
                // capture fails here.
                await input.ReadExactlyAsync(buffer.AsMemory(0, length), ct);
                whole.AppendData(buffer, 0, length);
                parts.Add(new(length, Hex(SHA256.HashData(buffer.AsSpan(0, length)))));
                for (var at = 0; at < length; at += BlockBytes) chunks.Add(Hex(SHA256.HashData(buffer.AsSpan(at, Math.Min(BlockBytes, length - at)))));
                offset += length;
            }
            var sha = Hex(whole.GetHashAndReset());
            // An empty file never enters the loop, so it gets one zero-length part whose digest is
            // the whole-file digest, and the chunk list stays empty.
            if (parts.Count == 0) parts.Add(new(0, sha));
            return new(input.Length, sha, chunks, parts);
        }
        finally { ArrayPool<byte>.Shared.Return(buffer, true); }
    }

    /// <summary>
    /// Posts one JSON action to the control route and returns a detached copy of the reply's root
    /// object. A body that is not JSON throws JsonException, even on an error status.
    /// </summary>
    private static async Task<JsonElement> ControlAsync(HttpClient client, string baseUrl, object payload, CancellationToken ct, bool postgresControl)
    {
        // Trailing slashes are trimmed so the route joins with a single separator.
        var url = baseUrl.TrimEnd('/') + (postgresControl ? PostgresUploadControl.Route : "/api/rest/v1.0.0/device-multipart.php");
        using var response = await client.PostAsync(url, new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"), ct);
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        // The body is gathered into a byte array, and both copies are zeroed: the MemoryStream
        // buffer at once and the array once parsing is done.
        var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, ct);
        var bytes = buffer.ToArray();
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer.GetBuffer());
        try
        {
            using var document = JsonDocument.Parse(bytes);
            // Clone lets the reply outlive the disposed JsonDocument.
            var reply = document.RootElement.Clone();
            // An error status, or a reply whose root is not a JSON object, becomes a ControlFailure
            // carrying the reply's error code where it has one. The caller turns that into an Error
            // response instead of throwing.
            if (!response.IsSuccessStatusCode || reply.ValueKind != JsonValueKind.Object)
                throw new ControlFailure(reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty("error", out var code)
                    && code.ValueKind == JsonValueKind.String ? code.GetString()! : "Direct upload request failed", response.StatusCode);
            return reply;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Checks a ticket against the authorized object and the manifest, then PUTs one part's bytes
    /// straight from the file. partNumber is null for a single-part upload, which must return the
    /// object version id; numbered parts return null.
    /// </summary>
    private static async Task<string> PutAsync(HttpClient data, DirectUploadTarget target, JsonElement ticket, Manifest manifest, int index, int? partNumber, SafeFileHandle handle, Progress progress, CancellationToken ct)
    {
        var part = manifest.Parts[index];
        // The ticket URL must keep the target's scheme, host and port, have no user info or
        // fragment, and point at the object path derived from the whole-file hash.
        if (Text(ticket, "method") != "PUT" || !Uri.TryCreate(Text(ticket, "url"), UriKind.Absolute, out var endpoint)
            || endpoint.GetLeftPart(UriPartial.Authority) != target.Endpoint.GetLeftPart(UriPartial.Authority)
            || endpoint.UserInfo.Length != 0 || endpoint.Fragment.Length != 0
            || endpoint.AbsolutePath != target.ObjectPath(manifest.Sha))
            throw new IOException("Upload ticket points outside the authorized object");
        var expires = Integer(ticket, "expires_at");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Expiry must fall between now and 310 seconds ahead; a ticket already past it, or valid
        // for longer, is refused.
        if (expires < now || expires > now + 310) throw new IOException("Invalid upload ticket expiry");
        var query = System.Web.HttpUtility.ParseQueryString(endpoint.Query);
        // Each query key may appear at most once. A single-part ticket may not carry partNumber or
        // uploadId, while a part ticket must name this part number and a non-empty uploadId.
        if (query.GetValues("partNumber")?.Length > 1 || query.GetValues("uploadId")?.Length > 1 ||
            (partNumber is null ? query["partNumber"] is not null || query["uploadId"] is not null
                : query["partNumber"] != partNumber.Value.ToString() || string.IsNullOrEmpty(query["uploadId"])))
            throw new IOException("Upload ticket part differs");
        var headerValue = ticket.GetProperty("headers");
        if (headerValue.ValueKind != JsonValueKind.Object) throw new IOException("Missing signed upload headers");
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var header in headerValue.EnumerateObject())
        {
            // Only four header names are allowed, compared without case and each at most once, and
            // no value may hold NUL, CR or LF.
            if (header.Value.ValueKind != JsonValueKind.String || !headers.TryAdd(header.Name, header.Value.GetString()!)
                || !new[] { "content-length", "content-type", "x-amz-checksum-sha256", "x-amz-meta-veltemex-sha256" }
                    .Contains(header.Name.ToLowerInvariant()) || header.Value.GetString()!.Any(c => c is '\0' or '\n' or '\r'))
                throw new IOException("Unsafe signed upload header");
        }
        // Signed length and checksum must match this part, with the checksum as base64 of the 32
        // digest bytes; a single-part upload must also match the whole-file hash metadata and the
        // octet-stream type.
        if (headers.GetValueOrDefault("content-length") != part.Size.ToString() ||
            headers.GetValueOrDefault("x-amz-checksum-sha256") != Base64(part.Sha) || (partNumber is null && (headers.GetValueOrDefault("x-amz-meta-veltemex-sha256") != manifest.Sha || headers.GetValueOrDefault("content-type") != "application/octet-stream")))
            throw new IOException("Signed upload checksum or size differs");
        // The data client must carry no Authorization header, so no device credential reaches the
        // storage host.
        if (data.DefaultRequestHeaders.Authorization is not null)
            throw new IOException("Data transport must not carry a device credential");
        // Part index n starts at n times PartBytes; index 2 reads from byte 33554432.
        using var request = new HttpRequestMessage(HttpMethod.Put, endpoint)
        {
            Content = new PartContent(handle, index * (long)PartBytes, part, value => progress.Report(index, value))
        };
        // Content-Length comes from PartContent's computed length, so the signed value is not
        // copied; Content-Type goes on the content headers and every other header on the request.
        foreach (var (name, value) in headers)
            if (!name.Equals("content-length", StringComparison.OrdinalIgnoreCase))
                if (name.Equals("content-type", StringComparison.OrdinalIgnoreCase)) request.Content.Headers.TryAddWithoutValidation(name, value);
                else if (!request.Headers.TryAddWithoutValidation(name, value)) throw new IOException("Invalid upload request header");
        // Resets this part's progress to zero, so a retried part does not count the bytes of its
        // failed attempt twice.
        progress.Report(index, 0);
        using var response = await data.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("Direct storage upload did not complete", null).WithStatus(response.StatusCode);
        // At most two version values are taken, which is enough to tell one from several.
        var versions = response.Headers.TryGetValues("x-amz-version-id", out var versionValues) ? versionValues.Take(2).ToArray() : Array.Empty<string>();
        // A single-part PUT needs exactly one version id that is not empty, not the literal null,
        // and at most 1024 characters long.
        if (partNumber is null && (versions.Length != 1 || versions[0] is "" or "null" || versions[0].Length > 1024))
            throw new IOException("Missing immutable upload receipt");
        progress.Report(index, part.Size);
        return partNumber is null ? versions[0] : null;
    }

    /// <summary>
    /// Accepts a control reply only when it reports completed and its file record matches the
    /// manifest, then sends the final full progress.
    /// </summary>
    private static UploadResponse Accepted(JsonElement reply, Manifest m, Progress progress)
    {
        if (Text(reply, "status") != "completed") throw new IOException("Upload not committed");
        var response = JsonSerializer.Deserialize<UploadResponse>(reply.GetRawText());
        // The path must be 1 to 2048 characters long, slash-separated, with no backslash, colon or
        // NUL, and no empty, . or .. segment, which also rules out leading, trailing and doubled
        // slashes.
        if (response?.Ok != true || response.File is not { } file || file.Size != m.Size || file.Sha256 != m.Sha || file.Revision < 1 || file.Path.Length > 2048
            || file.Path.Length == 0 || file.Path.IndexOfAny(['\\', ':', '\0']) >= 0
            || file.Path.Split('/').Any(part => part is "" or "." or ".."))
            throw new IOException("Committed upload identity differs");
        progress.Complete();
        return response;
    }

    /// <summary>
    /// Retries on 408, 429, 403 and any 5xx except 507. A null code, as for a failure with no
    /// response, is not retried.
    /// </summary>
    private static bool Retryable(HttpStatusCode? code) => code is HttpStatusCode.RequestTimeout or (HttpStatusCode)429 or HttpStatusCode.Forbidden
        || code is >= (HttpStatusCode)500 and not (HttpStatusCode)507;
    private static string Text(JsonElement node, string name) => node.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : throw new IOException("Missing upload metadata field");
    /// <summary>
    /// A number with a fraction, or outside the long range, throws IOException; a non-number value
    /// makes TryGetInt64 throw InvalidOperationException, which UploadAsync reports as an invalid
    /// response.
    /// </summary>
    private static long Integer(JsonElement node, string name) => node.TryGetProperty(name, out var value) && value.TryGetInt64(out var number) ? number : throw new IOException("Invalid upload numeric field");
    /// <summary>
    /// Lowercase hex is the form the manifest uses and the form compared with server fields.
    /// </summary>
    private static string Hex(byte[] value) => Convert.ToHexString(value).ToLowerInvariant();
    /// <summary>
    /// Converts a hex digest into base64 of its raw bytes, the form used by the checksum header and
    /// the resumable part list.
    /// </summary>
    private static string Base64(string hex) => Convert.ToBase64String(Convert.FromHexString(hex));
    private sealed record Part([property: JsonPropertyName("size")] int Size, [property: JsonPropertyName("sha256")] string Sha);
    private sealed record Manifest([property: JsonPropertyName("size")] long Size, [property: JsonPropertyName("sha256")] string Sha, [property: JsonPropertyName("chunks")] List<string> Chunks, [property: JsonPropertyName("parts")] List<Part> Parts);
    /// <summary>
    /// Carries the server's error code out of ControlAsync; UploadAsync returns it as Error instead
    /// of throwing.
    /// </summary>
    private sealed class ControlFailure(string code, HttpStatusCode status) : IOException("Direct upload request failed")
    {
        public string Code { get; } = code;
        public HttpStatusCode Status { get; } = status;
    }

    /// <summary>
    /// Merges per-part byte counts from parallel PUTs into one throttled callback of sent and total
    /// bytes.
    /// </summary>
    private sealed class Progress
    {
        private readonly long[] _parts;
        private readonly object _gate;
        private Manifest m;
        private Action<long, long> callback;
        private long _total;
        private long _last;
        public Progress(Manifest manifest, Action<long, long>? callback) { m = manifest; this.callback = callback!; _parts = new long[m.Parts.Count]; _gate = new object(); }
        /// <summary>
        /// Sets a part's sent count rather than adding to it, so repeated or reset reports change
        /// the total by the difference. Example: a part at 8 MiB reset to 0 takes 8 MiB off _total.
        /// </summary>
        public void Report(int index, long bytes)
        {
            lock (_gate)
            {
                _total += bytes - _parts[index];
                _parts[index] = bytes;
                var now = Stopwatch.GetTimestamp();
                // Callbacks come at most every 100 ms, and because _last starts at zero the first
                // report always fires.
                if (Stopwatch.GetElapsedTime(_last, now).TotalMilliseconds < 100) return;
                _last = now;
                // Capped at one byte below the size so that only Complete reports the full length;
                // for an empty file the value stays 0.
                callback?.Invoke(Math.Min(Math.Max(0, m.Size - 1), _total), m.Size);
            }
        }
        public void Complete() { lock (_gate) { callback?.Invoke(m.Size, m.Size); } }
    }

    /// <summary>
    /// Streams one part from the file at its offset by positional reads, hashing the bytes as it
    /// sends them.
    /// </summary>
    private sealed class PartContent(SafeFileHandle handle, long offset, Part part, Action<long> progress) : HttpContent
    {
        /// <summary>
        /// The length is known ahead of time, so the request goes out with Content-Length instead
        /// of chunked encoding.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = part.Size; return true; }
        // Older framework transport signature.
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context) => SerializeToStreamAsync(stream, context, CancellationToken.None);
        protected async Task SerializeToStreamAsync(Stream stream, TransportContext context, CancellationToken ct)
        {
            var buffer = ArrayPool<byte>.Shared.Rent(BlockBytes);
            long sent = 0;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            try
            {
                while (sent < part.Size)
                {
                    var requested = (int)Math.Min(buffer.Length, part.Size - sent);
                    var read = await RandomAccess.ReadAsync(handle, buffer.AsMemory(0, requested), offset + sent, ct);
                    // A read of zero before the part is full means the file got shorter after
                    // capture.
                    if (read == 0) throw new IOException("Immutable upload payload is incomplete");
                    hash.AppendData(buffer, 0, read);
                    await stream.WriteAsync(buffer.AsMemory(0, read), ct);
                    sent += read;
                    // Progress receives the bytes sent so far for this part, which Progress.Report
                    // stores as that part's count.
                    progress(sent);
                }
                // The bytes have already gone out, but a digest that differs from the manifest
                // fails the send, so the upload stops before it reaches the commit.
                if (Hex(hash.GetHashAndReset()) != part.Sha) throw new IOException("Immutable upload payload changed");
            }
            finally { ArrayPool<byte>.Shared.Return(buffer, true); }
        }
    }
}
