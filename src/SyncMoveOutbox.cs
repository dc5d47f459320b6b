/*
 * Keeps at most one outgoing rename in a JSON journal and moves it through three steps: prepare,
 * send and complete. Prepare writes the new entry before anything is sent. SendAsync calls the
 * agent API with the entry's Id as the operation id, then saves the entry again, marked committed
 * and holding its receipt. Complete writes a JSON null and clears Pending. The constructor reloads
 * whatever entry was left, so a restart resumes the same move, and Validate is also used by
 * SyncRenameQueue.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CylaVel;

/// <summary>A committed rename that must finish before a later rename is uploaded.</summary>
internal sealed class PendingSyncMove
{
    /// <summary>
    /// Thirty-two hex digits ("N" format) is the only shape Validate accepts; the Id is also sent
    /// as the server operation id, so a resend after a crash reuses it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string OldPath { get; set; } = "";
    public string NewPath { get; set; } = "";
    /// <summary>
    /// When set, SendAsync uses the snapshot-checked move, and Validate requires the receipt to
    /// echo this same value.
    /// </summary>
    public string? ExpectedSnapshot { get; set; }
    public bool Committed { get; set; }
    public MoveResponse? Receipt { get; set; }
}

/// <summary>
/// Only the oldest committed user rename is visible. Later file/folder renames wait locally, so
/// ancestor-prefix rewrites cannot overtake an older still-unsent mutation.
/// </summary>
internal sealed class SyncMoveOutbox
{
    private readonly string _journal;
    public PendingSyncMove? Pending { get; private set; }

    public SyncMoveOutbox(string journal)
    {
        // Resolved once, so a later change of the current directory cannot move the journal or its
        // ".tmp" sibling.
        _journal = Path.GetFullPath(journal);
        string raw;
        // A missing file or directory means no move is pending, and Pending stays null.
        try { raw = File.ReadAllText(_journal); }
        catch (FileNotFoundException) { return; }
        catch (DirectoryNotFoundException) { return; }
        try
        {
            using var document = JsonDocument.Parse(raw);
            SyncStateStorage.RejectDuplicateProperties(document.RootElement);
            // A literal null is what Save(null) writes after Complete, so it also means nothing is
            // pending.
            if (document.RootElement.ValueKind == JsonValueKind.Null) return;
            // Members are checked on the raw JSON because deserialization would silently fill
            // absent ones with defaults, such as a fresh Guid for Id or false for Committed.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                new[] { "Id", "OldPath", "NewPath", "Committed" }.Any(
                    name => !document.RootElement.TryGetProperty(name, out _)))
                throw new InvalidDataException("Incomplete move journal");
            Pending = JsonSerializer.Deserialize<PendingSyncMove>(raw)
                ?? throw new InvalidDataException("Invalid move journal");
            Validate(Pending);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or ArgumentException)
        {
            // Parse and validation failures become an IOException with the original as inner
            // exception, and the journal file is left as it was.
            throw new IOException("อ่านคิวเปลี่ยนชื่อไม่สำเร็จ เก็บข้อมูลเดิมไว้เพื่อตรวจสอบ", ex);
        }
    }

    public PendingSyncMove Prepare(string oldPath, string newPath, string? operationId = null,
        string? expectedSnapshot = null)
    {
        // A repeat call for the same move returns the journaled entry. A null operationId, or a
        // snapshot missing on either side, is not a mismatch; a different path, Id or snapshot
        // throws.
        if (Pending is not null)
        {
            if (Pending.OldPath != oldPath || Pending.NewPath != newPath ||
                (operationId is not null && Pending.Id != operationId) ||
                (Pending.ExpectedSnapshot is not null && expectedSnapshot is not null &&
                    Pending.ExpectedSnapshot != expectedSnapshot))
                throw new IOException("มีคำสั่งเปลี่ยนชื่อก่อนหน้ารอดำเนินการ");
            return Pending;
        }
        // If Validate or Save throws, Pending is not assigned and the outbox stays empty.
        var entry = new PendingSyncMove { OldPath = oldPath, NewPath = newPath, ExpectedSnapshot = expectedSnapshot };
        if (operationId is not null) entry.Id = operationId;
        Validate(entry);
        Save(entry);
        return Pending = entry;
    }

    public async Task<MoveResponse> SendAsync(IAgentApi api, PendingSyncMove entry, CancellationToken ct)
    {
        // Rejects an entry that was already completed or has been replaced by another.
        if (Pending?.Id != entry.Id) throw new InvalidOperationException("Move is no longer pending");
        // A committed entry is never sent twice; it returns the stored receipt, or a bare Ok
        // response when none was kept.
        if (entry.Committed) return entry.Receipt ?? new MoveResponse { Ok = true };
        var receipt = entry.ExpectedSnapshot is null
            ? await api.MoveWithReceiptAsync(entry.OldPath, entry.NewPath, replace: false, cancellationToken: ct, operationId: entry.Id)
            : await api.MoveWithSnapshotAsync(entry.OldPath, entry.NewPath, replace: false, operationId: entry.Id,
                expectedSnapshot: entry.ExpectedSnapshot!, cancellationToken: ct);
        // The receipt is kept only if it passes the journal's own checks and can be saved;
        // otherwise the entry is rolled back to uncommitted, so the next SendAsync resends under
        // the same Id.
        entry.Receipt = receipt;
        entry.Committed = true;
        try { Validate(entry); Save(entry); }
        catch { entry.Committed = false; entry.Receipt = null; throw; }
        return receipt;
    }

    public void Complete(PendingSyncMove entry)
    {
        // A stale entry is ignored here rather than thrown, unlike in SendAsync.
        if (Pending?.Id != entry.Id) return;
        // The null is written before Pending is cleared, so if the write fails the entry is still
        // held and is reloaded on the next start.
        Save(null);
        Pending = null;
    }

    private void Save(PendingSyncMove? entry)
    {
        // The content is written and flushed to a sibling file, which then replaces the journal,
        // so the journal is never rewritten in place.
        string temp = _journal + ".tmp";
        using (var f = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(f, entry);
            f.Flush(true);
        }
        File.Move(temp, _journal, true);
    }

    internal static void Validate(PendingSyncMove entry)
    {
        // Paths must be relative and slash-separated, with no backslash, colon, NUL or empty, "."
        // or ".." segment, and must not start with ".veltemex" in any case; "docs/a.txt" passes
        // while "a//b" and "/a" fail.
        static bool InvalidPath(string path) =>
            string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.Contains('\\') ||
            path.Contains(':') || path.Contains('\0') ||
            path.Split('/').Any(part => part is "" or "." or "..") ||
            path.StartsWith(".veltemex", StringComparison.OrdinalIgnoreCase);
        // This also rejects a move onto itself or into its own subtree: OldPath "a" with NewPath
        // "a/b" fails, while "ab" passes because "/" is appended before the prefix test.
        if (entry.Id is null || entry.Id.Length != 32 || entry.Id.Any(c => !Uri.IsHexDigit(c)) ||
            InvalidPath(entry.OldPath) || InvalidPath(entry.NewPath) || entry.OldPath == entry.NewPath ||
            entry.NewPath.StartsWith(entry.OldPath + "/", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Invalid move identity or paths");
        if (entry.ExpectedSnapshot is not null && !DeleteSnapshot.IsValid(entry.ExpectedSnapshot))
            throw new InvalidDataException("Invalid move source snapshot");
        if (!entry.Committed && entry.Receipt is not null)
            throw new InvalidDataException("Uncommitted move cannot contain a receipt");
        if (entry.Receipt is { } receipt)
        {
            // The receipt must be Ok with a positive revision. With a snapshot, it must echo that
            // snapshot and carry both Applied and Preserved with different values. Unless Applied
            // is false, at least one moved entry is required.
            if (!receipt.Ok || receipt.Revision <= 0 || (entry.ExpectedSnapshot is not null &&
                    (receipt.ExpectedSnapshot != entry.ExpectedSnapshot ||
                        receipt.Applied is null || receipt.Preserved is null ||
                        receipt.Applied == receipt.Preserved)) ||
                receipt.Applied != false && receipt.Entries is not { Count: > 0 })
                throw new InvalidDataException("Invalid persisted move receipt");
            // Applied false means nothing was moved, so no generations may be listed.
            if (receipt.Applied == false)
            {
                if (receipt.Entries is { Count: > 0 })
                    throw new InvalidDataException("Preserved move receipt cannot contain moved generations");
                return;
            }
            // Each node must be the old path or lie under it, and must keep its suffix under
            // NewPath: for a→b, node "a/x.txt" must become "b"+"/x.txt" = "b/x.txt". Its revision
            // must equal the receipt's and exceed a non-negative previous revision, and each old
            // path may appear only once, ignoring case.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var node in receipt.Entries ?? [])
                if ((node.OldPath != entry.OldPath && !node.OldPath.StartsWith(entry.OldPath + "/", StringComparison.Ordinal)) ||
                    node.NewPath != entry.NewPath + node.OldPath[entry.OldPath.Length..] ||
                    node.PreviousRevision < 0 || node.PreviousRevision >= node.Revision ||
                    node.Revision != receipt.Revision || !seen.Add(node.OldPath))
                    throw new InvalidDataException("Persisted move generations do not match the command");
        }
    }
}
