/*
 * Decides whether a legacy, cloud-only sync device can be handed over under a cutover grant to the
 * postgres control plane. Inspect runs a fixed sequence of checks: grant and credential fields,
 * the drive-mode file, the per-device state directory, the schema-4 cache state, the transfer
 * journals and, optionally, whether cache payloads are open. The first failed check throws a
 * BridgeRefusal carrying a code. Inspect turns that exception into a not-ready Result. The listed
 * I/O, access and parse exceptions collapse into one "local_evidence_unreadable" code, and every
 * other exception propagates to the caller.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CylaVel;

internal static class ControlPlaneBridgePreflight
{
    /// <summary>
    /// Upper bound of 16 * 1024 * 1024 = 16,777,216 bytes, applied both to JSON state files read
    /// through ReadObject and to the upload outbox.
    /// </summary>
    private const int MaxStateBytes = 16 * 1024 * 1024;

    /// <summary>
    /// A ready Result is returned only after every check passes. Because checks run in order and
    /// the first refusal wins, the returned code names the earliest problem found, not all of them.
    /// </summary>
    public static Result Inspect(
        DeviceCredentials credentials,
        Grant grant,
        string driveModePath,
        string cloudOnlyRoot,
        bool requireClosedCacheFiles = true)
    {
        try
        {
            // This must run before the device id is used as a path segment at the Confined call.
            // The regex there limits it to lowercase hex, so it cannot carry separators or dot
            // segments.
            ValidateInputs(credentials, grant);
            var drive = ReadObject(driveModePath, "drive_mode_unavailable");
            RequireString(drive, "DeviceId", credentials.DeviceId, StringComparison.Ordinal);
            RequireServer(drive, "Server", credentials.ServerBaseUrl);
            // The sync root is matched case-insensitively, while the device id and mode strings
            // are matched ordinally.
            RequireString(drive, "Root", credentials.SyncPath, StringComparison.OrdinalIgnoreCase);
            RequireString(drive, "Mode", "cloud_only", StringComparison.Ordinal);
            RequireString(drive, "ControlPlane", "legacy", StringComparison.Ordinal);

            // Normalising the root first lets Confined compare its result against an absolute
            // prefix.
            var root = Path.GetFullPath(cloudOnlyRoot);
            var stateDirectory = Confined(root, credentials.DeviceId);
            EnsureOrdinaryDirectory(root, "cloud_root_unsafe");
            EnsureOrdinaryDirectory(stateDirectory, "legacy_state_unavailable");
            var cache = ReadObject(
                Path.Combine(stateDirectory, "cache-state.json"), "cache_state_unavailable");
            // Only schema 4 is accepted. A missing or non-integer SchemaVersion refuses earlier,
            // inside RequireInt64, as "cache_state_incomplete".
            if (RequireInt64(cache, "SchemaVersion") != 4)
            {
                throw new BridgeRefusal("cache_schema_not_legacy_v4");
            }

            RequireString(cache, "DeviceId", credentials.DeviceId, StringComparison.Ordinal);
            RequireServer(cache, "Server", credentials.ServerBaseUrl);
            // Each queue must exist as an array. A missing queue reports "incomplete", while a
            // non-empty one reports its own pending code.
            RequireEmptyArray(cache, "Dirty", "dirty_files_pending");
            RequireEmptyArray(cache, "PendingDeletes", "cache_deletes_pending");
            RequireEmptyArray(cache, "CacheCleanup", "cache_cleanup_pending");
            RequireEmptyArray(cache, "Metadata", "metadata_pending");
            // LocalMove must be present and explicitly JSON null, so an absent property refuses
            // just as a recorded move does.
            if (!cache.TryGetProperty("LocalMove", out var localMove)
                || localMove.ValueKind != JsonValueKind.Null)
            {
                throw new BridgeRefusal("local_move_pending");
            }

            var transfer = Path.Combine(stateDirectory, "transfer");
            EnsureOrdinaryDirectory(transfer, "transfer_state_unavailable");
            // The uploads directory is optional, but deletions.json is required because ReadObject
            // refuses a missing file.
            InspectUploads(Path.Combine(transfer, "uploads"));
            InspectDeletes(Path.Combine(transfer, "deletions.json"), credentials);
            // This runs after the specific checks, so any leftover entry in the transfer directory
            // refuses even when the known journals are clean.
            RejectUnownedTransferEntries(transfer);
            // When this flag is false, the pass that opens every cached payload file is skipped.
            if (requireClosedCacheFiles)
            {
                InspectCacheHandles(Path.Combine(stateDirectory, "content"));
            }
            return new Result(
                true, "ready", stateDirectory, grant.PlanDigest, grant.BootstrapRevision);
        }
        catch (BridgeRefusal refusal)
        {
            return Result.Refuse(refusal.Code);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException
                or InvalidDataException or ArgumentException or NotSupportedException)
        {
            return Result.Refuse("local_evidence_unreadable");
        }
    }

    private static void ValidateInputs(DeviceCredentials credentials, Grant grant)
    {
        // For example, a 16-character lowercase id such as "0123456789abcdef" passes, whereas
        // uppercase letters or 15 characters fail.
        if (credentials.ControlPlane != "legacy"
            || !Regex.IsMatch(credentials.DeviceId, "^[a-f0-9]{16,64}$"))
        {
            throw new BridgeRefusal("legacy_binding_required");
        }
        // The plan digest must be exactly 64 hex characters. Uri.IsHexDigit accepts either letter
        // case here, unlike the device id check.
        if (grant.DeviceId != credentials.DeviceId
            || grant.ControlPlane != "postgres"
            || grant.StorageMode != "cloud_only"
            || grant.BootstrapRevision < 1
            || grant.PlanDigest.Length != 64
            || grant.PlanDigest.Any(c => !Uri.IsHexDigit(c)))
        {
            throw new BridgeRefusal("cutover_grant_mismatch");
        }
    }

    /// <summary>Parses a size-bounded regular local file that is not a reparse point.</summary>
    private static JsonElement ReadObject(string path, string unavailable)
    {
        var full = Path.GetFullPath(path);
        if (!File.Exists(full) || IsReparse(full))
        {
            throw new BridgeRefusal(unavailable);
        }
        var length = new FileInfo(full).Length;
        // Two bytes is the smallest possible JSON object, "{}", so shorter files are refused
        // before parsing.
        if (length is < 2 or > MaxStateBytes)
        {
            throw new BridgeRefusal(unavailable);
        }
        using var stream = new FileStream(
            full, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024,
            FileOptions.SequentialScan);
        using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 64 });
        // Duplicate property names are rejected before the kind check, so a duplicate anywhere in
        // the file fails even when the root turns out not to be an object.
        SyncStateStorage.RejectDuplicateProperties(document.RootElement);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new BridgeRefusal(unavailable);
        }
        // Cloning is required because the JsonDocument is disposed when the method returns, which
        // would invalidate the original RootElement.
        return document.RootElement.Clone();
    }

    private static string Confined(string parent, string child)
    {
        // GetFullPath resolves ".." segments, and the check appends a separator to the prefix. For
        // example, parent C:\root with child "abc" gives C:\root\abc, which passes, while child
        // "..\x" gives C:\x and refuses. The separator also stops a path like C:\rootX from
        // matching C:\root.
        var value = Path.GetFullPath(Path.Combine(parent, child));
        if (!value.StartsWith(
                Path.TrimEndingDirectorySeparator(parent) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new BridgeRefusal("legacy_state_unsafe");
        }
        return value;
    }

    private static void EnsureOrdinaryDirectory(string path, string code)
    {
        if (!Directory.Exists(path) || IsReparse(path))
        {
            throw new BridgeRefusal(code);
        }
    }

    /// <summary>
    /// GetAttributes throws for a missing path, so callers test existence before calling this.
    /// </summary>
    private static bool IsReparse(string path) =>
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    private static void RequireString(
        JsonElement root, string name, string expected, StringComparison comparison)
    {
        if (!root.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.String
            || !string.Equals(value.GetString(), expected, comparison))
        {
            throw new BridgeRefusal("binding_mismatch");
        }
    }

    private static void RequireServer(JsonElement root, string name, string expected)
    {
        if (!root.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.String
            || !ServerOrigin.AreEquivalent(value.GetString(), expected))
        {
            throw new BridgeRefusal("binding_mismatch");
        }
    }

    private static long RequireInt64(JsonElement root, string name)
    {
        // The value must be a JSON number that fits in a long. Otherwise the same "incomplete"
        // refusal is thrown from inside the conditional expression.
        return root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out var number)
            ? number : throw new BridgeRefusal("cache_state_incomplete");
    }

    private static void RequireEmptyArray(JsonElement root, string name, string code)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            throw new BridgeRefusal("cache_state_incomplete");
        }
        if (value.GetArrayLength() != 0)
        {
            throw new BridgeRefusal(code);
        }
    }

    private static void InspectUploads(string directory)
    {
        // A missing uploads directory is treated as no pending uploads.
        if (!Directory.Exists(directory))
        {
            return;
        }
        EnsureOrdinaryDirectory(directory, "upload_state_unsafe");
        var outbox = Path.Combine(directory, "outbox.json");
        if (File.Exists(outbox))
        {
            var full = Path.GetFullPath(outbox);
            // Unlike ReadObject, the outbox has no minimum length and is read as text with depth
            // 32. An empty file therefore fails parsing and surfaces as
            // "local_evidence_unreadable".
            if (IsReparse(full) || new FileInfo(full).Length > MaxStateBytes)
            {
                throw new BridgeRefusal("upload_state_unsafe");
            }
            using var document = JsonDocument.Parse(File.ReadAllText(full), new JsonDocumentOptions { MaxDepth = 32 });
            SyncStateStorage.RejectDuplicateProperties(document.RootElement);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                throw new BridgeRefusal("upload_state_unsafe");
            }
            if (document.RootElement.GetArrayLength() != 0)
            {
                throw new BridgeRefusal("uploads_pending");
            }
        }
        // This loop runs whether or not an outbox exists. Apart from outbox.json, a ".payload"
        // name means an upload is still queued, and any other name refuses as unsafe.
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            var name = Path.GetFileName(entry);
            if (!string.Equals(name, "outbox.json", StringComparison.OrdinalIgnoreCase))
            {
                throw new BridgeRefusal(
                    name.EndsWith(".payload", StringComparison.OrdinalIgnoreCase)
                        ? "uploads_pending" : "upload_state_unsafe");
            }
        }
    }

    private static void InspectDeletes(string journal, DeviceCredentials credentials)
    {
        var root = ReadObject(journal, "delete_state_unavailable");
        // Delete-journal schemas 1 and 2 are both accepted.
        var schema = RequireInt64(root, "Schema");
        if (schema != 1 && schema != 2)
        {
            throw new BridgeRefusal("delete_state_unsafe");
        }
        RequireString(root, "Device", credentials.DeviceId, StringComparison.Ordinal);
        RequireServer(root, "Server", credentials.ServerBaseUrl);
        RequireEmptyArray(root, "Entries", "deletes_pending");
        // The guard sidecar beside the journal must exist, must not be a reparse point and must be
        // exactly one byte long.
        var sidecar = journal + ".guard";
        if (!File.Exists(sidecar) || IsReparse(sidecar) || new FileInfo(sidecar).Length != 1)
        {
            throw new BridgeRefusal("delete_state_unavailable");
        }
    }

    private static void RejectUnownedTransferEntries(string transfer)
    {
        // Names are compared case-insensitively, matching the outbox name comparison in
        // InspectUploads.
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "uploads", "deletions.json", "deletions.json.guard"
        };
        foreach (var entry in Directory.EnumerateFileSystemEntries(transfer))
        {
            if (!allowed.Contains(Path.GetFileName(entry)))
            {
                throw new BridgeRefusal("unknown_transfer_state");
            }
        }
    }

    /// <summary>Refuses reparse traversal and requires every local payload to be closed.</summary>
    private static void InspectCacheHandles(string content)
    {
        if (!Directory.Exists(content))
        {
            return;
        }
        EnsureOrdinaryDirectory(content, "cache_content_unsafe");
        // Every directory under content is checked for reparse attributes before any file is
        // opened.
        foreach (var directory in Directory.EnumerateDirectories(
                     content, "*", SearchOption.AllDirectories))
        {
            if (IsReparse(directory))
            {
                throw new BridgeRefusal("cache_content_unsafe");
            }
        }
        foreach (var file in Directory.EnumerateFiles(
                     content, "*", SearchOption.AllDirectories))
        {
            if (IsReparse(file))
            {
                throw new BridgeRefusal("cache_content_unsafe");
            }
            try
            {
                // Opening with FileShare.None fails while any other handle is open on the file.
                // The stream is disposed immediately, so a successful open leaves nothing held.
                using var owner = new FileStream(
                    file, FileMode.Open, FileAccess.Read, FileShare.None, 1);
            }
            catch (IOException)
            {
                throw new BridgeRefusal("cache_file_open");
            }
            catch (UnauthorizedAccessException)
            {
                throw new BridgeRefusal("cache_file_open");
            }
        }
    }

    /// <summary>Local cutover grant the preflight is checked against.</summary>
    internal sealed record Grant(
        string DeviceId,
        string PlanDigest,
        long BootstrapRevision,
        string ControlPlane,
        string StorageMode);

    /// <summary>Outcome of the preflight inspection.</summary>
    internal sealed record Result(
        bool Ready,
        string Code,
        string LegacyStateDirectory,
        string PlanDigest,
        long BootstrapRevision)
    {
        /// <summary>
        /// A refusal carries an empty directory and digest and a revision of 0, so a caller must
        /// branch on Ready before using those fields.
        /// </summary>
        public static Result Refuse(string code) => new(false, code, "", "", 0);
    }

    /// <summary>
    /// This exception is thrown only by the checks above and caught only by Inspect, where its Code
    /// becomes the Result code.
    /// </summary>
    private sealed class BridgeRefusal(string code) : Exception(code)
    {
        public string Code { get; } = code;
    }
}
