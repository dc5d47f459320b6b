/*
 * Keeps pending delete requests in a JSON journal tied to one device and server, so each delete
 * can be resent with the same operation id after a crash. The constructor loads and checks the
 * journal or creates it, plus a guard file that records that a journal once existed. Prepare
 * records the intent before sending, SendAsync stores the server's accepted reply, and Complete
 * removes the entry. Each change happens under _gate and is undone in memory if the journal cannot
 * be saved.
 */
using System.Text.Json;

namespace CylaVel;

/// <summary>
/// Committed holds the accepted server reply; once it is set, SendAsync returns it without calling
/// the server again.
/// </summary>
internal sealed class PendingDelete
{ public string Id { get; set; } = ""; public string Path { get; set; } = ""; public string? ExpectedSnapshot { get; set; } public DeleteResponse? Committed { get; set; } }
internal sealed class DeleteOutbox
{
    private readonly string _journal, _device, _server;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by path case-insensitively, so there is at most one intent per path; ids are checked
    /// for uniqueness separately and ordinally.
    /// </summary>
    private readonly Dictionary<string, PendingDelete> _entries = new(StringComparer.OrdinalIgnoreCase);
    public DeleteOutbox(string journal, DeviceCredentials credentials)
    {
        // The server is stored with trailing slashes trimmed and compared with
        // ServerOrigin.AreEquivalent on load.
        _journal = Path.GetFullPath(journal); _device = credentials.DeviceId; _server = credentials.ServerBaseUrl.TrimEnd('/');
        Directory.CreateDirectory(Path.GetDirectoryName(_journal)!);
        if (!File.Exists(_journal))
        {
            // The journal also binds the credentials and server. A removed journal must not
            // become a new empty one; keep the existing guard and stop.
            if (File.Exists(_journal + ".guard")) throw new IOException("คิวลบหายไป เก็บข้อมูลไว้และหยุดเพื่อตรวจสอบ");
            // A first-time journal is written empty; the guard is created only after it exists.
            SaveLocked();
        }
        else
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(_journal));
                SyncStateStorage.RejectDuplicateProperties(document.RootElement);
                var root = document.RootElement;
                // A missing Schema reads as 0 and is rejected with the other identity checks.
                int schema = root.TryGetProperty("Schema", out var schemaToken) ? schemaToken.GetInt32() : 0;
                if (schema is not (1 or 2) || root.GetProperty("Device").GetString() != _device
                    || !ServerOrigin.AreEquivalent(root.GetProperty("Server").GetString(), _server)
                    || root.GetProperty("Entries").ValueKind != JsonValueKind.Array) throw new InvalidDataException("Delete journal identity mismatch");
                var ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (var item in root.GetProperty("Entries").EnumerateArray())
                {
                    // Schema 1 may contain an absent null; schema 2 must carry its explicit field.
                    if (!item.TryGetProperty("Id", out _) || !item.TryGetProperty("Path", out _) || !item.TryGetProperty("Committed", out _))
                        throw new InvalidDataException("Incomplete deletion intent");
                    if (schema == 2 && !item.TryGetProperty("ExpectedSnapshot", out _))
                        throw new InvalidDataException("Missing deletion precondition field");
                    var entry = JsonSerializer.Deserialize<PendingDelete>(item) ?? throw new InvalidDataException("Empty deletion intent");
                    if (item.GetProperty("Committed").ValueKind != JsonValueKind.Null)
                        entry.Committed = ApiClient.ParseDeleteResponse(item.GetProperty("Committed").GetRawText());
                    Validate(entry);
                    // A duplicate id or a duplicate path, ignoring case, rejects the whole
                    // journal.
                    if (!ids.Add(entry.Id) || !_entries.TryAdd(entry.Path, entry)) throw new InvalidDataException("Duplicate deletion intent");
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or InvalidOperationException
                or KeyNotFoundException or ArgumentException)
            { throw new IOException("คิวลบเสียหายหรือไม่ตรงกับเครื่อง เก็บข้อมูลเดิมไว้เพื่อตรวจสอบ", ex); }
        }
        // A separate marker lets startup distinguish the first creation from a removed journal.
        if (!File.Exists(_journal + ".guard"))
        {
            // CreateNew with a flushed byte persists the guard. A crash before this line leaves a
            // journal without a guard, which the next start repairs here.
            using var guard = new FileStream(_journal + ".guard", FileMode.CreateNew, FileAccess.Write, FileShare.None);
            guard.WriteByte(1); guard.Flush(true);
        }
    }
    /// <summary>
    /// Returns a copy so callers can iterate without holding the lock.
    /// </summary>
    public PendingDelete[] Pending { get { lock (_gate) return [.. _entries.Values]; } }
    public PendingDelete? Find(string path) { lock (_gate) return _entries.GetValueOrDefault(path); }
    /// <summary>
    /// Returns the existing intent for a path unchanged, ignoring a different expectedSnapshot. A
    /// new intent is saved before it is returned and is removed from memory if the save fails.
    /// </summary>
    public PendingDelete Prepare(string path, string? expectedSnapshot = null)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(path, out var existing)) return existing;
            var entry = new PendingDelete { Id = Guid.NewGuid().ToString("N"), Path = path, ExpectedSnapshot = expectedSnapshot };
            Validate(entry); _entries.Add(path, entry);
            try { SaveLocked(); } catch { _entries.Remove(path); throw; }
            return entry;
        }
    }
    public async Task<DeleteResponse> SendAsync(IAgentApi api, PendingDelete entry, CancellationToken ct)
    {
        // Refuses to send once the journal or its guard is gone, so a delete is never sent without
        // a record.
        if (!File.Exists(_journal) || !File.Exists(_journal + ".guard")) throw new IOException("คิวลบหายไป หยุดส่งเพื่อรักษาข้อมูล");
        if (entry.Committed != null) return entry.Committed;
        var reply = await api.QueueDeleteAsync(entry.Path, ct, entry.Id, entry.ExpectedSnapshot);
        // Failed or queued replies are returned unrecorded; the entry stays uncommitted and the
        // next send reuses the same Id.
        if (!reply.Ok || reply.Queued) return reply;
        if (reply.OperationId != entry.Id) throw new IOException("คำตอบการลบไม่ตรงกับคำสั่งเดิม เก็บคิวไว้เพื่อตรวจสอบ");
        try { ValidateSnapshotReply(entry, reply); }
        catch (InvalidDataException ex) { throw new IOException("คำตอบการตรวจรุ่นก่อนลบไม่ครบถ้วน เก็บคิวเดิมไว้", ex); }
        lock (_gate)
        {
            // Committed is set on the caller's entry object under the lock and cleared again if
            // the journal cannot be written.
            entry.Committed = reply;
            try { SaveLocked(); }
            catch { entry.Committed = null; throw; }
        }
        return reply;
    }
    public void Complete(PendingDelete entry)
    {
        lock (_gate)
        {
            // A stale entry whose Id no longer matches the path's current intent is ignored.
            if (!_entries.TryGetValue(entry.Path, out var current) || current.Id != entry.Id) return;
            _entries.Remove(entry.Path);
            try { SaveLocked(); } catch { _entries.Add(entry.Path, entry); throw; }
        }
    }
    /// <summary>
    /// Callers hold _gate. It always writes Schema 2, and ExpectedSnapshot is written even when
    /// null, which is what the schema 2 load check expects.
    /// </summary>
    private void SaveLocked()
    {
        var temporary = _journal + ".tmp-" + Guid.NewGuid().ToString("N");
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        { JsonSerializer.Serialize(stream, new { Schema = 2, Device = _device, Server = _server, Entries = _entries.Values.ToArray() }); stream.Flush(true); }
        File.Move(temporary, _journal, true);
    }
    private static void Validate(PendingDelete entry)
    {
        // The Id must be 32 lowercase hex characters, the format of Guid "N". The path must be
        // relative and slash-separated with no empty, "." or ".." segments, so "a//b" and "a/../b"
        // fail. A receipt must be Ok, not queued, and carry the same Id.
        if (entry.Id?.Length != 32 || entry.Id.Any(static c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))) || string.IsNullOrWhiteSpace(entry.Path)
            || Path.IsPathRooted(entry.Path) || entry.Path.Contains('\\') || entry.Path.Split('/').Any(static part => part is "" or "." or "..")
            || (entry.ExpectedSnapshot != null && !DeleteSnapshot.IsValid(entry.ExpectedSnapshot))
            || (entry.Committed != null && (!entry.Committed.Ok || entry.Committed.Queued || entry.Committed.OperationId != entry.Id)))
        { throw new InvalidDataException("Invalid deletion intent or receipt"); }
        if (entry.Committed != null) ValidateSnapshotReply(entry, entry.Committed);
    }
    /// <summary>
    /// Applies only when the intent carried a snapshot. The reply must echo that snapshot and set
    /// both flags, and they must not both be true. Both false is accepted only with the message
    /// "already_absent", while true/false and false/true pass.
    /// </summary>
    private static void ValidateSnapshotReply(PendingDelete entry, DeleteResponse reply)
    {
        if (entry.ExpectedSnapshot == null) return;
        if (reply.ExpectedSnapshot == entry.ExpectedSnapshot && reply.Preserved.HasValue && reply.Applied.HasValue
            && !(reply.Preserved is true && reply.Applied is true)
            && !(reply.Preserved is false && reply.Applied is false && reply.Message != "already_absent"))
            return;
        throw new InvalidDataException("Deletion snapshot acknowledgement is incomplete or inconsistent");
    }
}
