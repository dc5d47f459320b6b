/*
 * Keeps the cloud-only cache's local bookkeeping: which relative paths are dirty, materialized,
 * open, pending delete or awaiting cache cleanup, and which base revision each holds. When a
 * remote delete hits paths with unsent local edits, each edited file is copied to a conflict name,
 * the state moves to that copy and is saved, and only then is the delete queued. Sets and maps are
 * read and changed under _stateGate; writes that persist also take _persistenceGate first, always
 * in that order. LoadState rebuilds these collections from the JSON checkpoint after strict schema
 * checks and finishes any local move that was interrupted.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace CylaVel;

internal sealed partial class CloudOnlyEngine : ISyncActivitySource, IDisposable, DokanNetMirror.IMirrorHooks, IUpdateParticipant
{
    private async Task PreserveDirtyOnRemoteDeleteAsync(string relative, CancellationToken cancellationToken)
    {
        // A snapshot is taken under the lock so the slow copies below run without holding
        // _stateGate; paths made dirty after this point are not covered by this call.
        string[] dirty;
        lock (_stateGate)
        {
            // IsSameOrChild(path, relative) picks the deleted root itself and every dirty path
            // beneath it.
            dirty = [.. _dirty.Where(path => IsSameOrChild(path, relative))];
        }
        foreach (var path in dirty)
        {
            var source = FullPath(path);
            var stem = Path.GetFileNameWithoutExtension(source);
            // The stem is cut to 60 characters so the added suffix and extension keep the name
            // within path limits.
            if (stem.Length > 60) stem = stem[..60];
            // Only the file name survives, so the copy lands at the top of the cache:
            // "docs/report.txt" becomes "report (deleted remotely <32 hex digits>).txt" with no
            // directory part.
            var conflict = stem + $" (deleted remotely {Guid.NewGuid():N})" + Path.GetExtension(source);
            var target = FullPath(conflict);
            try
            {
                // Both the original and the conflict path are passed in, and the copy runs as
                // LocalCopy work in OutsideNamespaceGateWithAdmissionAsync.
                await OutsideNamespaceGateWithAdmissionAsync<bool>([path, conflict], TransferWorkKind.LocalCopy, () => { }, async () =>
                {
                    using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read,
                        131072, FileOptions.SequentialScan | FileOptions.Asynchronous);
                    // CreateNew makes the copy fail rather than overwrite if something already
                    // sits at the conflict path.
                    using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                        131072, FileOptions.SequentialScan | FileOptions.Asynchronous);
                    var buffer = new byte[131072];
                    long copied = 0;
                    while (true)
                    {
                        var read = await input.ReadAsync(buffer, cancellationToken);
                        if (read == 0) break;
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        copied += read;
                        // The optional hook is called after every chunk with the running byte
                        // total, for example 131072, then 262144, for a file longer than two
                        // buffers.
                        if (LocalPreservationCopyCheckpoint is not null)
                            await LocalPreservationCopyCheckpoint(path, copied, cancellationToken);
                    }
                    // Flush(true) pushes the bytes to disk before the state below starts to point
                    // at the copy.
                    output.Flush(true);
                    return true;
                }, false);
            }
            catch
            {
                // A partial or failed copy is removed so no half-written conflict file is left
                // behind; the original error is rethrown.
                try { File.Delete(target); } catch (IOException) { }
                throw;
            }
            try
            {
                // The persistence lock is taken before the state lock, the same order used
                // wherever both are held.
                lock (_persistenceGate)
                lock (_stateGate)
                {
                    var wasDirty = _dirty.Contains(path);
                    var wasMaterialized = _materialized.Contains(path);
                    var hadBase = _baseRevisions.TryGetValue(path, out var oldBase);
                    var wasCleanup = _cacheCleanup.Contains(path);
                    var wasPendingDelete = _pendingDeletes.Contains(path);
                    var hadView = _deleteViews.TryGetValue(path, out var oldView);
                    // A clone of the old view is kept because the rollback below puts it back if
                    // SaveState fails.
                    oldView = oldView?.Clone();
                    var conflictWasDirty = _dirty.Contains(conflict);
                    var conflictWasMaterialized = _materialized.Contains(conflict);
                    var conflictHadBase = _baseRevisions.TryGetValue(conflict, out var conflictOldBase);
                    // The copy is tracked as a new dirty, materialized file with base revision 0,
                    // so it is queued as a "create" and not as an edit of a server revision.
                    _dirty.Add(conflict);
                    _materialized.Add(conflict);
                    _baseRevisions[conflict] = 0;
                    _dirty.Remove(path);
                    _materialized.Remove(path);
                    _baseRevisions.Remove(path);
                    // CaptureDeletion can change _pendingDeletes and _deleteViews, which is why
                    // both are part of the rollback snapshot.
                    CaptureDeletion(path);
                    _cacheCleanup.Add(path);
                    try
                    {
                        // If the checkpoint can't be written, every set and map touched above goes
                        // back to its earlier membership, so memory and disk agree; the outer
                        // catch then deletes the copy.
                        SaveState();
                    }
                    catch
                    {
                        RestoreSetMembership(_dirty, path, wasDirty);
                        RestoreSetMembership(_materialized, path, wasMaterialized);
                        RestoreMapValue(_baseRevisions, path, hadBase, oldBase);
                        RestoreSetMembership(_cacheCleanup, path, wasCleanup);
                        RestoreSetMembership(_pendingDeletes, path, wasPendingDelete);
                        if (hadView) _deleteViews[path] = oldView!;
                        else _deleteViews.Remove(path);
                        RestoreSetMembership(_dirty, conflict, conflictWasDirty);
                        RestoreSetMembership(_materialized, conflict, conflictWasMaterialized);
                        RestoreMapValue(_baseRevisions, conflict, conflictHadBase, conflictOldBase);
                        throw;
                    }
                }
            }
            catch
            {
                try { File.Delete(target); } catch (IOException) { }
                throw;
            }
            // The upload, the change notice and the remote delete are queued only after the state
            // is saved, so a crash before this point leaves the original still dirty and no delete
            // recorded.
            UpdateQueue(conflict, "create", SyncQueuePhase.Queued, false, null, null);
            NotifyEntryChanged(conflict);
            QueueDeleteOperation(path);
        }
    }

    /// <summary>
    /// Returns true when relative, or any path beneath it, has unsent local changes.
    /// </summary>
    private bool HasDirtyDescendant(string relative)
    {
        lock (_stateGate) return _dirty.Any(path => IsSameOrChild(path, relative));
    }

    /// <summary>
    /// Overlap works in both directions: a scheduled root of "a" matches "a/b", and a scheduled
    /// root of "a/b" matches "a".
    /// </summary>
    private bool HasRemoteDeletePreservation(string relative)
    {
        return _scheduledRemotePreservations.Keys.Any(root =>
            IsSameOrChild(relative, root) || IsSameOrChild(root, relative));
    }

    /// <summary>
    /// Schedules one preservation per root; a second call for a root that is already scheduled
    /// returns at once.
    /// </summary>
    private void QueueRemoteDeletePreservation(string relative)
    {
        if (!_scheduledRemotePreservations.TryAdd(relative, 0)) return;
        QueueOperation(async () =>
        {
            // WaitForBackgroundOperationAsync is paired with the _operationGate release in the
            // finally block, so only one such background step runs at a time.
            await WaitForBackgroundOperationAsync(_cancellation.Token);
            try
            {
                EnsureLocalMoveCheckpoint();
                await PreserveDirtyOnRemoteDeleteAsync(relative, _cancellation.Token);
                // Zeroing _lastRevision follows the same pattern as the cache cleanup path when
                // remote entries are affected.
                Interlocked.Exchange(ref _lastRevision, 0);
                // The root is removed only after success; if preservation throws, it stays in
                // _scheduledRemotePreservations, later calls for it return early, and
                // HasRemoteDeletePreservation keeps reporting it.
                _scheduledRemotePreservations.TryRemove(relative, out _);
            }
            finally { _operationGate.Release(); }
        }, null);
    }

    /// <summary>
    /// Retries removal of cache entries recorded in _cacheCleanup, under the same operation gate as
    /// the other background steps.
    /// </summary>
    private async Task RetryPendingDeleteCacheCleanupAsync(CancellationToken cancellationToken)
    {
        await WaitForBackgroundOperationAsync(cancellationToken);
        try
        {
            EnsureLocalMoveCheckpoint();
            string[] candidates;
            lock (_stateGate) candidates = [.. _cacheCleanup];
            var changed = false;
            var changedRemote = false;
            // Deepest paths go first, so "a/b/c" is cleaned before "a/b" and "a", and children are
            // cleared before their parent directory.
            foreach (var relative in candidates
                .OrderByDescending(path => path.Count(ch => ch == '/')))
            {
                // Paths with a network transfer still running are skipped and stay in
                // _cacheCleanup for a later retry.
                if (HasNetworkOperation(relative)) continue;
                bool queued;
                // Only a true result from DeleteCacheEntry removes the path from _cacheCleanup; a
                // false result leaves it for the next pass.
                queued = DeleteCacheEntry(relative);
                if (queued)
                {
                    lock (_stateGate)
                    {
                        changed |= _cacheCleanup.Remove(relative);
                        // This records whether any known remote file or directory lies at or under
                        // the cleaned path, which decides whether _lastRevision is reset.
                        changedRemote |= _remoteFiles.Keys.Any(path =>
                            IsSameOrChild(path, relative)) || _remoteDirectories.Any(path =>
                            IsSameOrChild(path, relative));
                    }
                }
            }
            // State is saved only when at least one entry was removed, so a pass that changes
            // nothing writes nothing.
            if (changed)
            {
                SaveState();
                if (changedRemote) Interlocked.Exchange(ref _lastRevision, 0);
            }
        }
        finally { _operationGate.Release(); }
    }

    /// <summary>
    /// True when relative equals or lies under any pending delete or cache cleanup root, for
    /// example "a/b.txt" while "a" is pending.
    /// </summary>
    private bool IsPendingDelete(string relative)
    {
        lock (_stateGate)
            return _pendingDeletes.Concat(_cacheCleanup)
                .Any(path => IsSameOrChild(relative, path));
    }

    /// <summary>
    /// Exact-path check only; unlike the pending-delete test, descendants are not considered.
    /// </summary>
    private bool IsDirtyOrOpen(string relative)
    {
        lock (_stateGate) return _dirty.Contains(relative) || _openHandles.ContainsKey(relative);
    }

    private bool IsOpen(string relative) { lock (_stateGate) return _openHandles.ContainsKey(relative); }
    /// <summary>
    /// Reports whether a tracked open handle should hold back an upload. It tries to open the file
    /// with FileShare.None; if that works, the stale entry is dropped and upload may go on, and a
    /// sharing or access error counts as still open.
    /// </summary>
    private bool IsUploadBlockedByOpenHandle(string relative, string localPath)
    {
        if (!IsOpen(relative)) return false;
        try
        {
            // Small-file reads can close asynchronously after Last-Close. Prove
            // exclusive ownership before replacing the one-generation sending
            // batch; otherwise a lazy reader must not stall an independent batch.
            using (new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                // The entry is removed while the exclusive handle is still held, so no other
                // handle could have opened the file between the test and the removal.
                lock (_stateGate) _openHandles.Remove(relative);
                return false;
            }
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }
    private bool IsMaterialized(string relative) { lock (_stateGate) return _materialized.Contains(relative); }
    /// <summary>
    /// Stale means a local copy exists for a file the server lists, but the recorded base revision
    /// is missing or differs, for example base 3 against remote 4; unmaterialized or unlisted paths
    /// are never stale.
    /// </summary>
    private bool IsMaterializedRevisionStale(string relative)
    {
        lock (_stateGate)
        {
            return _materialized.Contains(relative) && _remoteFiles.TryGetValue(relative, out var remote) &&
                (!_baseRevisions.TryGetValue(relative, out var revision) || revision != remote.Revision);
        }
    }
    private IReadOnlyList<string> DirtySnapshot() { lock (_stateGate) return [.. _dirty]; }
    private IReadOnlyList<string> PendingDeleteSnapshot() { lock (_stateGate) return [.. _pendingDeletes]; }
    /// <summary>
    /// Maps a '/'-separated relative path to an absolute path inside CachePath. The result must
    /// start with the cache root plus a separator, compared case-insensitively, so "../x", a rooted
    /// path or one that resolves to the cache root itself all throw InvalidOperationException.
    /// </summary>
    private string FullPath(string relative)
    {
        var candidate = Path.GetFullPath(Path.Combine(CachePath,
            relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!candidate.StartsWith(Path.GetFullPath(CachePath).TrimEnd(Path.DirectorySeparatorChar) +
            Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("พบตำแหน่งแคชที่ไม่ปลอดภัย");
        return candidate;
    }

    /// <summary>
    /// Rebuilds the in-memory queues from the JSON checkpoint at _statePath. Any malformed or
    /// mismatched content raises an error instead of starting empty, so queued work is never
    /// dropped silently.
    /// </summary>
    private void LoadState()
    {
        try
        {
            string json;
            // A missing state file is accepted only when the cache directory is absent or empty; a
            // non-empty cache with no checkpoint throws, since its queued work couldn't be known.
            try { json = File.ReadAllText(_statePath); }
            catch (Exception readException) when (readException is FileNotFoundException or DirectoryNotFoundException)
            {
                var directory = Path.GetDirectoryName(_statePath)!;
                if (Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory).Any()) throw new InvalidDataException("พบแคชเดิมแต่บันทึกคิวหาย ไม่สามารถเริ่มเป็นคิวว่างได้");
                return;
            }
            using var document = JsonDocument.Parse(json);
            // Duplicate JSON properties are rejected before deserialization, because the
            // deserializer would otherwise keep one value without warning.
            SyncStateStorage.RejectDuplicateProperties(document.RootElement);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty(nameof(CloudOnlyCacheState.Dirty), out _) ||
                !document.RootElement.TryGetProperty(nameof(CloudOnlyCacheState.PendingDeletes), out _))
            {
                throw new InvalidDataException("ข้อมูลคิว Cloud-only ไม่ครบ");
            }
            var state = JsonSerializer.Deserialize<CloudOnlyCacheState>(json)
                ?? throw new InvalidDataException("ข้อมูลคิว Cloud-only ว่างหรือไม่สมบูรณ์");
            // The checkpoint must belong to this drive, and from schema 1 also to this device and
            // an equivalent server, before any of it is used.
            if (state.DriveId != _credentials.DriveId) throw new InvalidDataException("ข้อมูลแคชไม่ตรงกับไดรฟ์ทีมนี้ เก็บข้อมูลเดิมไว้เพื่อตรวจสอบ");
            if (state.SchemaVersion is not 0 and not 1 and not 2 and not 3 and not 4 and not 5 ||
                state.SchemaVersion >= 1 && (state.DeviceId != _credentials.DeviceId ||
                !ServerOrigin.AreEquivalent(state.Server, ServerIdentity)))
            {
                throw new InvalidDataException("ข้อมูลแคชไม่ตรงกับการเชื่อมต่อนี้");
            }
            // Schema 5 and an ordered source must appear together; either one without the other
            // throws.
            if ((state.SchemaVersion == 5) != (_orderedSource is not null))
                throw new InvalidDataException(
                    "Ordered namespace requires an explicit compatible cache migration");
            _orderedCheckpointExists = state.SchemaVersion == 5;
            // From schema 1 these properties must be present in the raw JSON, because a missing
            // property would otherwise deserialize to a default and look valid.
            if (state.SchemaVersion >= 1 &&
                new[] { nameof(CloudOnlyCacheState.CacheCleanup), nameof(CloudOnlyCacheState.BaseRevisions),
                    nameof(CloudOnlyCacheState.Metadata), nameof(CloudOnlyCacheState.DeviceId),
                    nameof(CloudOnlyCacheState.Server) }
                    .Any(field => !document.RootElement.TryGetProperty(field, out _)))
            {
                throw new InvalidDataException("ข้อมูลแคชรุ่นใหม่ไม่ครบ");
            }
            // The property checks above allow an explicit null, so the collections are checked for
            // null here as well.
            if (state.Dirty is null || state.PendingDeletes is null || state.CacheCleanup is null || state.BaseRevisions is null || state.Metadata is null) throw new InvalidDataException("ข้อมูลคิว Cloud-only ไม่ครบ");
            if (state.SchemaVersion >= 2)
            {
                // Schema 2 adds the observed namespace and per-path deletion views, and both must
                // be present.
                if (!document.RootElement.TryGetProperty(nameof(CloudOnlyCacheState.Observed), out var observedNode) ||
                    !document.RootElement.TryGetProperty(nameof(CloudOnlyCacheState.DeleteViews), out var viewNodes) ||
                    state.Observed is null || state.DeleteViews is null)
                {
                    throw new InvalidDataException("Missing observed namespace checkpoint");
                }
                ValidateObservedJson(observedNode);
                _observed = new(state.Observed, StringComparer.OrdinalIgnoreCase);
                if (viewNodes.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid deletion views");
                foreach (var node in viewNodes.EnumerateObject())
                {
                    var viewKey = node.Name;
                    ValidateCacheRelative(viewKey);
                    // Each view must be an object with a boolean Known and an Entries property,
                    // checked in the raw JSON so a missing flag can't default to false.
                    if (node.Value.ValueKind is not JsonValueKind.Object ||
                        !node.Value.TryGetProperty(nameof(CloudDeleteView.Known), out var knownNode) ||
                        knownNode.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                        !node.Value.TryGetProperty(nameof(CloudDeleteView.Entries), out var entriesNode))
                    {
                        throw new InvalidDataException("Incomplete deletion view");
                    }
                    ValidateObservedJson(entriesNode);
                    var view = state.DeleteViews[viewKey];
                    // View entries must lie within the view's own path, and a view with Known
                    // false must have no entries.
                    if (view is null || view.Entries is null ||
                        view.Entries.Keys.Any(path => !IsSameOrChild(path, viewKey)) ||
                        !view.Known && view.Entries.Count != 0)
                        throw new InvalidDataException("Invalid deletion scope");
                    // Deserialized dictionaries use ordinal keys, so entries and views are rebuilt
                    // with case-insensitive comparers to match the rest of the state.
                    view.Entries = new(view.Entries, StringComparer.OrdinalIgnoreCase);
                }
                _deleteViews = new(state.DeleteViews, StringComparer.OrdinalIgnoreCase);
                // Each pending delete needs its view; a delete with no recorded view throws.
                if (state.PendingDeletes.Any(path => !_deleteViews.ContainsKey(path)))
                    throw new InvalidDataException("Missing pending delete view");
            }
            else
            {
                // Schema 0 and 1 had no views, so each pending delete gets a default view.
                foreach (var path in state.PendingDeletes) _deleteViews[path] = new CloudDeleteView();
            }
            // Each list is checked on its own: every entry must be a valid cache path and appear
            // once, ignoring case, so "A/x" and "a/x" in one list throws.
            foreach (var list in new[] { state.Dirty, state.PendingDeletes, state.CacheCleanup })
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var relative in list) { ValidateCacheRelative(relative); if (!seen.Add(relative)) throw new InvalidDataException("รายการแคชซ้ำ"); }
            }
            // Base revisions must be valid paths with a revision of 0 or more.
            foreach (var (relative, revision) in state.BaseRevisions) { ValidateCacheRelative(relative); if (revision < 0) throw new InvalidDataException("รุ่นไฟล์แคชไม่ถูกต้อง"); }
            var mutationIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mutation in state.Metadata)
            {
                // Every metadata mutation needs a unique 32-character hexadecimal Id and a kind of
                // either "mkdir" or "move".
                if (mutation is null || mutation.Id is not { Length: 32 } ||
                    mutation.Id.Any(character => !Uri.IsHexDigit(character)) ||
                    !mutationIds.Add(mutation.Id) ||
                    mutation.Kind is not ("mkdir" or "move"))
                    throw new InvalidDataException("คำสั่งโฟลเดอร์แคชไม่ถูกต้อง");
                ValidateCacheRelative(mutation.Path);
                if (mutation.Kind == "move") ValidateCacheRelative(mutation.OldPath);
                // An expected snapshot is allowed only when UseSourceSnapshot is set and
                // DeleteSnapshot.IsValid accepts it.
                if (mutation.ExpectedSnapshot is not null &&
                    (!mutation.UseSourceSnapshot || !DeleteSnapshot.IsValid(mutation.ExpectedSnapshot))) throw new InvalidDataException("ลายนิ้วมือต้นทางของคำสั่งย้ายไม่ถูกต้อง");
                // Captured paths are allowed only on moves, must lie under the mutation's Path and
                // must not repeat.
                if (mutation.AvailablePaths is { } capturedPaths)
                {
                    var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var path in capturedPaths)
                    {
                        ValidateCacheRelative(path);
                        if (mutation.Kind != "move" ||
                            !IsSameOrChild(path, mutation.Path) ||
                            !paths.Add(path)) throw new InvalidDataException("รายการไฟล์เต็มของคำสั่งย้ายไม่ถูกต้อง");
                    }
                }
            }
            // From schema 4 the raw array must match the parsed count and spell out
            // UseSourceSnapshot as a boolean and both optional fields, even when null.
            if (state.SchemaVersion >= 4)
            {
                var document2 = document.RootElement;
                var metadataNode = document2.GetProperty(nameof(CloudOnlyCacheState.Metadata));
                if (metadataNode.ValueKind != JsonValueKind.Array ||
                    metadataNode.GetArrayLength() != state.Metadata.Count ||
                    metadataNode.EnumerateArray().Any(node => node.ValueKind != JsonValueKind.Object ||
                        !node.TryGetProperty(nameof(MetadataMutation.UseSourceSnapshot), out var useSourceNode) ||
                        useSourceNode.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                        !node.TryGetProperty(nameof(MetadataMutation.ExpectedSnapshot), out _) ||
                        !node.TryGetProperty(nameof(MetadataMutation.AvailablePaths), out _)))
                {
                    throw new InvalidDataException("ข้อมูลเงื่อนไขคำสั่งย้ายไม่ครบ");
                }
            }
            // Rebuilt case-insensitively so the lookups and rekeying below match paths regardless
            // of case.
            state.BaseRevisions = new(state.BaseRevisions, StringComparer.OrdinalIgnoreCase);
            // From schema 3 the LocalMove property must exist, though its value may be null.
            if (state.SchemaVersion >= 3)
            {
                var document2 = document.RootElement;
                if (!document2.TryGetProperty(nameof(CloudOnlyCacheState.LocalMove), out _))
                    throw new InvalidDataException("Missing local move checkpoint field");
            }
            // A non-null LocalMove is an interrupted local move that must be finished or discarded
            // before queues are filled.
            var capture = state.LocalMove;
            if (capture is not null)
            {
                if (state.SchemaVersion >= 4)
                {
                    var document2 = document.RootElement;
                    if (!document2.TryGetProperty(nameof(CloudOnlyCacheState.LocalMove), out var moveNode) ||
                        moveNode.ValueKind != JsonValueKind.Object ||
                        !moveNode.TryGetProperty(nameof(CloudLocalMove.AvailablePaths), out _))
                    {
                        throw new InvalidDataException("Missing local move available paths");
                    }
                }
                // The move Id must be 32 hex digits and not clash with any metadata Id. A move
                // onto an existing path other than a case-only rename must be a file replacing a
                // different file.
                if (state.SchemaVersion < 3 || capture.Id is not { Length: 32 } ||
                    capture.Id.Any(character => !Uri.IsHexDigit(character)) ||
                    !mutationIds.Add(capture.Id) ||
                    capture.Source is null || capture.Source.Directory != capture.Directory ||
                    (capture.Destination is not null && !string.Equals(capture.OldPath,
                        capture.Path, StringComparison.OrdinalIgnoreCase) &&
                        (!capture.Replace || capture.Directory ||
                            capture.Destination.Directory || capture.Source == capture.Destination)))
                {
                    throw new InvalidDataException("Invalid local move checkpoint");
                }
                ValidateCacheRelative(capture.OldPath);
                ValidateCacheRelative(capture.Path);
                if (capture.AvailablePaths is not null)
                {
                    var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var path in capture.AvailablePaths)
                    {
                        ValidateCacheRelative(path);
                        if (!IsSameOrChild(path, capture.OldPath) || !paths.Add(path))
                            throw new InvalidDataException("Invalid local move available path");
                    }
                }
                // An ordinally identical source and destination is rejected, as is a directory
                // moved into its own subtree; a rename that only changes case is allowed.
                if (capture.OldPath == capture.Path ||
                    capture.Directory && IsSameOrChild(capture.Path, capture.OldPath) &&
                    !string.Equals(capture.OldPath, capture.Path, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Invalid local move scope");
                var recoveredSource = FullPath(capture.OldPath);
                var recoveredDestination = FullPath(capture.Path);
                // Parent directory chains of both ends are checked before WasMoved inspects the
                // files.
                CheckCacheDirectoryChain(Path.GetDirectoryName(recoveredSource));
                CheckCacheDirectoryChain(Path.GetDirectoryName(recoveredDestination));
                // Queues are rekeyed only when WasMoved reports that the move took place on disk;
                // otherwise the checkpoint is dropped and paths keep their old keys.
                if (capture.WasMoved(recoveredSource, recoveredDestination))
                {
                    // When a server move replaced a different file, the replaced file's dirty
                    // flag, base revision and observed entry are dropped so they don't merge into
                    // the moved file's state.
                    if (capture.ServerMove && capture.Replace &&
                        !capture.Directory && !string.Equals(capture.OldPath,
                            capture.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        state.Dirty.RemoveAll(path =>
                            string.Equals(path, capture.Path, StringComparison.OrdinalIgnoreCase));
                        state.BaseRevisions.Remove(capture.Path);
                        _observed.Remove(capture.Path);
                    }
                    // A directory move rekeys every dirty path beneath OldPath, a file move only
                    // the exact path.
                    var dirty = new HashSet<string>(state.Dirty, StringComparer.OrdinalIgnoreCase);
                    RekeySet(dirty, capture.OldPath, capture.Path, capture.Directory);
                    state.Dirty = [.. dirty];
                    RekeyMap(state.BaseRevisions, capture);
                    RekeyMap(_observed, capture);
                    // A server move is added back as a pending move mutation so the server side is
                    // still carried out.
                    if (capture.ServerMove) state.Metadata.Add(MoveMutation(capture));
                }
                // Clearing the capture here only changes the loaded copy; nothing is written back
                // to disk in this method.
                state.LocalMove = null;
            }
            state.BaseRevisions = new(state.BaseRevisions, StringComparer.OrdinalIgnoreCase);
            // Every dirty path must still exist as a regular file; a missing file throws and is
            // wrapped as an IOException, and a directory or reparse point is rejected.
            foreach (var path in state.Dirty)
            {
                var full = FullPath(path);
                CheckCacheDirectoryChain(Path.GetDirectoryName(full));
                if ((File.GetAttributes(full) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                    throw new InvalidDataException("ไฟล์งานค้างถูกแทนที่ด้วยโฟลเดอร์หรือลิงก์");
                _dirty.Add(Normalize(path));
                _materialized.Add(Normalize(path));
                // Dirty files count as materialized, and a missing base revision defaults to 0.
                _baseRevisions[Normalize(path)] = state.BaseRevisions.GetValueOrDefault(Normalize(path));
            }
            foreach (var path in state.PendingDeletes) _pendingDeletes.Add(Normalize(path));
            foreach (var path in state.CacheCleanup) _cacheCleanup.Add(Normalize(path));
            _metadata.AddRange(state.Metadata);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            // Listed failures are wrapped in one IOException while the cache files are left in
            // place; an InvalidOperationException from FullPath is not in the filter and
            // propagates as is.
            throw new IOException("อ่านข้อมูลคิว Cloud-only ไม่สำเร็จ เก็บไฟล์แคชเดิมไว้เพื่อกู้คืน", ex);
        }
    }

    /// <summary>
    /// Trims the trailing slash so a base URL written with or without one gives the same identity.
    /// </summary>
    private string ServerIdentity => new Uri(_credentials.ServerBaseUrl,
        UriKind.Absolute).AbsoluteUri.TrimEnd('/');
    /// <summary>
    /// Moves entries from OldPath to Path: for a directory, the key and every descendant; for a
    /// file, only the exact key, matched case-insensitively. For example, "a/x.txt" becomes
    /// "b/x.txt" when "a" moves to "b".
    /// </summary>
    private static void RekeyMap<T>(Dictionary<string, T> map, CloudLocalMove move)
    {
        var matches = map.Where(pair => move.Directory
            ? IsSameOrChild(pair.Key, move.OldPath)
            : string.Equals(pair.Key, move.OldPath, StringComparison.OrdinalIgnoreCase)).ToArray();
        // All matches are removed before any are reinserted; with a case-insensitive map, renaming
        // "a" to "A" would otherwise write "A/x" and then delete it as the old "a/x".
        foreach (var pair in matches) map.Remove(pair.Key);
        foreach (var pair in matches)
            map[move.Path + pair.Key[move.OldPath.Length..]] = pair.Value;
    }
}
