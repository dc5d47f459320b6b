/*
 * Keeps one in-progress team enrollment as a JSON record protected with DPAPI for the current
 * user, stored in a single file beside an exclusive lock file. Begin creates the record, or
 * resumes it, with a random request id and secret. Acknowledge adds the device and drive ids from
 * a receipt, and CorrectRejectedCode swaps the numeric code after a rejection. Complete deletes
 * the record once the persisted credentials agree with it. Each public operation reads, checks and
 * rewrites under Locked, and every write validates the whole record and lands through a temporary
 * file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace CylaVel;

sealed record PendingTeamSetup
{
    public int Schema { get; init; } = 1;
    public string Origin { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string SyncPath { get; init; } = "";
    public string Code { get; init; } = "";
    public string RequestId { get; init; } = "";
    public string Secret { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string DriveId { get; init; } = "";
    /// <summary>
    /// Returns fixed text so the code and secret never show when the record is formatted.
    /// </summary>
    public override string ToString() { return "Pending team setup (redacted)"; }
}

/// <summary>
/// Ids returned for an enrollment; Acknowledge checks them against the stored request id and the
/// hex and drive rules.
/// </summary>
sealed record TeamEnrollmentReceipt(string RequestId, string DeviceId, string DriveId);

sealed partial class PendingTeamSetupStore
{
    /// <summary>
    /// Limit on the protected payload; Write throws before touching disk when it is exceeded.
    /// </summary>
    const int MaximumBytes = 16 * 1024;
    /// <summary>
    /// Extra entropy mixed into the DPAPI protection of every written record.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CylaVel.TeamSetup.v1");
    readonly string _directory, _path, _lockPath;
    internal string DirectoryPath { get { return _directory; } }
    /// <summary>
    /// Checks ownership and existence of the record path without creating the directory, unlike the
    /// constructor.
    /// </summary>
    public static bool Exists(string directory)
    {
        string absolute = Path.Combine(Path.GetFullPath(directory),
            "pending-team-setup.dat");
        LocalPreservationStore.CheckOwnedPath(absolute);
        return Path.Exists(absolute);
    }
    public PendingTeamSetupStore(string directory)
    {
        // Trailing separators are trimmed so GetDirectoryName returns the real parent rather than
        // the directory itself.
        _directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        string parent = Path.GetDirectoryName(_directory)
            ?? throw new InvalidDataException("Invalid setup directory");
        using (LocalPreservationStore.PinOwnedParents(parent))
        {
            Directory.CreateDirectory(_directory);
            LocalPreservationStore.CheckOwnedPath(_directory);
            _path = Path.Combine(_directory, "pending-team-setup.dat");
            _lockPath = Path.Combine(_directory, "pending-team-setup.lock");
        }
    }
    /// <summary>
    /// Holds the lock file open with FileShare.None for the whole action, so a concurrent open of
    /// it fails instead of interleaving reads and writes.
    /// </summary>
    T Locked<T>(Func<T> action)
    {
        using (LocalPreservationStore.PinOwnedParents(_directory))
        {
            LocalPreservationStore.CheckOwnedPath(_lockPath);
            LocalPreservationStore.CheckOwnedPath(_path);
            using var _ = new FileStream(_lockPath, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
            return action();
        }
    }
    internal static string Origin(string origin)
    { return PostgresChangeTransport.ValidateOrigin(origin).AbsoluteUri.TrimEnd('/'); }
    /// <summary>
    /// Accepts only lowercase hex of the exact length, so "ABCD" fails where "abcd" passes.
    /// </summary>
    internal static bool Hex(string value, int length)
    { return value.Length == length && value.All(
        c => c is >= '0' and <= '9' or >= 'a' and <= 'f'); }
    /// <summary>
    /// Requires canonical lowercase "D" form, since ToString("D") must round-trip, plus a version
    /// digit of 1–5 and a variant digit of 8, 9, a or b; the empty GUID and one fixed value are
    /// refused.
    /// </summary>
    internal static bool Drive(string value)
    { return Guid.TryParseExact(value, "D", out var drive)
        && drive.ToString("D") == value
        && value != "00000000-0000-4000-8000-000000000001"
        && drive != Guid.Empty
        && value[14] is >= '1' and <= '5'
        && value[19] is '8' or '9' or 'a' or 'b'; }
    static void Validate(PendingTeamSetup state)
    {
        // Stored values must already be normalized: origin equal to its normalized form, a trimmed
        // name of at most 40 runes from letters, marks, digits, space, underscore, dot and hyphen,
        // and a full managed sync path. Once either id is set, both must be valid.
        if (state.Schema != 1 || Origin(state.Origin) != state.Origin
            || string.IsNullOrEmpty(state.DeviceName)
            || state.DeviceName != state.DeviceName.Trim()
            || state.DeviceName.EnumerateRunes().Count() > 40
            || !Regex.IsMatch(state.DeviceName, @"\A[\p{L}\p{M}\p{N} _.-]+\z")
            || !LocalSyncPath.IsManagedRoot(state.SyncPath)
            || Path.GetFullPath(state.SyncPath) != state.SyncPath
            || !Regex.IsMatch(state.Code, @"\A[0-9]{4,32}\z")
            || !Hex(state.RequestId, 32) || !Hex(state.Secret, 64)
            || ((state.DeviceId != "" || state.DriveId != "")
                && (!Hex(state.DeviceId, 32) || !Drive(state.DriveId))))
            throw new InvalidDataException("Invalid pending team setup");
    }
    void Write(PendingTeamSetup state, bool replace)
    {
        Validate(state);
        byte[] raw = JsonSerializer.SerializeToUtf8Bytes(state);
        byte[] protected_;
        // The plaintext JSON is zeroed even if Protect throws.
        try { protected_ = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(raw); }
        if (protected_.Length > MaximumBytes)
            throw new InvalidDataException("Setup journal too large");
        string temporary = _path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // WriteThrough and Flush(true) push the bytes to disk before the move makes them
            // visible under the real name.
            using (var stream = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { stream.Write(protected_); stream.Flush(true); }
            // With replace false, as in Begin, an existing record file makes the move fail instead
            // of being overwritten.
            File.Move(temporary, _path, replace);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    public PendingTeamSetup? Load()
    { return Locked(Read); }
    public PendingTeamSetup Begin(string origin, string name, string code, string syncPath)
    {
        // Identical setup inputs resume the existing attempt.
        return Locked(() =>
        {
        // Fresh random values are made on every call but discarded when a record already exists,
        // so resuming returns the original request id and secret.
        var attempt = new PendingTeamSetup
        {
            Origin = Origin(origin), DeviceName = name.Trim(), Code = code,
            SyncPath = Path.GetFullPath(syncPath),
            RequestId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            Secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()
        };
            // Validated before reading, so bad input is rejected even when a record exists.
            Validate(attempt);
            PendingTeamSetup? current = Read();
            if (current is not null)
            {
                // A stored attempt with different origin, name, code or sync path is never
                // replaced; the call throws.
                if (current.Origin != attempt.Origin || current.DeviceName != attempt.DeviceName
                    || current.Code != attempt.Code || current.SyncPath != attempt.SyncPath)
                    throw new InvalidOperationException("มีคำขอเชื่อมต่อเดิมที่ยังไม่เสร็จ ระบบจะไม่เปลี่ยนทีมทับคำขอนั้น");
                return current;
            }
            Write(attempt, false); return attempt;
        });
    }
    public PendingTeamSetup Acknowledge(TeamEnrollmentReceipt receipt)
    {
        return Locked(() =>
        {
            PendingTeamSetup current = Read() ?? throw new InvalidDataException("Pending setup missing");
            // Repeating the same receipt rewrites identical values, but once ids are stored a
            // receipt with different ids throws.
            if (receipt.RequestId != current.RequestId || !Hex(receipt.DeviceId, 32)
                || !Drive(receipt.DriveId) || (current.DeviceId != ""
                && (current.DeviceId != receipt.DeviceId || current.DriveId != receipt.DriveId)))
                throw new InvalidDataException("Enrollment receipt does not match pending setup");
            var updated = current with { DeviceId = receipt.DeviceId, DriveId = receipt.DriveId };
            Write(updated, true); return updated;
        });
    }
    /// <summary>
    /// Allowed only before acknowledgement and only when the rejection matches the stored record.
    /// The recovery lock is taken first and held around Locked, so both gates are acquired in the
    /// same order on every call.
    /// </summary>
    public PendingTeamSetup CorrectRejectedCode(TeamSetupCodeRejectedException rejection,
        string code)
    {
        // A second file-backed gate around read + verify + persist, so callers
        // sharing one store object are serialized like separate stores.
        using (LocalPreservationStore.PinOwnedParents(_directory))
        {
            string recoveryPath = Path.Combine(_directory, "team-setup-recovery.lock");
            LocalPreservationStore.CheckOwnedPath(recoveryPath);
            using var gate = new FileStream(recoveryPath, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
            return Locked(() =>
            {
                PendingTeamSetup current = Read() ?? throw new InvalidDataException("Pending setup missing");
                if (current.DeviceId != "" || !rejection.Matches(current))
                    throw new InvalidDataException(
                        "คำตอบปฏิเสธไม่ตรงกับคำขอปัจจุบัน ระบบไม่แก้ข้อมูลทับ");
                // Same digit rule as Validate, checked here so a bad code fails before the record
                // is touched.
                if (!Regex.IsMatch(code, @"\A[0-9]{4,32}\z"))
                    throw new InvalidDataException("กรอกรหัสตัวเลข 4–32 หลัก");
                // The same code already stored is kept as it is.
                if (code == current.Code) return current;
                var corrected = current with
                {
                    Code = code
                };
                Write(corrected, true);
                return corrected;
            });
        }
    }
    /// <summary>
    /// Returns false when no record exists. It throws, keeping the record, unless the ids, token,
    /// name, origin and sync path all match the stored attempt and the control plane is "postgres".
    /// </summary>
    public bool Complete(Func<DeviceCredentials?> readPersistedCredentials)
    {
        return Locked(() =>
        {
            PendingTeamSetup? current = Read(); if (current is null) return false;
            DeviceCredentials? credentials = readPersistedCredentials();
            if (current.DeviceId == "" || credentials is null
                || credentials.DeviceId != current.DeviceId || credentials.DriveId != current.DriveId
                || credentials.Token != current.Secret || credentials.DeviceName != current.DeviceName
                || Origin(credentials.ServerBaseUrl) != current.Origin || credentials.SyncPath != current.SyncPath
                || credentials.ControlPlane != "postgres")
                throw new InvalidDataException("บันทึกการเชื่อมต่อถาวรยังไม่ตรงกับคำขอ ระบบเก็บคำขอเดิมไว้");
            LocalPreservationStore.CheckOwnedPath(_path);
            // Deleted while the lock is still held, so no other call can see a half-completed
            // state.
            File.Delete(_path);
            return true;
        });
    }
}
