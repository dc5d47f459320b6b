/*
 * Builds a display overlay of queued renames for the sync-queue listing. Update merges the queued
 * renames with the outbox's active one, placing the active one first unless it is already listed,
 * and records each move's final projected destination as a root. AddRoots shows those roots as
 * queued moves. AddKnownPath rewrites a known path through the pending renames and gives it the
 * phase of the enclosing root. AddRoots must run before AddKnownPath on the same dictionary.
 */
namespace CylaVel;

/// <summary>
/// Presentation-only overlay for committed boundary renames. It never mutates sync-state.json.
/// It deliberately retains committed ancestors with pending descendants: stale realtime updates
/// cannot overtake the boundary rename, and descendants that were never reported locally cannot
/// disappear merely because the parent rename is outstanding.
/// </summary>
internal sealed class SyncRenameActivity
{
    private readonly DateTime _origin = DateTime.UtcNow;
    private Move[] _moves = [];
    private string[] _roots = [];
    private readonly HashSet<string> _scopes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _projected = new(StringComparer.Ordinal);

    private readonly record struct Move(string Id, string OldPath, string NewPath);
    public bool HasPending => _moves.Length != 0;

    public void Update(PendingSyncMove[] captured, PendingSyncMove? active)
    {
        if (captured.Length == 0 && active is null && _moves.Length == 0) return;
        var next = captured.Select(item => new Move(item.Id, item.OldPath, item.NewPath)).ToList();
        if (active is not null && next.All(item => item.Id != active.Id))
            next.Insert(0, new Move(active.Id, active.OldPath, active.NewPath));
        // Record-struct equality compares Id and both paths, so an unchanged list keeps the cached
        // projections.
        if (_moves.SequenceEqual(next)) return;
        _moves = next.ToArray();
        // Each NewPath is projected only through the moves after it, because earlier moves are
        // already reflected. For a→b then b→c, both roots come out as "c", and the duplicate is
        // then dropped.
        _roots = _moves.Select((move, index) => Project(move.NewPath, index + 1))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        _scopes.Clear();
        _scopes.UnionWith(_roots);
        _projected.Clear();
    }

    public void AddRoots(Dictionary<string, SyncQueueSnapshot> result)
    {
        // A root replaces an entry only if that entry is absent or Done, keeping an existing
        // timestamp or else this instance's creation time.
        foreach (var root in _roots)
            if (!result.TryGetValue(root, out var old) || old.Phase == SyncQueuePhase.Done)
                result[root] = new SyncQueueSnapshot
                    { RelativePath = root, Kind = "move", Phase = SyncQueuePhase.Queued, UpdatedAt = old?.UpdatedAt ?? _origin };
    }

    public void AddKnownPath(Dictionary<string, SyncQueueSnapshot> result, string knownPath)
    {
        var logical = knownPath;
        string? scope = null;
        if (_moves.Length != 0)
        {
            // The cache is projected through all moves and cleared by Update.
            if (!_projected.TryGetValue(knownPath, out logical!))
                _projected[knownPath] = logical = Project(knownPath, 0);
            if (_scopes.Contains(logical))
                scope = logical;
            else
            {
                // Tries parent prefixes from the longest, so "c/d/e.txt" checks "c/d" and then
                // "c".
                for (int i = logical.LastIndexOf('/'); i > 0; i = logical.LastIndexOf('/', i - 1))
                    if (_scopes.Contains(logical[..i])) { scope = logical[..i]; break; }
            }
        }
        // A live entry that is not Done wins over the overlay.
        if (result.TryGetValue(logical, out var actual) && actual.Phase != SyncQueuePhase.Done) return;
        if (scope is not null)
        {
            // A scope is always a root, so it is present once AddRoots has filled the dictionary.
            var scopedSource = result[scope];
            result[logical] = new SyncQueueSnapshot
            {
                RelativePath = logical,
                Kind = "move",
                Phase = scopedSource.Phase,
                UpdatedAt = scopedSource.UpdatedAt
            };
        }
        else if (actual is null)
            result[logical] = new SyncQueueSnapshot
                { RelativePath = logical, Kind = "upsert", Phase = SyncQueuePhase.Done, UpdatedAt = DateTime.MinValue };
    }

    /// <summary>
    /// Moves are applied in order from index first, so each rewrite sees the result of the earlier
    /// ones; matching ignores case, and the rest of the path keeps its case.
    /// </summary>
    private string Project(string path, int first)
    {
        for (int i = first; i < _moves.Length; i++)
        {
            var move = _moves[i];
            if (string.Equals(path, move.OldPath, StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(move.OldPath + "/", StringComparison.OrdinalIgnoreCase))
                path = move.NewPath + path[move.OldPath.Length..];
        }
        return path;
    }
}
