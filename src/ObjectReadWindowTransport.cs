/*
 * Serves small block-aligned reads of a remote file from cached windows of 4 or 8 MiB. ReadAsync
 * maps a read to its window and calls GetWindowAsync, which checks the cache, serializes fetches
 * through striped locks, fetches with one retry and inserts the result with least-recently-used
 * eviction. FetchAsync asks the control client for a ticket, checks it with Parse, then downloads
 * the window through the data client and verifies status, headers, range and a SHA-256 for each
 * 256 KiB block. A generation counter, bumped by Clear, fails reads and fetches that began before
 * the clear and finish after it.
 */
using System.Net;
using System.Text.Json;

namespace CylaVel
{
    internal sealed partial class ObjectReadWindowTransport
    {
        internal const int WindowBytes = 4 * 1024 * 1024;
        internal const int FastWindowBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Any value other than exactly 8 MiB falls back to 4 MiB, so a requested 6 MiB gives 4 MiB
        /// windows.
        /// </summary>
        internal static int NormalizeWindowBytes(int value) => value == FastWindowBytes ? FastWindowBytes : WindowBytes;
        /// <summary>
        /// Reads must start on a block boundary, and the ticket carries one hash per block, so a
        /// full 4 MiB window needs 16.
        /// </summary>
        private const int BlockBytes = 256 * 1024;
        private readonly HttpClient _control;
        private readonly HttpClient _data;
        private readonly object _gate = new();
        private readonly Dictionary<string, (Window Window, long Stamp)> _cache = new(StringComparer.Ordinal);
        private readonly HashSet<string> _prefetching = new(StringComparer.Ordinal);
        /// <summary>
        /// Fetches of keys whose hashes fall on the same stripe run one at a time, so one key is
        /// never fetched twice at once.
        /// </summary>
        private readonly SemaphoreSlim[] _stripes = [.. Enumerable.Range(0, 32).Select(_ => new SemaphoreSlim(1, 1))];
        private readonly SemaphoreSlim _downloads = new(2, 2);
        private readonly int _windowBytes;
        private readonly TimeSpan _idleTimeout;
        private readonly TimeSpan _retryDelay;
        private string _baseUrl;
        private DirectUploadTarget _target;
        private bool _postgresControl;
        private long _sequence;
        private long _generation;

        public ObjectReadWindowTransport(HttpClient control, HttpClient data, string baseUrl, DirectUploadTarget target, bool postgresControl = false, int windowBytes = WindowBytes, TimeSpan? idleTimeout = null, TimeSpan? retryDelay = null)
        {
            _control = control; _data = data; _baseUrl = baseUrl; _target = target; _postgresControl = postgresControl;
            _windowBytes = NormalizeWindowBytes(windowBytes);
            _idleTimeout = idleTimeout ?? TimeSpan.FromSeconds(15);
            _retryDelay = retryDelay ?? TimeSpan.FromMilliseconds(300);
        }

