/*
 * Fetches a remote file's identity, then writes the file's contents to disk only after verifying
 * them. StatAsync asks the server for path, size, SHA-256 and revision. It reads at most 32768
 * bytes of JSON and turns parse or validation failures into IOException. SaveAsync takes that
 * RemoteFile and a caller-supplied range reader and pulls the data in 256 KiB chunks into a
 * uniquely named temporary file beside the destination. It moves the file into place only once the
 * length and hash match.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace CylaVel;

internal static class DirectFileDownload
{
    internal static async Task<RemoteFile> StatAsync(HttpClient control,
        string baseUrl, string path, CancellationToken token)
    {
        using var response = await control.GetAsync(
            baseUrl + "/api/agent/object_stat.php?path=" + Uri.EscapeDataString(path),
            HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // This early check only works when a length is declared, so the read loop below enforces
        // the limit too.
        if (response.Content.Headers.ContentLength > 32768)
            throw new IOException("File identity response too large");
        using var input = await response.Content.ReadAsStreamAsync(token);
        // The buffer is one byte larger than the limit: if 32769 bytes arrive, count exceeds 32768
        // and the body is rejected without reading further.
        var buffer = new byte[32769];
        var count = 0;
        while (count < buffer.Length)
        {
            var read = await input.ReadAsync(buffer.AsMemory(count), token);
            if (read == 0) break;
            count += read;
        }
        if (count > 32768) throw new IOException("File identity response too large");
        try
        {
            using var document = JsonDocument.Parse(buffer.AsMemory(0, count));
            SyncStateStorage.RejectDuplicateProperties(document.RootElement);
            if (!document.RootElement.GetProperty("ok").GetBoolean())
                throw new IOException("File identity unavailable");
            var file = document.RootElement.GetProperty("file");
            // Presence is checked explicitly because deserialization would silently leave absent
            // fields at their defaults.
            foreach (var field in new[] { "path", "size", "sha256", "revision" })
                if (!file.TryGetProperty(field, out _)) throw new IOException("File identity incomplete");
            var result = JsonSerializer.Deserialize<RemoteFile>(file)
                ?? throw new IOException("File identity missing");
            // The path must equal the requested one exactly, revisions start at 1, and the hash
            // must be 64 hex digits in either case.
            if (result.Path != path || result.Size < 0 || result.Revision < 1
                || result.Sha256 is not { Length: 64 } || result.Sha256.Any(character => !Uri.IsHexDigit(character)))
                throw new IOException("File identity invalid");
            return result;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException)
        { throw new IOException("File identity invalid", exception); }
    }

    internal static async Task SaveAsync(RemoteFile file, string destination,
        Func<RemoteFile, long, int, CancellationToken, Task<byte[]>> readRange,
        CancellationToken token, Action<long, long>? progress)
    {
        var target = Path.GetFullPath(destination);
        // Staging in the destination's own directory keeps the final move on the same volume.
        var staging = Path.Combine(Path.GetDirectoryName(target)!,
            ".veltemex-download-" + Guid.NewGuid().ToString("N") + ".tmp");
        // This flag turns true only after CreateNew succeeds and false after the move, so finally
        // never deletes a file this call did not create.
        var ownsStaging = false;
        try
        {
            using (var output = new FileStream(staging, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 262144,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                ownsStaging = true;
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long offset = 0;
                progress?.Invoke(0, file.Size);
                // For an empty file, a one-byte probe must come back empty; any data means the
                // remote contents differ from the identity.
                if (file.Size == 0 && (await readRange(file, 0, 1, token)).Length != 0)
                    throw new IOException("Empty file identity differs");
                while (offset < file.Size)
                {
                    // For a 600000-byte file the chunks are 262144, 262144 and 75712 bytes.
                    var count = (int)Math.Min(262144L, file.Size - offset);
                    var chunk = await readRange(file, offset, count, token);
                    // A short chunk fails the download instead of being retried.
                    if (chunk.Length != count) throw new IOException("Direct download incomplete");
                    hash.AppendData(chunk);
                    await output.WriteAsync(chunk, token);
                    offset += chunk.Length;
                    // Intermediate progress stays below the full size; the final report comes
                    // after the move, so completion means the file is in place.
                    if (offset < file.Size) progress?.Invoke(offset, file.Size);
                }
                // ToHexString produces uppercase, so the comparison ignores case.
                if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()),
                    file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Direct download checksum differs");
                await output.FlushAsync(token);
                // Flush(true) asks the OS to write the data to disk before the rename.
                output.Flush(true);
            }
            // A cancellation after the last chunk still leaves the target untouched.
            token.ThrowIfCancellationRequested();
            // An existing destination file is overwritten.
            File.Move(staging, target, true);
            ownsStaging = false;
            progress?.Invoke(file.Size, file.Size);
        }
        finally
        {
            if (ownsStaging) File.Delete(staging);
        }
    }
}
