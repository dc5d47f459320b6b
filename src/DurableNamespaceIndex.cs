/*
 * Keeps a durable, case-insensitive index of namespace change events for one device and server
 * origin, stored in a SQLite-style database inside a lease-locked directory. Apply upserts each
 * page's events as pending rows and advances a JSON checkpoint. Pending, Defer and Materialized
 * let a consumer fetch due rows, postpone them or clear them. A rebase has a required call order:
 * PrepareRebase, then repeated StageRebasePage calls, then CommitRebase. Only CommitRebase swaps
 * the staged snapshot in for the live entries, adding tombstones for entries the snapshot lacks.
 * Every public member takes _gate, and LiveEntries takes it once per batch.
 */
namespace CylaVel;

internal sealed class DurableNamespaceIndex : IDisposable
{
    private readonly WindowsNamespaceDb _db;
    private readonly FileStream _lease;
    private readonly string _device, _origin;
    private readonly object _gate = new();
    /// <summary>
    /// Deserialization fails when JSON omits a constructor parameter, so a stored state missing a
    /// field is rejected instead of being filled with a default.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        RespectRequiredConstructorParameters = true
    };
    private sealed record Checkpoint(int Schema, string Device, string Origin, ChangeCursor Cursor,
        long? Through, long CompletedThrough, string LastPageHash);
    private sealed record RebaseState(int Schema, NamespaceRebasePlan Plan, long NextOrdinal, bool Complete);
    /// <summary>
    /// Rejects a redirected directory before taking the owner.lock lease, and refuses to rebuild
    /// the database in a directory that already holds other files.
    /// </summary>
    public DurableNamespaceIndex(string directory, string device, string origin)
    {
        if (string.IsNullOrWhiteSpace(device)) throw new InvalidDataException("Missing namespace binding");
        _device = device;
        _origin = PostgresChangeTransport.ValidateOrigin(origin).AbsoluteUri;
        var root = Path.GetFullPath(directory);
        // Checks every existing ancestor, not just the target, so a reparse point anywhere on the
        // path is refused.
        for (var parent = new DirectoryInfo(root); parent is not null; parent = parent.Parent)
            if (parent.Exists && (parent.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Namespace directory redirected");
        Directory.CreateDirectory(root);
        foreach (var existing in Directory.EnumerateFileSystemEntries(root))
            if ((File.GetAttributes(existing) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Namespace file redirected");
        // FileShare.None means a second index opened on the same directory fails here while this
        // instance holds the lease.
        _lease = new(Path.Combine(root, "owner.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        WindowsNamespaceDb? database = null;
        try
        {
            var databasePath = Path.Combine(root, "namespace.db");
            var created = !File.Exists(databasePath);
            // After one successful open the initialized marker exists, so a later missing
            // namespace.db throws here instead of silently restarting from ChangeCursor.Beginning.
            if (created && Directory.EnumerateFileSystemEntries(root).Any(path => path != Path.Combine(root, "owner.lock")))
                throw new InvalidDataException("Missing namespace database; cannot reset existing index");
            database = new WindowsNamespaceDb(databasePath);
            _db = database;
            if (created)
                _db.Transaction(() =>
                {
                    _db.Rows("CREATE TABLE checkpoint(singleton INTEGER PRIMARY KEY CHECK(singleton=1), state TEXT NOT NULL)");
                    _db.Rows("CREATE TABLE entries(path_key TEXT PRIMARY KEY, event TEXT NOT NULL, event_id INTEGER NOT NULL, revision INTEGER NOT NULL, kind TEXT NOT NULL, pending INTEGER NOT NULL, retry_at INTEGER NOT NULL)");
                    _db.Rows("CREATE INDEX pending_entries ON entries(pending,retry_at,event_id)");
                    _db.Rows("CREATE INDEX live_entries ON entries(path_key) WHERE kind!='tombstone'");
                    WriteCheckpoint(new(1,_device,_origin,ChangeCursor.Beginning,null,0,""));
                });
            // Older databases lack the revision column, and existing rows get 0.
            if (!_db.Rows("PRAGMA table_info(entries)").Any(row=>row.Length>1 && row[1]=="revision"))
                _db.Rows("ALTER TABLE entries ADD COLUMN revision INTEGER NOT NULL DEFAULT 0");
            _db.Rows("CREATE TABLE IF NOT EXISTS rebase_state(singleton INTEGER PRIMARY KEY CHECK(singleton=1),state TEXT NOT NULL)");
            _db.Rows("CREATE TABLE IF NOT EXISTS rebase_entries(path_key TEXT PRIMARY KEY,event TEXT NOT NULL,event_id INTEGER NOT NULL,revision INTEGER NOT NULL,kind TEXT NOT NULL,pending INTEGER NOT NULL,ordinal INTEGER NOT NULL UNIQUE)");
            _db.Rows("CREATE INDEX IF NOT EXISTS rebase_entries_ordinal ON rebase_entries(ordinal)");
            // Validates the stored checkpoint against this device and origin before the directory
            // is marked initialized.
            ReadCheckpoint();
            using var initialized = new FileStream(Path.Combine(root,"initialized"),FileMode.OpenOrCreate,FileAccess.Write,FileShare.Read);
            initialized.Flush(true);
        }
        catch
        {
            // The lease is released on failure so the directory can be opened again.
            database?.Dispose();
            _lease.Dispose();
            throw;
        }
    }

    public ChangeCursor Cursor { get { lock(_gate) return ReadCheckpoint().Cursor; } }
    public long CompletedThrough { get { lock(_gate) return ReadCheckpoint().CompletedThrough; } }
    public bool HasPending { get { lock(_gate) return _db.Rows("SELECT 1 FROM entries WHERE pending=1 LIMIT 1").Count != 0; } }

    public bool Apply(ChangePage page, int limit)
    {
        lock(_gate)
        {
            // A hash of the whole serialized page, so an identical redelivery can be recognised.
            var pageHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(page)));
            _db.Transaction(() =>
            {
                var state=ReadCheckpoint();
                // A page with the checkpoint's cursor and an identical hash was already applied,
                // so the replay changes nothing.
                if(page.Cursor==state.Cursor && pageHash==state.LastPageHash) return;
                PostgresChangeTransport.Validate(page,state.Cursor,state.Through,limit);
                // Once a window is completed, a page may not report an earlier Through.
                if(page.Through<state.CompletedThrough) throw new InvalidDataException("Namespace window moved backwards");
                // Keys are upper-cased, so a newer event for the same path in any casing replaces
                // the row and resets it to pending and due now.
                foreach(var entry in page.Events)
                    _db.Rows("INSERT OR REPLACE INTO entries(path_key,event,event_id,revision,kind,pending,retry_at) VALUES (?,?,?,?,?,1,0)",
                        Key(entry.Path),System.Text.Json.JsonSerializer.Serialize(entry),entry.Id,entry.Revision,entry.Type);
                // While More is set, Through records the open window and CompletedThrough stays
                // put. For example, pages with Through 50 leave CompletedThrough at 40 until the
                // last page, which sets it to 50 and Through to null.
                WriteCheckpoint(new(1,_device,_origin,page.Cursor,page.More?page.Through:null,
                    page.More?state.CompletedThrough:page.Through,pageHash));
            });
            return true;
        }
    }

    public OrderedChange[] Pending(int limit=100)
    {
        if(limit<1 || limit>1000) throw new ArgumentOutOfRangeException(nameof(limit));
        lock(_gate)
            return _db.Rows("SELECT event FROM entries WHERE pending=1 AND retry_at<=? ORDER BY retry_at,event_id LIMIT ?",
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),limit)
                .Select(row=>Decode(row[0])).ToArray();
    }
    /// <summary>
    /// Keyset paging by path_key, 200 rows at a time, holding the lock only while each batch is
    /// read. Rows changed between batches can be seen or missed.
    /// </summary>
    public System.Collections.Generic.IEnumerable<OrderedChange> LiveEntries()
    {
        string after="";
        while(true)
        {
            System.Collections.Generic.List<string[]> rows;
            lock(_gate) rows=_db.Rows("SELECT path_key,event FROM entries WHERE kind!='tombstone' AND path_key>? ORDER BY path_key LIMIT 200",after);
            if(rows.Count==0) yield break;
            foreach(var row in rows) { after=row[0]; yield return Decode(row[1]); }
        }
    }
    public bool HasLiveDescendant(string path)
    { lock(_gate) return _db.Rows("SELECT 1 FROM entries WHERE path_key>=? AND path_key<? AND kind!='tombstone' LIMIT 1",Key(path)+"/",Key(path)+"0").Count!=0; }
    /// <summary>
    /// Matching event_id and pending=1 means that, if Apply has replaced the row with a newer
    /// event, the newer one is not delayed.
    /// </summary>
    public void Defer(OrderedChange entry) { lock(_gate) _db.Rows("UPDATE entries SET retry_at=? WHERE path_key=? AND event_id=? AND pending=1",
        DateTimeOffset.UtcNow.AddMilliseconds(500).ToUnixTimeMilliseconds(),Key(entry.Path),entry.Id); }
    public void Materialized(IEnumerable<OrderedChange> entries)
    { lock(_gate) _db.Transaction(() => { foreach(var entry in entries) _db.Rows("UPDATE entries SET pending=0,retry_at=0 WHERE path_key=? AND event_id=?",Key(entry.Path),entry.Id); }); }

    public long PrepareRebase(NamespaceRebasePlan plan)
    {
        ValidatePlan(plan);
        lock(_gate)
        {
            var state=ReadRebaseState();
            // Repeating the same plan resumes at its staged ordinal. Any other plan discards the
            // staged rows and restarts at 0, and an empty plan is complete immediately.
            if(state is not null && state.Plan==plan) return state.NextOrdinal;
            _db.Transaction(()=> { _db.Rows("DELETE FROM rebase_entries"); WriteRebaseState(new(1,plan,0,plan.EntryCount==0)); });
            return 0;
        }
    }

    public long StageRebasePage(NamespaceRebasePage page,int limit)
    {
        ValidatePlan(page.Plan);
        lock(_gate)
        {
            var state=ReadRebaseState() ?? throw new InvalidDataException("Namespace rebase was not prepared");
            if(state.Plan!=page.Plan) throw new InvalidDataException("Namespace rebase identity changed");
            // The page must continue exactly at NextOrdinal.
            PostgresChangeTransport.ValidateRebasePage(page,state.NextOrdinal,limit);
            _db.Transaction(()=>
            {
                foreach(var entry in page.Entries)
                {
                    var change=new OrderedChange(entry.Ordinal,entry.Revision,entry.Type,entry.Entry);
                    // Plain INSERT lets the primary key and unique ordinal reject a repeated path
                    // or ordinal, which fails the whole page.
                    _db.Rows("INSERT INTO rebase_entries(path_key,event,event_id,revision,kind,pending,ordinal) VALUES (?,?,?,?,?,1,?)",
                        Key(entry.Path),System.Text.Json.JsonSerializer.Serialize(change),entry.Ordinal,entry.Revision,entry.Type,entry.Ordinal);
                }
                // The row count must equal NextOrdinal, as ReadRebaseState checks, so page.Cursor
                // has to equal the number of entries staged so far.
                WriteRebaseState(state with{NextOrdinal=page.Cursor,Complete=!page.More});
            });
            return page.Cursor;
        }
    }

    /// <summary>
    /// Uses the same conditions CommitRebase enforces, so a caller can check them without
    /// triggering the throw.
    /// </summary>
    public bool HasCompleteRebaseFor(ChangeCursor cursor,long completedThrough)
    {
        lock(_gate)
        {
            var state=ReadRebaseState();
            return state is not null && state.Complete && state.NextOrdinal==state.Plan.EntryCount &&
                state.Plan.ResumeCursor==cursor && state.Plan.Through==completedThrough;
        }
    }

    public void CommitRebase(ChangeCursor cursor,long completedThrough)
    {
        lock(_gate)
        {
            var state=ReadRebaseState() ?? throw new InvalidDataException("Namespace rebase checkpoint missing");
            if(!state.Complete || state.NextOrdinal!=state.Plan.EntryCount || state.Plan.ResumeCursor!=cursor ||
                state.Plan.Through!=completedThrough)
                throw new InvalidDataException("Namespace rebase is not complete");
            _db.Transaction(()=>
            {
                var next=state.Plan.EntryCount;
                var after="";
                while(true)
                {
                    // Pages through live entries that are absent from the snapshot, 500 at a time,
                    // by key.
                    var missing=_db.Rows("SELECT e.path_key,e.event,e.kind FROM entries e WHERE e.kind!='tombstone' AND e.path_key>? AND NOT EXISTS(SELECT 1 FROM rebase_entries r WHERE r.path_key=e.path_key) ORDER BY e.path_key LIMIT 500",after);
                    if(missing.Count==0) break;
                    foreach(var row in missing)
                    {
                        after=row[0];
                        var source=Decode(row[1]);
                        // Tombstones get ordinals after the plan's entries. With EntryCount 10 and
                        // two missing paths, they take 11 and 12.
                        next=checked(next+1);
                        var tombstone=System.Text.Json.JsonSerializer.SerializeToElement(new { path=source.Path,revision=state.Plan.Through,is_directory=string.Equals(row[2],"directory",StringComparison.Ordinal) });
                        var change=new OrderedChange(next,state.Plan.Through,"tombstone",tombstone);
                        _db.Rows("INSERT INTO rebase_entries(path_key,event,event_id,revision,kind,pending,ordinal) VALUES(?,?,?,?,?,1,?)",
                            row[0],System.Text.Json.JsonSerializer.Serialize(change),next,state.Plan.Through,"tombstone",next);
                    }
                }
                // A staged row stays materialized only if the current row already had the same
                // kind and revision and was not pending; anything else must be delivered again.
                _db.Rows("UPDATE rebase_entries SET pending=CASE WHEN EXISTS(SELECT 1 FROM entries e WHERE e.path_key=rebase_entries.path_key AND e.kind=rebase_entries.kind AND e.revision=rebase_entries.revision AND e.pending=0) THEN 0 ELSE 1 END");
                _db.Rows("DELETE FROM entries");
                _db.Rows("INSERT INTO entries(path_key,event,event_id,revision,kind,pending,retry_at) SELECT path_key,event,event_id,revision,kind,pending,0 FROM rebase_entries");
                // A synthetic 64-hex-digit hash built from the plan id, so ReadCheckpoint's format
                // check still passes.
                var hash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("rebase:"+state.Plan.Id)));
                // Resumes at the plan's cursor with no open window, and the plan's Through counts
                // as completed.
                WriteCheckpoint(new(1,_device,_origin,state.Plan.ResumeCursor,null,state.Plan.Through,hash));
                _db.Rows("DELETE FROM rebase_entries");
                _db.Rows("DELETE FROM rebase_state");
            });
        }
    }

    /// <summary>
    /// Through is null between windows, so the cursor is bounded by CompletedThrough instead. The
    /// hash must be empty, as at creation, or 64 hex digits.
    /// </summary>
    private Checkpoint ReadCheckpoint()
    {
        var rows = _db.Rows("SELECT state FROM checkpoint WHERE singleton=1");
        if (rows.Count != 1) throw new InvalidDataException("Namespace checkpoint missing");
        using var document = System.Text.Json.JsonDocument.Parse(rows[0][0]);
        SyncStateStorage.RejectDuplicateProperties(document.RootElement);
        var state = System.Text.Json.JsonSerializer.Deserialize<Checkpoint>(document.RootElement, JsonOptions)
            ?? throw new InvalidDataException("Namespace checkpoint empty");
        PostgresChangeTransport.ValidateCursor(state.Cursor);
        if (state.Schema != 1 || state.Device != _device || !ServerOrigin.AreEquivalent(state.Origin,_origin) ||
            state.CompletedThrough < 0 || state.Cursor.Revision > (state.Through ?? state.CompletedThrough) ||
            state.Through < state.CompletedThrough || state.LastPageHash is null ||
            (state.LastPageHash!="" && (state.LastPageHash.Length!=64 || state.LastPageHash.Any(c => !Uri.IsHexDigit(c)))))
            throw new InvalidDataException("Namespace checkpoint mismatch");
        return state;
    }
    private RebaseState? ReadRebaseState()
    {
        var rows=_db.Rows("SELECT state FROM rebase_state WHERE singleton=1");
        if(rows.Count==0) return null;
        if(rows.Count!=1) throw new InvalidDataException("Namespace rebase checkpoint duplicated");
        using var document=System.Text.Json.JsonDocument.Parse(rows[0][0]);
        SyncStateStorage.RejectDuplicateProperties(document.RootElement);
        var state=System.Text.Json.JsonSerializer.Deserialize<RebaseState>(document.RootElement,JsonOptions) ??
            throw new InvalidDataException("Namespace rebase checkpoint empty");
        ValidatePlan(state.Plan);
        if(state.Schema!=1 || state.NextOrdinal<0 || state.NextOrdinal>state.Plan.EntryCount ||
            state.Complete!=(state.NextOrdinal==state.Plan.EntryCount))
            throw new InvalidDataException("Namespace rebase checkpoint invalid");
        // A row count that differs from NextOrdinal means staged rows and checkpoint were written
        // out of step, so the state is rejected.
        if(long.Parse(_db.Rows("SELECT count(*) FROM rebase_entries")[0][0])!=state.NextOrdinal)
            throw new InvalidDataException("Namespace rebase entries disagree with checkpoint");
        return state;
    }
    private void WriteRebaseState(RebaseState state)
    {
        _db.Rows("INSERT OR REPLACE INTO rebase_state(singleton,state) VALUES(1,?)",
            System.Text.Json.JsonSerializer.Serialize(state));
    }
    private static void ValidatePlan(NamespaceRebasePlan plan)
    {
        PostgresChangeTransport.ValidateCursor(plan.Floor);
        PostgresChangeTransport.ValidateCursor(plan.ResumeCursor);
        // Id must be a hyphenated GUID, ExpiresAt must be in UTC, and the resume cursor cannot
        // precede the floor or exceed Through.
        if(!Guid.TryParseExact(plan.Id,"D",out _) || plan.Through<0 || plan.EntryCount<0 ||
            plan.ResumeCursor.CompareTo(plan.Floor)<0 || plan.ResumeCursor.Revision>plan.Through ||
            plan.ExpiresAt.Offset!=TimeSpan.Zero)
            throw new InvalidDataException("Namespace rebase plan invalid");
    }
    private void WriteCheckpoint(Checkpoint state) { _db.Rows("INSERT OR REPLACE INTO checkpoint(singleton,state) VALUES (1,?)",System.Text.Json.JsonSerializer.Serialize(state)); }
    private static OrderedChange Decode(string json)
    {
        using var document = System.Text.Json.JsonDocument.Parse(json);
        SyncStateStorage.RejectDuplicateProperties(document.RootElement);
        var entry = System.Text.Json.JsonSerializer.Deserialize<OrderedChange>(document.RootElement, JsonOptions)
            ?? throw new InvalidDataException("Namespace entry missing");
        // Wraps the stored entry in a one-event page and runs the same validation Apply uses,
        // starting from ChangeCursor.Beginning with limit 1.
        PostgresChangeTransport.Validate(new(entry.Revision,false,entry.Cursor,[entry]),ChangeCursor.Beginning,null,1);
        return entry;
    }
    /// <summary>
    /// Case-insensitive keys, so paths that differ only in case share one row.
    /// </summary>
    private static string Key(string path) => path.ToUpperInvariant();
    /// <summary>
    /// Taking _gate waits for any in-flight call, and the lease is released only after the database
    /// is closed.
    /// </summary>
    public void Dispose() { lock(_gate) { _db.Dispose(); _lease.Dispose(); } }
}
