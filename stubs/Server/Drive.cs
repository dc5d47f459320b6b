// Part of the server stand-in (see Program.cs): the drive's namespace, kept in memory.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CylaVel.ServerStandIn;

sealed class Entry
{
    public string Path = "";
    public bool IsDirectory;
    public long Revision;
    public long Size;
    public string Sha256 = "";
    public long Mtime;

    public JsonObject ToJson() => IsDirectory
        ? new JsonObject { ["path"] = Path, ["revision"] = Revision }
        : new JsonObject { ["path"] = Path, ["revision"] = Revision, ["size"] = Size, ["sha256"] = Sha256, ["mtime"] = Mtime };
}

sealed record ChangeEvent(long Id, long Revision, string Type, JsonObject Entry);

sealed record RebasePlan(string Id, long Through, JsonObject[] Entries, (long Revision, long EventId) Floor,
    (long Revision, long EventId) Resume, DateTimeOffset ExpiresAt);

/// <summary>
/// Files, folders and tombstones with their revisions, and the ordered change log. Every change
/// takes the next revision; every event the next id. Paths compare without regard to case.
/// </summary>
sealed class Drive(string driveId, int historyLimit)
{
    public readonly object Gate = new();
    public string DriveId { get; } = driveId;
    public string NamespaceKey { get; } = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(driveId)))[..32].ToLowerInvariant();
    public long Revision { get; private set; }
    readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, (long Revision, bool IsDirectory, string Path)> _tombstones = new(StringComparer.OrdinalIgnoreCase);
    readonly List<ChangeEvent> _events = [];
    readonly Dictionary<string, JsonObject> _operations = new(StringComparer.Ordinal);
    readonly Dictionary<string, RebasePlan> _plans = new(StringComparer.OrdinalIgnoreCase);
    (long Revision, long EventId) _compactedThrough = (0, 0);
    long _nextEvent = 1;

    public long UsedBytes => _entries.Values.Where(e => !e.IsDirectory).Sum(e => e.Size);
    public Entry? Find(string path) => _entries.GetValueOrDefault(path);
    public IEnumerable<Entry> Live => _entries.Values;

    public static bool ValidPath(string? path) =>
        !string.IsNullOrWhiteSpace(path) && path.Length <= 2048 && !path.Contains('\\') && !path.StartsWith('/')
        && path.Split('/').All(part => part is not ("" or "." or "..") && part.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0
            && part.IndexOfAny(['<', '>', ':', '"', '|', '?', '*']) < 0 && !part.EndsWith(' ') && !part.EndsWith('.'));

    static string? Parent(string path) => path.LastIndexOf('/') is var at and > 0 ? path[..at] : null;
    bool ParentExists(string path) => Parent(path) is not { } parent || _entries.GetValueOrDefault(parent)?.IsDirectory == true;

    /// <summary>
    /// The entry and everything under it, parents first.
    /// </summary>
    List<Entry> Subtree(string root) => _entries.Values
        .Where(e => string.Equals(e.Path, root, StringComparison.OrdinalIgnoreCase) || e.Path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
        .OrderBy(e => e.Path.Length).ToList();

    /// <summary>
    /// The fingerprint the client computes before a delete or move: sorted "D:"/"F:" + hex(path) +
    /// ":" + revision lines of the subtree, SHA-256, lowercase hex.
    /// </summary>
    public string Snapshot(string root)
    {
        var lines = Subtree(root).Select(e => (e.IsDirectory ? "D:" : "F:") + Convert.ToHexString(Encoding.UTF8.GetBytes(e.Path)).ToLowerInvariant()
            + ":" + e.Revision.ToString(CultureInfo.InvariantCulture)).ToList();
        lines.Sort(StringComparer.Ordinal);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', lines)))).ToLowerInvariant();
    }

    void Record(string type, Entry entry, bool isDirectory = false)
    {
        var json = type == "tombstone"
            ? new JsonObject { ["path"] = entry.Path, ["revision"] = Revision, ["is_directory"] = isDirectory }
            : entry.ToJson();
        _events.Add(new(_nextEvent++, Revision, type, json));
        // Past the history limit the oldest events are dropped; a client behind them must rebase.
        while (_events.Count > historyLimit)
        {
            _compactedThrough = (_events[0].Revision, _events[0].Id);
            _events.RemoveAt(0);
        }
    }

    void Put(Entry entry)
    {
        _entries[entry.Path] = entry;
        _tombstones.Remove(entry.Path);
        Record(entry.IsDirectory ? "directory" : "file", entry);
    }

    void Remove(Entry entry)
    {
        _entries.Remove(entry.Path);
        _tombstones[entry.Path] = (Revision, entry.IsDirectory, entry.Path);
        Record("tombstone", entry, entry.IsDirectory);
    }

    /// <summary>
    /// A repeated operation id gets the reply of its first run.
    /// </summary>
    public JsonObject Once(string? operationId, Func<JsonObject> run)
    {
        if (operationId is not null && _operations.TryGetValue(operationId, out var done)) return (JsonObject)done.DeepClone();
        var reply = run();
        if (operationId is not null && reply["ok"]?.GetValue<bool>() == true) _operations[operationId] = (JsonObject)reply.DeepClone();
        return reply;
    }

    public JsonObject Mkdir(string path)
    {
        if (!ValidPath(path)) return Error("invalid_path");
        if (_entries.TryGetValue(path, out var existing))
            return existing.IsDirectory
                ? new JsonObject { ["ok"] = true, ["created"] = false, ["directory"] = existing.ToJson() }
                : Error("path_is_file");
        if (!ParentExists(path)) return Error("parent_missing");
        Revision++;
        var entry = new Entry { Path = path, IsDirectory = true, Revision = Revision };
        Put(entry);
        return new JsonObject { ["ok"] = true, ["created"] = true, ["directory"] = entry.ToJson() };
    }

    /// <summary>
    /// A delete whose snapshot no longer matches keeps the data (preserved); a missing path is
    /// already absent.
    /// </summary>
    public JsonObject Delete(string path, string? operationId, string? expectedSnapshot)
    {
        JsonObject Reply(bool applied, bool preserved, string? message = null) => new()
        {
            ["ok"] = true, ["queued"] = false, ["operation_id"] = operationId, ["expected_snapshot"] = expectedSnapshot,
            ["applied"] = applied, ["preserved"] = preserved, ["message"] = message
        };
        if (!ValidPath(path)) return Error("invalid_path");
        if (!_entries.ContainsKey(path)) return Reply(false, false, "already_absent");
        if (expectedSnapshot is not null && Snapshot(path) != expectedSnapshot) return Reply(false, true, "changed_since_observed");
        Revision++;
        foreach (var entry in Subtree(path).AsEnumerable().Reverse()) Remove(entry);
        return Reply(true, false);
    }

    public JsonObject Move(string oldPath, string newPath, bool replace, string? expectedSnapshot)
    {
        if (!ValidPath(oldPath) || !ValidPath(newPath) || string.Equals(oldPath, newPath, StringComparison.Ordinal)
            || newPath.StartsWith(oldPath + "/", StringComparison.OrdinalIgnoreCase))
            return Error("invalid_path");
        if (!_entries.ContainsKey(oldPath)) return Error("source_missing");
        if (expectedSnapshot is not null && Snapshot(oldPath) != expectedSnapshot)
            return new JsonObject
            {
                ["ok"] = true, ["revision"] = Revision, ["expected_snapshot"] = expectedSnapshot,
                ["applied"] = false, ["preserved"] = true, ["entries"] = new JsonArray()
            };
        var caseOnly = string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase);
        if (!caseOnly && _entries.ContainsKey(newPath) && !replace) return Error("target_exists");
        if (!ParentExists(newPath)) return Error("parent_missing");
        var moving = Subtree(oldPath);
        Revision++;
        if (!caseOnly && _entries.ContainsKey(newPath))
            foreach (var entry in Subtree(newPath).AsEnumerable().Reverse()) Remove(entry);
        var moved = new JsonArray();
        foreach (var entry in moving.AsEnumerable().Reverse()) Remove(entry);
        foreach (var entry in moving)
        {
            var suffix = entry.Path[oldPath.Length..];
            var next = new Entry { Path = newPath + suffix, IsDirectory = entry.IsDirectory, Revision = Revision, Size = entry.Size, Sha256 = entry.Sha256, Mtime = entry.Mtime };
            Put(next);
            moved.Add(new JsonObject
            {
                ["previous_revision"] = entry.Revision, ["revision"] = Revision, ["is_directory"] = entry.IsDirectory,
                ["old_path"] = oldPath + suffix, ["new_path"] = next.Path
            });
        }
        return new JsonObject
        {
            ["ok"] = true, ["revision"] = Revision, ["expected_snapshot"] = expectedSnapshot,
            ["applied"] = true, ["preserved"] = false, ["entries"] = moved
        };
    }

    /// <summary>
    /// Records an uploaded file. When the path has moved on from the revision the upload started
    /// from, the file is kept beside it as a conflict copy instead.
    /// </summary>
    public Entry? Commit(string path, long previousRevision, long size, string sha256)
    {
        if (!ValidPath(path) || !ParentExists(path)) return null;
        var current = _entries.GetValueOrDefault(path);
        if (current is { IsDirectory: true } || (current is not null && current.Revision != previousRevision))
        {
            var dot = path.LastIndexOf('.') is var d && d > path.LastIndexOf('/') + 1 ? d : path.Length;
            var stamp = DateTime.UtcNow.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture);
            path = path[..dot] + " (conflict " + stamp + ")" + path[dot..];
            for (var n = 2; _entries.ContainsKey(path); n++) path = path[..dot] + $" (conflict {stamp} {n})" + path[dot..];
        }
        if (current is not null && current.Sha256 == sha256 && current.Revision == previousRevision && current.Path == path)
            return current;
        Revision++;
        var entry = new Entry { Path = _entries.GetValueOrDefault(path)?.Path ?? path, Revision = Revision, Size = size, Sha256 = sha256, Mtime = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        Put(entry);
        return entry;
    }

    static int Compare((long Revision, long EventId) a, (long Revision, long EventId) b) =>
        a.Revision != b.Revision ? a.Revision.CompareTo(b.Revision) : a.EventId.CompareTo(b.EventId);

    public JsonObject Changes((long Revision, long EventId) cursor, long? through, int limit)
    {
        if (Compare(cursor, _compactedThrough) < 0)
        {
            var plan = NewPlan();
            return new JsonObject { ["ok"] = true, ["rebase_required"] = true, ["rebase"] = PlanJson(plan) };
        }
        var top = through ?? Revision;
        var candidates = _events.Where(e => Compare((e.Revision, e.Id), cursor) > 0 && e.Revision <= top).ToList();
        var page = candidates.Take(limit).ToList();
        var last = page.Count > 0 ? (page[^1].Revision, page[^1].Id) : cursor;
        return new JsonObject
        {
            ["ok"] = true, ["through"] = top, ["more"] = candidates.Count > limit,
            ["cursor"] = new JsonObject { ["revision"] = last.Item1, ["event_id"] = last.Item2 },
            ["events"] = new JsonArray(page.Select(e => (JsonNode)new JsonObject
            {
                ["id"] = e.Id, ["revision"] = e.Revision, ["type"] = e.Type, ["entry"] = e.Entry.DeepClone()
            }).ToArray())
        };
    }

    RebasePlan NewPlan()
    {
        var entries = _entries.Values.OrderBy(e => e.Path, StringComparer.Ordinal).Select(e => e.ToJson()).ToArray();
        var resume = _events.Count > 0 ? (_events[^1].Revision, _events[^1].Id) : _compactedThrough;
        var plan = new RebasePlan(Guid.NewGuid().ToString("D"), Revision, entries, _compactedThrough, resume, DateTimeOffset.UtcNow.AddMinutes(15));
        _plans[plan.Id] = plan;
        return plan;
    }

    static JsonObject PlanJson(RebasePlan plan) => new()
    {
        ["id"] = plan.Id, ["through"] = plan.Through, ["entry_count"] = plan.Entries.Length,
        ["floor"] = new JsonObject { ["revision"] = plan.Floor.Revision, ["event_id"] = plan.Floor.EventId },
        ["resume_cursor"] = new JsonObject { ["revision"] = plan.Resume.Revision, ["event_id"] = plan.Resume.EventId },
        ["expires_at"] = plan.ExpiresAt.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
    };

    public JsonObject? RebasePage(string id, long after, int limit)
    {
        if (!_plans.TryGetValue(id, out var plan) || plan.ExpiresAt <= DateTimeOffset.UtcNow || after > plan.Entries.Length) return null;
        var page = plan.Entries.Skip((int)after).Take(limit).ToArray();
        var cursor = after + page.Length;
        return new JsonObject
        {
            ["ok"] = true, ["rebase"] = PlanJson(plan), ["cursor"] = cursor, ["more"] = cursor < plan.Entries.Length,
            ["entries"] = new JsonArray(page.Select((entry, index) => (JsonNode)new JsonObject
            {
                ["ordinal"] = after + index + 1, ["type"] = entry.ContainsKey("sha256") ? "file" : "directory", ["entry"] = entry.DeepClone()
            }).ToArray())
        };
    }

    /// <summary>
    /// since 0 lists everything; later ones list what changed after that revision.
    /// </summary>
    public JsonObject Manifest(long since) => new()
    {
        ["ok"] = true, ["revision"] = Revision,
        ["files"] = new JsonArray(_entries.Values.Where(e => !e.IsDirectory && e.Revision > since).Select(e => (JsonNode)e.ToJson()).ToArray()),
        ["directories"] = new JsonArray(_entries.Values.Where(e => e.IsDirectory && e.Revision > since).Select(e => (JsonNode)e.ToJson()).ToArray()),
        ["tombstones"] = new JsonArray(_tombstones.Values.Where(t => since > 0 && t.Revision > since).Select(t => (JsonNode)new JsonObject
        {
            ["path"] = t.Path, ["revision"] = t.Revision, ["is_directory"] = t.IsDirectory
        }).ToArray())
    };

    public static JsonObject Error(string code) => new() { ["ok"] = false, ["error"] = code };
}