        public async Task<byte[]> ReadAsync(RemoteFile file, long offset, int count, CancellationToken ct, Action<long, long>? progress = null)
        {
            long generation; lock (_gate) generation = _generation;
            // A count of at most one block from a block-aligned offset keeps the read inside one
            // block, and so inside one window.
            if (offset < 0 || offset > file.Size || count is < 1 or > BlockBytes || offset != file.Size && offset % BlockBytes != 0) throw new IOException("Invalid online read window");
            // With 4 MiB windows, offset 5 MiB maps to start 4 MiB; a read at end of file gets the
            // empty HEAD window.
            var start = offset == file.Size ? file.Size : offset / _windowBytes * _windowBytes;
            // Path, revision, size and hash all sit in the key, so a changed file never reuses an
            // older window.
            var key = file.Path + "\n" + file.Revision + "\n" + file.Size + "\n" + file.Sha256 + "\n" + start + (offset == file.Size ? "/eof" : "/data");
            var requested = (int)Math.Min(count, file.Size - offset);
            // Progress counts the window bytes received past this read's offset and is held below
            // the requested count until the bytes are returned: a request of 262144 reports at
            // most 262143.
            var window = await GetWindowAsync(file, offset, key, generation, ct, (received, windowOffset) => progress?.Invoke(Math.Min(Math.Max(0, requested - 1), Math.Max(0, windowOffset + received - offset)), requested));
            // Reading the second block of a window starts fetching the next window: with 4 MiB
            // windows at start 0, offset 256 KiB prefetches offset 4 MiB.
            if (offset != file.Size && offset - start == BlockBytes) ScheduleReadAhead(file, start + _windowBytes, generation);
            ct.ThrowIfCancellationRequested();
            lock (_gate)
            {
                if (generation != _generation) throw new IOException("Read authorization was cleared");
                if (window.Expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw new IOException("Read authorization expired");
                var length = (int)Math.Min(count, file.Size - offset);
                return window.Bytes.AsSpan(checked((int)(offset - window.Offset)), length).ToArray();
            }
        }

        public void Clear() { lock (_gate) { _generation++; _cache.Clear(); } }

        private Window? Cached(string key)
        {
            lock (_gate)
            {
                if (!_cache.TryGetValue(key, out var cached)) return null;
                // Windows within two seconds of expiry count as expired, so a returned window
                // keeps a margin before the expiry check in ReadAsync.
                if (cached.Window.Expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 2) { _cache.Remove(key); return null; }
                _cache[key] = (cached.Window, ++_sequence); return cached.Window;
            }
        }

        private async Task<Window> GetWindowAsync(RemoteFile file, long offset, string key, long generation, CancellationToken ct, Action<long, long>? progress = null)
        {
            if (Cached(key) is { } window) return window;
            var stripe = _stripes[(int)((uint)StringComparer.Ordinal.GetHashCode(key) % (uint)_stripes.Length)];
            await stripe.WaitAsync(ct);
            try
            {
                if (Cached(key) is { } raced) return raced;
                window = await FetchWithRetryAsync(file, offset, ct, progress);
                lock (_gate)
                {
                    if (generation != _generation) throw new IOException("Read authorization was cleared");
                    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 2;
                    // Expired entries are removed first, then the key itself, so the sum below
                    // counts only windows that stay.
                    foreach (var expired in _cache.Where(p => p.Value.Window.Expires <= now).Select(p => p.Key).ToArray()) _cache.Remove(expired);
                    _cache.Remove(key);
                    var retained = _cache.Values.Sum(p => (long)p.Window.Bytes.Length);
                    // Evicts by oldest stamp until fewer than 256 entries remain and the new
                    // window fits in 16 MiB: with four 4 MiB windows held, adding a fifth evicts
                    // one.
                    while (_cache.Count > 0 && (_cache.Count >= 256 || retained + window.Bytes.Length > 16 * 1024 * 1024))
                    {
                        var old = _cache.MinBy(p => p.Value.Stamp);
                        retained -= old.Value.Window.Bytes.Length; _cache.Remove(old.Key);
                    }
                    _cache[key] = (window, ++_sequence);
                }
                return window;
            }
            finally { stripe.Release(); }
        }

        private void ScheduleReadAhead(RemoteFile file, long offset, long generation)
        {
            if (offset >= file.Size) return;
            var key = file.Path + "\n" + file.Revision + "\n" + file.Size + "\n" + file.Sha256 + "\n" + offset + "/data";
            // Nothing is prefetched past the end, and a key that is already cached, already
            // prefetching or from an older generation is skipped.
            lock (_gate) { if (generation != _generation || _cache.ContainsKey(key) || !_prefetching.Add(key)) return; }
            _ = PrefetchAsync(file, offset, key, generation);
        }

        private async Task PrefetchAsync(RemoteFile file, long offset, string key, long generation)
        {
            // The prefetch has its own 30-second deadline, drops every failure and frees its key,
            // so a later read-ahead may try again.
            try { using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30)); await GetWindowAsync(file, offset, key, generation, deadline.Token); }
            catch { }
            finally { lock (_gate) _prefetching.Remove(key); }
        }

