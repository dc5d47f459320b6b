/*
 * Keeps a durable journal of remote directory-creation intents, so each path keeps one stable id
 * across restarts. Prepare records and saves an intent. SendAsync sends it, and the matching
 * receipt is saved. Complete then drops the intent. Every change happens under one lock, rewrites
 * the whole journal, and is undone in memory if the save fails.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace CylaVel;
internal sealed class DirectoryCreateOutbox
{
    readonly string _journal;
    readonly object _gate = new();
    /// <summary>
    /// Keyed by relative path, ignoring case, so "A/b" and "a/B" share one intent.
    /// </summary>
    readonly Dictionary<string, PendingDirectoryCreate> _entries = new(StringComparer.OrdinalIgnoreCase);
    public DirectoryCreateOutbox(string journal)
    {
        _journal = Path.GetFullPath(journal);
        // Creates the parent folder so that later saves can write the journal next to it.
        Directory.CreateDirectory(Path.GetDirectoryName(_journal)!);
        if (!File.Exists(_journal)) return;
        try
        {
            // A journal holding JSON null is treated as corrupt rather than as empty.
            var saved = JsonSerializer.Deserialize<PendingDirectoryCreate[]>(File.ReadAllText(_journal)) ?? throw new InvalidDataException("Directory journal is empty");
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in saved)
            {
                Validate(entry);
                // Both ids and paths must be unique across the loaded entries.
                if (!ids.Add(entry.Id) || !_entries.TryAdd(entry.Path, entry)) throw new InvalidDataException("Duplicate directory intent");
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidDataException or ArgumentException)
        {
            // Load failures surface as IOException with the cause attached, and the journal file
            // is left in place.
            throw new IOException("อ่านคิวสร้างโฟลเดอร์ไม่สำเร็จ เก็บข้อมูลเดิมไว้เพื่อตรวจสอบ", ex);
        }
    }
    public PendingDirectoryCreate[] Pending { get { lock (_gate) return _entries.Values.ToArray(); } }
    public PendingDirectoryCreate Prepare(string relative)
    {
        lock (_gate)
        {
            // Repeated calls for the same path return the saved intent, keeping its original id.
            if (_entries.TryGetValue(relative, out var existing)) return existing;
            var entry = new PendingDirectoryCreate { Path = relative };
            Validate(entry);
            _entries.Add(relative, entry);
            try { SaveLocked(); } catch { _entries.Remove(relative); throw; }
            return entry;
        }
    }
    public async Task<RemoteDirectory> SendAsync(IAgentApi api, PendingDirectoryCreate entry, CancellationToken ct)
    {
        // An already committed intent returns its saved receipt without calling the API again.
        if (entry.Committed is not null) return entry.Committed;
        // The intent's id goes with the request, so a retry after a restart carries the same id.
        var response = await api.CreateDirectoryAsync(entry.Path, ct, entry.Id);
        if (!response.Ok || response.Directory is null) throw new IOException(response.Error ?? "mkdir_failed");
        if (!string.Equals(response.Directory.Path, entry.Path, StringComparison.OrdinalIgnoreCase) || response.Directory.Revision < 0) throw new InvalidDataException("Directory receipt does not match its intent");
        lock (_gate)
        {
            entry.Committed = response.Directory;
            try { SaveLocked(); } catch { entry.Committed = null; throw; }
        }
        return response.Directory;
    }
    public void Complete(PendingDirectoryCreate entry)
    {
        lock (_gate)
        {
            // Skips removal when the path now holds a different intent, so a stale entry cannot
            // drop a newer one.
            if (!_entries.TryGetValue(entry.Path, out var current) || current.Id != entry.Id) return;
            _entries.Remove(entry.Path);
            try { SaveLocked(); } catch { _entries.Add(entry.Path, entry); throw; }
        }
    }
    void SaveLocked()
    {
        var next = _journal + ".tmp";
        // Writing to a temporary file, flushing it to disk and then replacing the journal keeps a
        // partial write from overwriting the last good journal.
        using (var stream = new FileStream(next, FileMode.Create, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, _entries.Values.ToArray()); stream.Flush(true); }
        File.Move(next, _journal, true);
    }
    static void Validate(PendingDirectoryCreate entry)
    {
        // For example, "a//b", "./a" or "a\b" fail, as does an id that is not 32 hex characters.
        if (entry is null || entry.Id is null || entry.Id.Length != 32 || entry.Id.Any(c => !Uri.IsHexDigit(c)) || string.IsNullOrWhiteSpace(entry.Path) || Path.IsPathRooted(entry.Path) || entry.Path.Contains('\\') || entry.Path.Split('/').Any(part => part is "" or "." or "..") || entry.Committed is not null && (entry.Committed.Revision < 0 || !string.Equals(entry.Committed.Path, entry.Path, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Invalid directory creation intent");
    }
}
/// <summary>
/// The default id is a GUID in "N" format, which is 32 hex digits and so passes Validate.
/// </summary>
internal sealed class PendingDirectoryCreate { public string Id { get; set; } = Guid.NewGuid().ToString("N"); public string Path { get; set; } = ""; public RemoteDirectory? Committed { get; set; } }
