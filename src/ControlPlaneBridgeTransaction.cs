/*
 * Moves a device's legacy cache directory into a per-plan archive and records each step in a JSON
 * journal in app data, so an interrupted switch between control planes can be resumed or rolled
 * back. Begin saves the journal in "prepared", moves the state and returns in "archived"; the
 * instance then advances through MarkCredentialsSwitched and MarkMounted. The static members
 * reload the journal from disk and act on its phase and the current credentials. Every journal
 * write passes through SetPhase and Save, which validate it and replace the file through a
 * temporary copy. RollbackToLegacy and Recover move the archive back in place.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CylaVel;

/// <summary>
/// Recoverable credential and cache transaction between control planes. The journaled plan
/// and legacy archive make every credential/cache/drive-mode step retryable.
/// </summary>
internal sealed class ControlPlaneBridgeTransaction
{
    /// <summary>
    /// Serialized journal record; Validate requires Schema 1, a 16 to 64 character lowercase hex
    /// DeviceId, a 64 character hex PlanDigest, a revision of at least 1, a set CreatedAtUtc, and
    /// Source and Archive equal to the paths derived from DeviceId and PlanDigest.
    /// </summary>
    private sealed class Journal
    {
        public int Schema { get; set; } = 1;
        public string DeviceId { get; set; } = "";
        public string PlanDigest { get; set; } = "";
        public long BootstrapRevision { get; set; }
        public string Source { get; set; } = "";
        public string Archive { get; set; } = "";
        public string Phase { get; set; } = "";
        public DateTime CreatedAtUtc { get; set; }
    }
    /// <summary>
    /// Load rejects journals above this size, or below 2 bytes, before parsing them.
    /// </summary>
    private const int MaxJournalBytes = 65536;
    private readonly string _appData, _journalPath; private Journal _journal;
    private ControlPlaneBridgeTransaction(string appData, string journalPath, Journal journal)
    { _appData = appData; _journalPath = journalPath; _journal = journal; }
    public static ControlPlaneBridgeTransaction Begin(DeviceCredentials legacy, ControlPlaneBridgePreflight.Result preflight, string appDataDirectory)
    {
        // Requires a ready preflight for credentials still on the legacy control plane.
        if (!preflight.Ready || legacy.ControlPlane != "legacy" || preflight.PlanDigest.Length != 64 || preflight.BootstrapRevision < 1)
            throw new InvalidOperationException("A verified legacy preflight is required");
        // The root is made absolute and created, and it must not be a reparse point.
        string root = Path.GetFullPath(appDataDirectory); Directory.CreateDirectory(root); EnsureOrdinaryDirectory(root);
        string journalPath = Path.Combine(root, "control-plane-bridge.json");
        // An existing journal blocks a new bridge unless it is rolled_back; a journal that fails
        // Load throws and also blocks.
        if (File.Exists(journalPath) && Load(root, journalPath)._journal.Phase != "rolled_back")
            throw new IOException("A prior control-plane bridge must be recovered first");
        // The archive path is keyed by device and plan digest, so repeating the same plan hits the
        // existence check below.
        string archive = Confined(root, Path.Combine("ControlPlaneBridge", legacy.DeviceId, preflight.PlanDigest, "legacy-state"));
        if (Directory.Exists(archive) || File.Exists(archive)) throw new IOException("Legacy bridge archive already exists");
        var journal = new Journal { DeviceId = legacy.DeviceId, PlanDigest = preflight.PlanDigest,
            BootstrapRevision = preflight.BootstrapRevision, Source = Path.GetFullPath(preflight.LegacyStateDirectory),
            Archive = archive, Phase = "prepared", CreatedAtUtc = DateTime.UtcNow };
        // The journal is written in "prepared" before anything moves, so a crash during the move
        // still leaves a journal for Recover. Validate also requires the preflight's legacy
        // directory to be app data CloudOnly/<DeviceId>.
        Validate(root, journal); var transaction = new ControlPlaneBridgeTransaction(root, journalPath, journal);
        transaction.Save(); Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
        // Until a new cache is created, the device has no active cache directory; only the archive
        // holds the old state.
        EnsureOrdinaryTree(root, Path.GetDirectoryName(archive)!); Directory.Move(journal.Source, archive);
        transaction.SetPhase("archived"); return transaction;
    }
    /// <summary>
    /// Decides what startup should do about a leftover bridge; any exception, including a damaged
    /// journal, yields Blocked.
    /// </summary>
    public static ControlPlaneBridgeRecovery Recover(DeviceCredentials credentials, string appDataDirectory)
    {
        try
        {
            string root = Path.GetFullPath(appDataDirectory), journalPath = Path.Combine(root, "control-plane-bridge.json");
            if (!File.Exists(journalPath)) return ControlPlaneBridgeRecovery.None;
            var transaction = Load(root, journalPath); var journal = transaction._journal;
            // A journal written for another device is never acted on.
            if (credentials.DeviceId != journal.DeviceId) return ControlPlaneBridgeRecovery.Blocked;
            if (journal.Phase == "rolled_back") return credentials.ControlPlane == "legacy"
                ? ControlPlaneBridgeRecovery.None : ControlPlaneBridgeRecovery.Blocked;
            // Legacy credentials in these phases come from an interrupted RollbackToLegacy, which is
            // finished below.
            if (journal.Phase is "mounted" or "confirmed" && credentials.ControlPlane != "legacy") return credentials.ControlPlane == "postgres"
                ? ControlPlaneBridgeRecovery.PostgresConfirmationPending : ControlPlaneBridgeRecovery.Blocked;

            // Postgres credentials in an earlier phase still need confirmation, but only while the
            // legacy archive exists to fall back to.
            if (credentials.ControlPlane == "postgres")
                return Directory.Exists(journal.Archive)
                    ? ControlPlaneBridgeRecovery.PostgresConfirmationPending
                    : ControlPlaneBridgeRecovery.Blocked;
            // Credentials naming any other control plane are blocked.
            if (credentials.ControlPlane != "legacy") return ControlPlaneBridgeRecovery.Blocked;
            // Legacy credentials with an unfinished journal are rolled back; in "prepared" the
            // archive may not exist yet, and RestoreLegacyState then accepts the schema 4 cache
            // still in place.
            transaction.RestoreLegacyState(); transaction.SetPhase("rolled_back");
            return ControlPlaneBridgeRecovery.LegacyRestored;
        }
        catch { return ControlPlaneBridgeRecovery.Blocked; }
    }
    /// <summary>
    /// Advances a journal to "mounted" once postgres credentials are in use and the active cache is
    /// schema 5 beside the archive; it throws otherwise.
    /// </summary>
    public static void CompleteRecovered(DeviceCredentials credentials, string appDataDirectory)
    {
        string root = Path.GetFullPath(appDataDirectory);
        string journalPath = Path.Combine(root, "control-plane-bridge.json");
        if (!File.Exists(journalPath)) return;
        var transaction = Load(root, journalPath);
        if (credentials.ControlPlane != "postgres" || credentials.DeviceId != transaction._journal.DeviceId
            || !Directory.Exists(transaction._journal.Archive) || !Directory.Exists(transaction._journal.Source)
            || ReadSchema(transaction._journal.Source) != 5)
            throw new IOException("Cannot confirm control-plane bridge state");
        // SetPhase allows one forward step at a time, so "archived" moves through
        // "credentials_switched" to "mounted"; a "prepared" journal is not advanced and fails
        // below.
        if (transaction._journal.Phase == "archived") transaction.SetPhase("credentials_switched");
        if (transaction._journal.Phase == "credentials_switched") transaction.SetPhase("mounted");
        if (transaction._journal.Phase is not ("mounted" or "confirmed")) throw new IOException("Control-plane bridge cannot be confirmed");
    }
    /// <summary>Digest of a locally confirmed bridge still lacking the server's exact acknowledgement.</summary>
    public static string? PendingConfirmation(DeviceCredentials credentials, string appDataDirectory)
    {
        string root = Path.GetFullPath(appDataDirectory);
        string journalPath = Path.Combine(root, "control-plane-bridge.json");
        if (!File.Exists(journalPath)) return null;
        var transaction = Load(root, journalPath);
        // An identity change throws instead of returning null, so a caller cannot mistake it for
        // "nothing pending".
        if (credentials.ControlPlane != "postgres" || credentials.DeviceId != transaction._journal.DeviceId)
            throw new IOException("Control-plane bridge confirmation identity changed");
        // Only "mounted" yields a digest; "confirmed" and every other phase return null.
        return transaction._journal.Phase == "mounted" ? transaction._journal.PlanDigest : null;
    }
    public static void MarkServerConfirmed(DeviceCredentials credentials, string appDataDirectory, string planDigest)
    {
        string root = Path.GetFullPath(appDataDirectory);
        string journalPath = Path.Combine(root, "control-plane-bridge.json");
        // No existence check here; Load throws when the journal file is missing.
        var transaction = Load(root, journalPath);
        if (credentials.ControlPlane != "postgres" || credentials.DeviceId != transaction._journal.DeviceId
            || !string.Equals(planDigest, transaction._journal.PlanDigest, StringComparison.Ordinal))
            throw new IOException("Control-plane bridge confirmation does not match its journal");
        // Repeating the server acknowledgement is a no-op.
        if (transaction._journal.Phase == "confirmed") return;
        if (transaction._journal.Phase != "mounted") throw new IOException("Control-plane bridge is not locally mounted");
        transaction.SetPhase("confirmed");
    }
    public void MarkCredentialsSwitched() => SetPhase("credentials_switched");
    public void MarkMounted() => SetPhase("mounted");
    /// <summary>
    /// Switches the stored credentials back to legacy, restores the archived cache, resets drive
    /// mode, and closes the journal; each step can be repeated after a crash.
    /// </summary>
    public DeviceCredentials RollbackToLegacy(DeviceCredentials current, DriveModeState driveMode, Action<DeviceCredentials> saveCredentials)
    {
        if (current.DeviceId != _journal.DeviceId) throw new IOException("Bridge device identity changed");
        var legacy = new DeviceCredentials
        {
            DeviceId = current.DeviceId,
            DeviceName = current.DeviceName,
            Token = current.Token,
            ServerBaseUrl = current.ServerBaseUrl,
            SyncPath = current.SyncPath,
            // Write the credential switch before moving the state so a crash leaves the journal's
            // proof in place and the explicit rollback operation can retry idempotently.
            ControlPlane = "legacy"
        };
        // Credentials are persisted through the caller's delegate before any directory moves.
        saveCredentials(legacy);
        RestoreLegacyState();
        // Drive mode is reset to cloud_only only after the legacy cache is back in place.
        driveMode.Save(legacy, "cloud_only");
        SetPhase("rolled_back");
        return legacy;
    }
    /// <summary>
    /// Puts the archived legacy cache back at the source path and leaves any new cache beside it.
    /// When no archive exists, a schema 4 source is taken as already restored, which makes a retry
    /// after a crash at the final move succeed.
    /// </summary>
    private void RestoreLegacyState()
    {
        bool hasActive = Directory.Exists(_journal.Source);
        if (!Directory.Exists(_journal.Archive))
        {
            if (!hasActive || ReadSchema(_journal.Source) != 4)
                throw new IOException("Legacy bridge archive is unavailable");
            return;
        }
        if (hasActive)
        {
            // The active cache must be the schema 5 cache before it is moved aside; it is renamed
            // to a unique failed-postgres-<guid> folder under the plan directory, not deleted.
            if (ReadSchema(_journal.Source) != 5) throw new IOException("Cannot identify new PostgreSQL cache state");
            string failed = Confined(_appData, Path.Combine("ControlPlaneBridge", _journal.DeviceId,
                _journal.PlanDigest, "failed-postgres-" + Guid.NewGuid().ToString("N")));
            Directory.Move(_journal.Source, failed);
        }
        Directory.Move(_journal.Archive, _journal.Source);
        // Checked after the move, so a wrong archive content throws with the directories already
        // swapped.
        if (ReadSchema(_journal.Source) != 4) throw new IOException("Restored cache is not the legacy checkpoint");
    }
    /// <summary>
    /// Reads SchemaVersion from cache-state.json, which must be a regular file between 2 bytes and
    /// 16 MiB with no duplicate JSON properties.
    /// </summary>
    private static int ReadSchema(string directory)
    {
        string path = Path.Combine(directory, "cache-state.json");
        if (!File.Exists(path) || File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)
            || new FileInfo(path).Length is < 2 or > 16L * 1024 * 1024) throw new IOException("Cache checkpoint unavailable");
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        SyncStateStorage.RejectDuplicateProperties(document.RootElement);
        if (!document.RootElement.TryGetProperty("SchemaVersion", out var version) || !version.TryGetInt32(out int schema))
            throw new IOException("Cache checkpoint schema unavailable");
        return schema;
    }
    /// <summary>
    /// Allowed moves run prepared, archived, credentials_switched, mounted, confirmed in order;
    /// rolled_back is reachable from any phase, including itself.
    /// </summary>
    private void SetPhase(string phase)
    {
        bool valid = (_journal.Phase, phase) is
            ("prepared", "archived") or ("archived", "credentials_switched") or
            ("credentials_switched", "mounted") or ("mounted", "confirmed") or (_, "rolled_back");
        if (!valid) throw new InvalidOperationException("Invalid control-plane bridge phase transition");
        // The phase is set in memory before Save, and Save validates and persists it.
        _journal.Phase = phase; Save();
    }
    /// <summary>
    /// Validates before writing so an inconsistent journal never reaches disk, then writes a
    /// uniquely named temporary file, flushes it to disk, and moves it over the journal.
    /// </summary>
    private void Save()
    {
        Validate(_appData, _journal);
        Directory.CreateDirectory(Path.GetDirectoryName(_journalPath)!);
        string temporary = _journalPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { JsonSerializer.Serialize(stream, _journal); stream.Flush(true); }
            File.Move(temporary, _journalPath, true);
        }
        finally { try { File.Delete(temporary); } catch { } }
    }
    private static ControlPlaneBridgeTransaction Load(string appData, string path)
    {
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint) || new FileInfo(path).Length is < 2 or > MaxJournalBytes)
            throw new IOException("Bridge journal unavailable");
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        SyncStateStorage.RejectDuplicateProperties(document.RootElement);
        // Duplicate properties are rejected before deserializing, so a repeated key cannot pick
        // between two values.
        var journal = JsonSerializer.Deserialize<Journal>(document.RootElement) ?? throw new IOException("Bridge journal empty");
        Validate(appData, journal);
        return new ControlPlaneBridgeTransaction(appData, path, journal);
    }
    private static void Validate(string appData, Journal journal)
    {
        // Every field is checked, including the phase, which must be one of the six known values.
        if (journal.Schema != 1 || !Regex.IsMatch(journal.DeviceId, "^[a-f0-9]{16,64}$") || !Regex.IsMatch(journal.PlanDigest, "^[a-f0-9]{64}$")
            || journal.BootstrapRevision < 1 || journal.CreatedAtUtc == default
            || journal.Phase is not ("prepared" or "archived" or "credentials_switched" or "mounted" or "confirmed" or "rolled_back"))
            throw new IOException("Bridge journal invalid");
        string source = Path.GetFullPath(Path.Combine(appData, "CloudOnly", journal.DeviceId));
        string archive = Path.GetFullPath(Path.Combine(appData, "ControlPlaneBridge", journal.DeviceId, journal.PlanDigest, "legacy-state"));
        // Stored paths must equal the derived ones, compared case-insensitively; a journal edited
        // to point elsewhere is rejected.
        if (!string.Equals(Path.GetFullPath(journal.Source), source, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetFullPath(journal.Archive), archive, StringComparison.OrdinalIgnoreCase)) throw new IOException("Bridge journal paths do not match its device/import identity");
        // The parent chains of both paths must not contain files or reparse points, and the two
        // state directories themselves must not be reparse points.
        EnsureOrdinaryTree(appData, Path.GetDirectoryName(source)!); EnsureOrdinaryTree(appData, Path.GetDirectoryName(archive)!);
        if ((Directory.Exists(source) && File.GetAttributes(source).HasFlag(FileAttributes.ReparsePoint))
            || (Directory.Exists(archive) && File.GetAttributes(archive).HasFlag(FileAttributes.ReparsePoint)))
            throw new IOException("Bridge state directory is a reparse point");
    }
    private static string Confined(string root, string relative) => RequireConfined(root, Path.Combine(root, relative));
    private static string RequireConfined(string root, string path)
    {
        string fullRoot = Path.GetFullPath(root), full = Path.GetFullPath(path);
        // The root plus a separator is used as the prefix, so a sibling such as C:\App2 does not
        // pass for C:\App, and the root itself is rejected. For root C:\App, the path
        // C:\App\..\Other resolves to C:\Other and throws.
        string rootWithSeparator = Path.TrimEndingDirectorySeparator(fullRoot) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)) throw new IOException("Bridge path escapes app data");
        return full;
    }
    private static void EnsureOrdinaryDirectory(string path)
    {
        if (!Directory.Exists(path) || File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Bridge app-data directory unsafe");
    }
    /// <summary>
    /// Walks each component from the root down to the descendant; components that do not exist yet
    /// are allowed, but an existing file or reparse point anywhere in the chain throws.
    /// </summary>
    private static void EnsureOrdinaryTree(string root, string descendant)
    {
        string fullRoot = Path.GetFullPath(root);
        string fullDescendant = RequireConfined(fullRoot, descendant);
        string current = fullRoot;
        foreach (string part in Path.GetRelativePath(fullRoot, fullDescendant).Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]))
        if (part is not ("" or "."))
        {
            current = Path.Combine(current, part);
            if (File.Exists(current) && !Directory.Exists(current)) throw new IOException("Bridge directory chain contains a file");
            if (Directory.Exists(current) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Bridge directory chain contains a reparse point");
        }
    }
}
