/*
 * Keeps an ordered list of renames in a JSON journal stamped with a generation number, and hands
 * them out one at a time from the front. Append validates and saves right away, Pending exposes
 * the head, and Complete removes only the head, restoring it if the save fails. All access goes
 * through one lock. Each save writes generation+1 to a ".tmp" file and moves it over the journal,
 * and the constructor completes an interrupted move when the temp file is exactly one generation
 * ahead.
 */
using System.Text.Json;

namespace CylaVel;

/// <summary>
/// Durably preserves every OS-reported ordinary rename until its rename-only RPC is acknowledged.
/// </summary>
internal sealed class SyncRenameQueue
{
    private readonly string _journal;
    private readonly List<PendingSyncMove> _entries;
    private long _generation;
    /// <summary>
    /// True while the list has changes not yet written; EnsureDurable retries a save that failed.
    /// </summary>
    private bool _dirty;
    private readonly object _gate = new();

    public SyncRenameQueue(string journal)
    {
        _journal = Path.GetFullPath(journal);
        var committed = Read(_journal);
        var pending = Read(_journal + ".tmp");
        if (pending is not null)
        {
            // A temp file one generation ahead is a save that was written but not yet moved:
            // journal 4 and temp 5 promotes the temp. Any other gap throws and leaves both files,
            // for example temp 5 with no journal, since the expected value is 0+1.
            if (pending.Generation != (committed?.Generation ?? 0) + 1)
                throw new IOException("ลำดับบันทึกเปลี่ยนชื่อไม่ตรงกัน เก็บข้อมูลไว้เพื่อตรวจสอบ");
            File.Move(_journal + ".tmp", _journal, true);
            committed = pending;
        }
        _generation = committed?.Generation ?? 0;
        // With neither file present, the queue starts at generation 0 with an empty list.
        _entries = committed?.Entries ?? [];
    }

    public PendingSyncMove? Pending
    {
        get { lock (_gate) return _entries.FirstOrDefault(); }
    }

    /// <summary>
    /// Returns a new array, but the entry objects themselves are shared.
    /// </summary>
    public PendingSyncMove[] Snapshot { get { lock (_gate) return _entries.ToArray(); } }

    public void Append(string oldPath, string newPath)
    {
        var entry = new PendingSyncMove { OldPath = oldPath, NewPath = newPath };
        SyncMoveOutbox.Validate(entry);
        // If SaveLocked throws, the entry stays in the list with _dirty set, so EnsureDurable can
        // write it later.
        lock (_gate) { _entries.Add(entry); _dirty = true; SaveLocked(); }
    }

    public void EnsureDurable() { lock (_gate) if (_dirty) SaveLocked(); }
    public void Complete(PendingSyncMove entry)
    {
        lock (_gate)
        {
            // Only the head may be completed, which keeps renames in the order they were reported.
            if (_entries.Count == 0 || _entries[0].Id != entry.Id)
                throw new InvalidOperationException("Rename queue order changed");
            _entries.RemoveAt(0);
            _dirty = true;
            // On failure the head is put back in memory; the journal on disk may hold either
            // version.
            try { SaveLocked(); }
            catch { _entries.Insert(0, entry); _dirty = true; throw; }
        }
    }

    private void SaveLocked()
    {
        // checked throws OverflowException at long.MaxValue instead of wrapping around.
        long next = checked(_generation + 1);
        using (var f = new FileStream(_journal + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(f, new Journal { Generation = next, Entries = _entries });
            f.Flush(true);
        }
        File.Move(_journal + ".tmp", _journal, true);
        // The generation advances only after the move succeeds, so a failed save reuses the same
        // number.
        _generation = next;
        _dirty = false;
    }

    private static Journal? Read(string path)
    {
        string raw;
        try { raw = File.ReadAllText(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        try
        {
            using var document = JsonDocument.Parse(raw);
            SyncStateStorage.RejectDuplicateProperties(document.RootElement);
            var node = document.RootElement;
            if (node.ValueKind != JsonValueKind.Object ||
                new[] { "SchemaVersion", "Generation", "Entries" }.Any(name => !node.TryGetProperty(name, out _)))
                throw new InvalidDataException("Incomplete rename event journal");
            var journal = JsonSerializer.Deserialize<Journal>(raw)
                ?? throw new InvalidDataException("Empty rename event journal");
            // A saved journal starts at generation 1, so anything below 1 is malformed.
            if (journal.SchemaVersion != 1 || journal.Generation < 1 || journal.Entries is null)
                throw new InvalidDataException("Invalid rename event schema");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Members are checked on the raw JSON, because missing ones would deserialize as
            // defaults, such as a fresh Id.
            foreach (var item in node.GetProperty("Entries").EnumerateArray())
                if (item.ValueKind != JsonValueKind.Object ||
                    new[] { "Id", "OldPath", "NewPath", "Committed" }.Any(name => !item.TryGetProperty(name, out _)))
                    throw new InvalidDataException("Incomplete rename event");
            foreach (var entry in journal.Entries)
            {
                if (entry is null) throw new InvalidDataException("Null rename event");
                SyncMoveOutbox.Validate(entry);
                // Entries in this queue are never committed, and Ids must be unique ignoring case.
                if (entry.Committed || !seen.Add(entry.Id))
                    throw new InvalidDataException("Invalid/duplicate rename event identity");
            }
            return journal;
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or ArgumentException or InvalidOperationException)
        {
            // InvalidOperationException is in the filter because EnumerateArray throws it when
            // "Entries" is not an array.
            throw new IOException("อ่านบันทึกลำดับเปลี่ยนชื่อไม่สำเร็จ เก็บข้อมูลเดิมไว้เพื่อตรวจสอบ", ex);
        }
    }

    private sealed class Journal
    {
        public int SchemaVersion { get; set; } = 1;
        public long Generation { get; set; }
        public List<PendingSyncMove> Entries { get; set; } = [];
    }
}