        private async Task<Window> FetchWithRetryAsync(RemoteFile file, long offset, CancellationToken ct, Action<long, long>? progress)
        {
            // Only the first attempt's failures may be retried, after _retryDelay; a failure on
            // the second attempt, or one that is not retryable, propagates.
            for (var attempt = 0; ; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    await _downloads.WaitAsync(ct);
                    try
                    {
                        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(45));
                        return await FetchAsync(file, offset, deadline.Token, progress);
                    }
                    finally { _downloads.Release(); }
                }
                catch (Exception ex) when (attempt == 0 && !ct.IsCancellationRequested && Retryable(ex)) { await Task.Delay(_retryDelay, ct); }
            }
        }

        /// <summary>
        /// Cancellation is retryable only when it comes from the internal deadlines, since the
        /// catch filter excludes a cancelled caller token; failures with no status, 408, 429 and
        /// 5xx also retry.
        /// </summary>
        private static bool Retryable(Exception ex) => ex is OperationCanceledException or EndOfStreamException
            || ex is HttpRequestException request && (request.StatusCode is null or HttpStatusCode.RequestTimeout or (HttpStatusCode)429 || (int)request.StatusCode.Value >= 500);

        private async Task<Window> FetchAsync(RemoteFile file, long offset, CancellationToken cancellationToken, Action<long, long>? progress)
        {
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var ct = idle.Token;
            // The idle limit is pushed back before each read, so only a stall longer than
            // _idleTimeout cancels, not a long steady transfer.
            idle.CancelAfter(_idleTimeout);
            var auth = _baseUrl.TrimEnd('/') + (_postgresControl ? "/api/v2/read_window.php" : "/api/agent/object_read_window.php") + "?path=" + Uri.EscapeDataString(file.Path)
                + $"&revision={file.Revision}&offset={offset}&window_bytes={_windowBytes}&sha256=" + Uri.EscapeDataString(file.Sha256.ToLowerInvariant());
            using var response = await _control.GetAsync(auth, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode) throw new HttpRequestException("Read authorization unavailable", null).WithStatus(response.StatusCode);
            if (response.Content.Headers.ContentLength is > 32768) throw new IOException("Oversized read window metadata");
            using var stream = await response.Content.ReadAsStreamAsync(ct);
            // The buffer is one byte larger than the 32768 allowed: filling all of it shows the
            // body is too long, even when no Content-Length was sent.
            var metadata = new byte[32769]; var received = 0;
            while (received < metadata.Length)
            {
                idle.CancelAfter(_idleTimeout);
                var read = await stream.ReadAsync(metadata.AsMemory(received), ct);
                if (read == 0) break; received += read;
            }
            if (received == metadata.Length) throw new IOException("Oversized read window metadata");
            var ticket = Parse(metadata.AsMemory(0, received), file, offset);
            using var request = new HttpRequestMessage(new HttpMethod(ticket.Method), ticket.Url);
            if (ticket.Length > 0) request.Headers.Range = new(ticket.Offset, ticket.Offset + ticket.Length - 1);
            // The object request carries only the ticket URL; a default Authorization header on
            // the data client stops the fetch before the request is sent.
            if (_data.DefaultRequestHeaders.Authorization is not null) throw new IOException("Object transport contains a device credential");
            idle.CancelAfter(_idleTimeout); progress?.Invoke(0, ticket.Offset);
            using var body = await _data.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            // Statuses that Retryable treats as transient are raised with their status; any other
            // unexpected status becomes a non-retryable IOException below.
            if (body.StatusCode is HttpStatusCode.RequestTimeout or (HttpStatusCode)429 || (int)body.StatusCode >= 500) throw new HttpRequestException("Object window unavailable", null).WithStatus(body.StatusCode);
            // HEAD must answer 200 with the whole file size and GET must answer 206 with the
            // window length, and the version and hash headers must match the ticket and the file.
            if ((int)body.StatusCode != (ticket.Method == "HEAD" ? 200 : 206) || body.Content.Headers.ContentLength != (ticket.Method == "HEAD" ? file.Size : ticket.Length)
                || Header(body, "x-amz-version-id") != ticket.Version || !Header(body, "x-amz-meta-veltemex-sha256").Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Object window identity differs");
            if (ticket.Length == 0) return new(ticket.Offset, ticket.Expires, []);
            var range = body.Content.Headers.ContentRange;
            if (range?.From != ticket.Offset || range.To != ticket.Offset + ticket.Length - 1 || range.Length != file.Size) throw new IOException("Object window range differs");
            var bytes = new byte[ticket.Length];
            using var input = await body.Content.ReadAsStreamAsync(ct);
            try
            {
                var used = 0;
                while (used < bytes.Length)
                {
                    idle.CancelAfter(_idleTimeout);
                    var read = await input.ReadAsync(bytes.AsMemory(used, Math.Min(64 * 1024, bytes.Length - used)), ct);
                    if (read == 0) throw new EndOfStreamException("Incomplete object window");
                    used += read; progress?.Invoke(used, ticket.Offset);
                }
                idle.CancelAfter(_idleTimeout);
                // Reading one more byte past the window shows the server sent more than the ticket
                // allowed.
                if (await input.ReadAsync(new byte[1], ct) != 0) throw new IOException("Oversized object window");
                // Each 256 KiB block is hashed against the ticket: a final window of 600 KiB
                // checks blocks of 256, 256 and 88 KiB.
                for (var index = 0; index < ticket.Chunks.Length; index++)
                {
                    var begin = index * BlockBytes; var length = Math.Min(BlockBytes, bytes.Length - begin);
                    if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes.AsSpan(begin, length))).Equals(ticket.Chunks[index], StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Object window checksum differs");
                }
                return new(ticket.Offset, ticket.Expires, bytes);
            }
            catch { Array.Clear(bytes); throw; }
        }

        private static string Header(HttpResponseMessage response, string name)
        {
            // An absent or repeated header reads as empty, so only a single value can match a
            // non-empty expected one.
            var values = response.Headers.TryGetValues(name, out var found) ? found.Take(2).ToArray() : [];
            return values.Length == 1 ? values[0] : "";
        }
        private sealed record Window(long Offset, long Expires, byte[] Bytes);
        private sealed record Ticket(string Method, Uri Url, long Expires, long Offset, int Length, string Version, string[] Chunks);
    }
}
