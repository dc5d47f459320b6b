/*
 * Builds a sync manifest from an ordered namespace source in one of two ways. ReadAsync pages
 * through change events after a revision and keeps the last event seen for each path. If the
 * source reports that its change history has expired, it throws away what it has read and reads
 * the whole namespace snapshot instead. The snapshot read checks that paths are unique, that the
 * entry count matches the plan and that every ancestor directory is present. Both reads end in
 * Materialize, which sorts entries into files, directories and tombstones. AddSnapshotDeletions
 * then adds tombstones to a complete snapshot for local items the snapshot no longer lists.
 */
using System.Text.Json;
using System.Security.Cryptography;
namespace CylaVel;

/// <summary>
/// Converts the generalized ordered namespace stream into the existing manifest shape
/// only after the complete bounded stream has been read. A restarted or interrupted read
/// produces the same manifest and no protected local state may be changed by the caller.
/// </summary>
internal static class PostgresSyncManifest
{
    internal static async Task<ManifestResponse> ReadAsync(
        IOrderedNamespaceRebaseSource source,
        long since,
        CancellationToken ct,
        int pageSize = 250)
    {
        // pageSize must lie in 1..1000 and since must not be negative; a since of 0 starts from
        // ChangeCursor.Beginning.
        if (since < 0 || pageSize < 1 || pageSize > 1000) throw new ArgumentOutOfRangeException(nameof(since));
        var cursor = since == 0 ? ChangeCursor.Beginning : new ChangeCursor(since, long.MaxValue);
        // Stays null for the first fetch, then is fixed to that page's Through, so every later
        // page is requested and validated against the same upper revision.
        long? through = null;
        // Keys are case-insensitive, so paths that differ only in case share one entry.
        var entries = new Dictionary<string, (string Type, JsonElement Entry)>(StringComparer.OrdinalIgnoreCase);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            ChangePage page;
            // Expired history drops every entry gathered so far and restarts from a full snapshot,
            // which is then marked complete.
            try { page = await source.FetchAsync(cursor, through, pageSize, ct); }
            catch (ChangeHistoryExpiredException e) { return await ReadSnapshotAsync(source, e.Plan, ct, pageSize); }
            PostgresChangeTransport.Validate(page, cursor, through, pageSize);
            through ??= page.Through;
            // Later events overwrite earlier ones: a file event followed by a tombstone for the
            // same path leaves only the tombstone. Clone copies each element out of the page's
            // JSON so it stays usable after later pages are fetched.
            foreach (var change in page.Events) entries[change.Path] = (change.Type, change.Entry.Clone());
            // The revision reported is the last page's Through, and the result is flagged
            // incomplete because it holds only what changed since the starting revision.
            if (!page.More) return Materialize(entries, page.Through, false);
            // A page that claims More but does not move the cursor forward would make the loop
            // fetch the same page forever.
            if (page.Cursor.CompareTo(cursor) <= 0) throw new InvalidDataException("Change page made no progress");
            cursor = page.Cursor;
        }
    }

    private static async Task<ManifestResponse> ReadSnapshotAsync(
        IOrderedNamespaceRebaseSource source,
        NamespaceRebasePlan plan,
        CancellationToken ct,
        int pageSize)
    {
        // Unlike ReadAsync, a snapshot must not repeat a path, so entries are added with TryAdd
        // rather than overwritten.
        var entries = new Dictionary<string, (string Type, JsonElement Entry)>(StringComparer.OrdinalIgnoreCase);
        long cursor = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var page = await source.FetchRebaseAsync(plan.Id, cursor, pageSize, ct);
            // Every page must carry the same plan that came with the expiry exception, so pages
            // from two different snapshots cannot be mixed.
            if (page.Plan != plan) throw new InvalidDataException("Namespace snapshot identity changed");
            PostgresChangeTransport.ValidateRebasePage(page, cursor, pageSize);
            foreach (var e in page.Entries)
                if (!entries.TryAdd(e.Path, (e.Type, e.Entry.Clone())))
                    throw new InvalidDataException("Namespace snapshot repeats a path");
            if (!page.More)
            {
                // Unique paths plus a count equal to plan.EntryCount mean that every planned entry
                // arrived.
                if (entries.Count != plan.EntryCount)
                    throw new InvalidDataException("Namespace snapshot is incomplete");
                // Walks each path's ancestors from the nearest outward. For "a/b/c.txt" it checks
                // "a/b", then "a", and stops when LastIndexOf returns -1. Each ancestor must be
                // present with type "directory".
                foreach (var entry in entries)
                {
                    var slash = entry.Key.LastIndexOf('/');
                    while (slash >= 0)
                    {
                        var parent = entry.Key[..slash];
                        if (!entries.TryGetValue(parent, out var parentEntry) || parentEntry.Type != "directory")
                            throw new InvalidDataException("Namespace snapshot has a missing directory");
                        // A slash at index 0 means the parent checked was the empty string;
                        // without this break, LastIndexOf would be called with start index -1,
                        // which is out of range.
                        if (slash == 0) break;
                        slash = entry.Key.LastIndexOf('/', slash - 1);
                    }
                }
                return Materialize(entries, plan.Through, true);
            }
            // The snapshot cursor is a plain offset and must strictly increase from one page to
            // the next.
            if (page.Cursor <= cursor) throw new InvalidDataException("Namespace snapshot made no progress");
            cursor = page.Cursor;
        }
    }

    private static ManifestResponse Materialize(
        Dictionary<string, (string Type, JsonElement Entry)> entries, long revision, bool complete)
    {
        var manifest = new ManifestResponse { Ok = true, Revision = revision, CompleteNamespace = complete };
        // Entries come out in dictionary enumeration order, so no order of files, directories or
        // tombstones is promised.
        foreach (var (type, entry) in entries.Values)
            switch (type)
            {
                // Deserialize returns null for a JSON null literal, and that is rejected the same
                // way as an unknown type.
                case "file": manifest.Files.Add(entry.Deserialize<RemoteFile>() ?? throw new InvalidDataException("Missing file")); break;
                case "directory":
                    manifest.Directories.Add(entry.Deserialize<RemoteDirectory>() ?? throw new InvalidDataException("Missing directory")); break;
                case "tombstone":
                    manifest.Tombstones.Add(entry.Deserialize<RemoteTombstone>() ?? throw new InvalidDataException("Missing deletion")); break;
                default: throw new InvalidDataException("Unknown namespace entry");
            }
        return manifest;
    }

    internal static void AddSnapshotDeletions(ManifestResponse manifest, SyncState state)
    {
        // Only a complete snapshot can prove that something is gone; a change-based manifest
        // leaves out unchanged items.
        if (!manifest.Ok || !manifest.CompleteNamespace) return;
        var present = manifest.Files.Select(f => f.Path)
            .Concat(manifest.Directories.Select(d => d.Path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var deleted = manifest.Tombstones.Select(d => d.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, local) in state.Files)
        {
            // Skips local files that were never synced or that are newer than the snapshot, files
            // the snapshot still lists, and files that already have a tombstone. deleted.Add
            // rejects duplicates and also records the path. With snapshot revision 40, a local
            // file at revision 35 that is missing from the snapshot gets a tombstone at 40, while
            // one at 45 is kept.
            if (local.Revision is <= 0 || local.Revision > manifest.Revision || present.Contains(path) || !deleted.Add(path))
                continue;
            manifest.Tombstones.Add(new RemoteTombstone { Path = path, Revision = manifest.Revision, IsDirectory = false });
        }
        foreach (var (path, local) in state.Directories)
        {
            if (local.Revision is <= 0 || local.Revision > manifest.Revision || present.Contains(path) || deleted.Contains(path)) continue;
            var prefix = path + "/";
            // A directory keeps living if any descendant file or directory has no positive
            // revision or is newer than the snapshot, so its tombstone cannot remove pending local
            // children. The trailing "/" in the prefix stops "docs" from matching "docs2/x".
            if (state.Files.Any(f => f.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && (f.Value.Revision <= 0 || f.Value.Revision > manifest.Revision)) ||
                state.Directories.Any(d => d.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && (d.Value.Revision <= 0 || d.Value.Revision > manifest.Revision)))
                continue;
            deleted.Add(path);
            manifest.Tombstones.Add(new RemoteTombstone { Path = path, Revision = manifest.Revision, IsDirectory = true });
        }
    }
}
