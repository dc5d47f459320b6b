using System.Security.Cryptography;
using System.Text.Json;

namespace CylaVel;

/// <summary>One prepared upload: an immutable copy of the file's bytes and the revision it replaces.</summary>
internal sealed class PendingUpload
{
    public string Id { get; set; } = "";
    public string Path { get; set; } = "";
    public long BaseRevision { get; set; }
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// Crash-safe outbox of prepared uploads in transfer/uploads: outbox.json lists them and each has
/// its bytes in &lt;id&gt;.payload, so a later edit of the cached file cannot change what is sent and
/// a restart resends the same operation.
/// </summary>
internal sealed class UploadOutbox
{
    private readonly string _directory, _journal;
    private readonly object _gate = new();
    private readonly Dictionary<string, PendingUpload> _entries = new(StringComparer.OrdinalIgnoreCase);

    public UploadOutbox(string directory)
    {
        _directory = Path.GetFullPath(directory);
        _journal = Path.Combine(_directory, "outbox.json");
        LocalPreservationStore.CheckOwnedPath(_directory);
        Directory.CreateDirectory(_directory);
        if (!File.Exists(_journal)) return;
        try
        {
            var raw = File.ReadAllBytes(_journal);
            using (var document = JsonDocument.Parse(raw)) SyncStateStorage.RejectDuplicateProperties(document.RootElement);
            foreach (var entry in JsonSerializer.Deserialize<PendingUpload[]>(raw) ?? throw new InvalidDataException("Empty upload outbox"))
            {
                if (entry.Id.Length != 32 || !File.Exists(PayloadPath(entry)) || !_entries.TryAdd(entry.Path, entry))
                    throw new InvalidDataException("Invalid upload intent");
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        { throw new IOException("คิวอัปโหลดเสียหาย เก็บข้อมูลเดิมไว้เพื่อตรวจสอบ", exception); }
    }

    public IReadOnlyList<string> PendingPaths { get { lock (_gate) return _entries.Keys.ToArray(); } }

    public PendingUpload? Find(string relativePath) { lock (_gate) return _entries.GetValueOrDefault(relativePath); }

    private string PayloadPath(PendingUpload pending) => Path.Combine(_directory, pending.Id + ".payload");

    /// <summary>
    /// Copies the file and hashes the copy; the intent is journaled only once its payload is on
    /// disk. A path already prepared keeps its first intent.
    /// </summary>
    public async Task<PendingUpload> PrepareAsync(string localPath, string relativePath, long previousRevision, CancellationToken cancellationToken)
    {
        if (Find(relativePath) is { } existing) return existing;
        var pending = new PendingUpload { Id = Guid.NewGuid().ToString("N"), Path = relativePath, BaseRevision = previousRevision };
        var payload = PayloadPath(pending);
        try
        {
            using (var source = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
            using (var target = new FileStream(payload, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[1024 * 1024];
                int count;
                while ((count = await source.ReadAsync(buffer, cancellationToken)) != 0)
                {
                    hash.AppendData(buffer, 0, count);
                    await target.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                }
                await target.FlushAsync(cancellationToken);
                target.Flush(true);
                pending.Size = target.Length;
                pending.Sha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            }
            lock (_gate)
            {
                if (_entries.TryGetValue(relativePath, out var raced)) { File.Delete(payload); return raced; }
                _entries.Add(relativePath, pending);
                try { Save(); } catch { _entries.Remove(relativePath); throw; }
            }
            return pending;
        }
        catch
        {
            lock (_gate) if (!_entries.ContainsKey(relativePath) || _entries[relativePath] != pending) TryDelete(payload);
            throw;
        }
    }

    /// <summary>
    /// Sends the payload under the intent's own operation id. A receipt for other bytes than the
    /// prepared ones is refused, and the intent stays for a later send.
    /// </summary>
    public async Task<UploadResponse> SendAsync(IAgentApi api, PendingUpload pending, CancellationToken cancellationToken, Action<long, long>? progress = null)
    {
        var response = await api.UploadAsync(PayloadPath(pending), pending.Path, pending.BaseRevision, cancellationToken, progress, pending.Id);
        if (response.Ok && (response.File is not { } file || file.Size != pending.Size
            || !string.Equals(file.Sha256, pending.Sha256, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Upload receipt does not match the prepared payload");
        return response;
    }

    public void Complete(PendingUpload? pending)
    {
        if (pending is null) return;
        lock (_gate)
        {
            if (!_entries.TryGetValue(pending.Path, out var current) || current.Id != pending.Id) return;
            _entries.Remove(pending.Path);
            try { Save(); } catch { _entries.Add(pending.Path, pending); throw; }
            TryDelete(PayloadPath(pending));
        }
    }

    private void Save() => SecretStore.WriteAtomic(_journal, JsonSerializer.SerializeToUtf8Bytes(_entries.Values.ToArray()));

    private static void TryDelete(string path) { try { File.Delete(path); } catch (IOException) { } }
}
