/*
 * Keeps the cloud-only namespace in step with the server: it commits finished metadata mutations,
 * uploads dirty files, and turns synced or stale files back into sparse placeholders. It also
 * builds the activity snapshots the tray shows. Namespace state (_observed, _deleteViews,
 * _baseRevisions, _remoteFiles, _remoteDirectories, _dirty, _materialized, _cacheCleanup,
 * _metadata) is read and written under _stateGate, and the UI queue under _queueGate. Network
 * sends and file checks run through OutsideNamespaceGateAsync. After a change is persisted, the
 * code clears _lastRevision to force a full refresh or bumps _namespaceMutationEpoch, always after
 * SaveState and never before it.
 */
using DokanNet;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace CylaVel;

internal sealed partial class CloudOnlyEngine : ISyncActivitySource, IDisposable, DokanNetMirror.IMirrorHooks, IUpdateParticipant
{
    /// <summary>
    /// Applies the server's answer for `item`, which must be the head of _metadata: FinalPath skips
    /// index 0 as the item itself, and a failed save puts it back at index 0. Locks are taken in
    /// the order _persistenceGate then _stateGate. Every change is made in memory, SaveState
    /// persists it, and if SaveState throws, all touched collections are restored and the exception
    /// is rethrown.
    /// </summary>
    private void CommitMetadata(
        MetadataMutation item,
        DirectoryResponse? directory,
        MoveResponse? move)
    {
        lock (_persistenceGate)
        {
            lock (_stateGate)
            {
                // Snapshots for rollback. Delete views are cloned deeply because their Entries are
                // changed in place below. The other maps only need shallow copies, because
                // RemoteFile values are copied before they are changed (see the Copy call in the
                // move loop).
                var previousObserved = new Dictionary<string, CloudObservedEntry>(
                    _observed,
                    StringComparer.OrdinalIgnoreCase);
                var previousDeleteViews = _deleteViews.ToDictionary(
                    p => p.Key,
                    p => p.Value.Clone(),
                    StringComparer.OrdinalIgnoreCase);
                var previousBase = new Dictionary<string, long>(
                    _baseRevisions,
                    StringComparer.OrdinalIgnoreCase);
                var previousFiles = new Dictionary<string, RemoteFile>(
                    _remoteFiles,
                    StringComparer.OrdinalIgnoreCase);
                var previousDirectories = new HashSet<string>(
                    _remoteDirectories,
                    StringComparer.OrdinalIgnoreCase);
                var previousDirty = new HashSet<string>(
                    _dirty,
                    StringComparer.OrdinalIgnoreCase);
                var previousMaterialized = new HashSet<string>(
                    _materialized,
                    StringComparer.OrdinalIgnoreCase);
                var previousCacheCleanup = new HashSet<string>(
                    _cacheCleanup,
                    StringComparer.OrdinalIgnoreCase);
                // A created directory is recorded at its path after any later queued moves. TryAdd
                // leaves an existing observed entry as it is. Only known delete views whose root
                // contains the path get the entry.
                if (directory?.Created == true)
                {
                    var path = FinalPath(directory.Directory.Path);
                    var observedDirectory =
                        new CloudObservedEntry(
                            directory.Directory.Revision,
                            true);
                    _observed.TryAdd(path, observedDirectory);
                    foreach (var (root, view) in _deleteViews)
                        if (view.Known && IsSameOrChild(path, root))
                            view.Entries.TryAdd(
                                path,
                                observedDirectory);
                }
                // Only an explicit rejection takes this branch. A null `move` falls through to the
                // loop with no entries, so only the directory result (if any) is applied.
                if (move?.Applied == false)
                    PreserveLocalAfterRejectedMove(item);
                else
                {
                    foreach (var e in move?.Entries ?? [])
                    {
                    // Entries are reprojected through later queued moves. For example, NewPath
                    // "a/x" with a later move from OldPath "a" to Path "b" becomes "b" + "/x" =
                    // "b/x".
                    var path = FinalPath(e.NewPath);
                    CloudDeleteView.Advance(
                        _observed,
                        path,
                        e.PreviousRevision,
                        e.Revision,
                        e.IsDirectory);
                    if (!e.IsDirectory)
                    {
                        // The base revision advances only if it still equals the revision the
                        // server moved from. A base that has already changed locally is left
                        // alone.
                        if (_baseRevisions.TryGetValue(
                            path,
                            out var baseRevision) &&
                            baseRevision == e.PreviousRevision)
                            _baseRevisions[path] = e.Revision;
                        if (_remoteFiles.TryGetValue(
                            path,
                            out var remote) &&
                            remote.Revision == e.PreviousRevision)
                        {
                            // Copy before changing the revision so the RemoteFile held in
                            // previousFiles keeps its old revision for rollback.
                            var advanced = remote.Copy();
                            advanced.Revision = e.Revision;
                            _remoteFiles[path] = advanced;
                        }
                    }
                    foreach (var view in _deleteViews.Values)
                        if (view.Known)
                            CloudDeleteView.Advance(
                                view.Entries,
                                path,
                                e.PreviousRevision,
                                e.Revision,
                                e.IsDirectory);
                    }
                }
                // The item is removed before saving so the persisted state no longer lists it as
                // pending.
                _metadata.Remove(item);
                try
                {
                    SaveState();
                }
                catch
                {
                    // _observed and _deleteViews get their snapshot objects back. The other
                    // collections are cleared and refilled, so the same instances stay in place.
                    _observed = previousObserved;
                    _deleteViews = previousDeleteViews;
                    _baseRevisions.Clear();
                    foreach (var pair in previousBase)
                        _baseRevisions.Add(pair.Key, pair.Value);
                    _remoteFiles.Clear();
                    foreach (var pair in previousFiles)
                        _remoteFiles.Add(pair.Key, pair.Value);
                    _remoteDirectories.Clear();
                    _remoteDirectories.UnionWith(previousDirectories);
                    _dirty.Clear();
                    _dirty.UnionWith(previousDirty);
                    _materialized.Clear();
                    _materialized.UnionWith(previousMaterialized);
                    _cacheCleanup.Clear();
                    _cacheCleanup.UnionWith(previousCacheCleanup);
                    // Reinserting at index 0 restores the head position that FinalPath and the
                    // next commit depend on.
                    _metadata.Insert(0, item);
                    throw;
                }
                // The epoch is bumped only after the state has been saved.
                Interlocked.Increment(
                    ref _namespaceMutationEpoch);
            }
        }
        // Rewrites a path through every queued move after the head item, in queue order, so each
        // later move sees the result of the ones before it.
        string FinalPath(string path)
        {
            foreach (var later in _metadata.Skip(1))
                if (later.Kind == "move" &&
                    IsSameOrChild(path, later.OldPath))
                    path = later.Path + path[later.OldPath.Length..];
            return path;
        }
    }

    // A move is a host metadata transaction. Once the operation cannot finish, the live user
    // files are authoritative rather than whichever partially recovered remote projection was
    // loaded after restart. Keep the original coordinates blocked (target projection or remote
    // coordinates), preserve each live file as an independent root-relative upload, and force a
    // full refresh so stale base revisions cannot reintroduce the interrupted namespace.
    private void PreserveLocalAfterRejectedMove(MetadataMutation item)
    {
        // Local files worth keeping are those under the new or old root that are named by the
        // mutation, dirty or materialized, and still on disk. The set ignores case to match the
        // other path collections.
        var endpoints = (item.AvailablePaths ?? [])
            .Concat(_dirty)
            .Concat(_materialized)
            .Where(p =>
                IsSameOrChild(p, item.Path) ||
                IsSameOrChild(p, item.OldPath))
            .Where(p => File.Exists(FullPath(p)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var path in endpoints)
        {
            // Base revision 0 makes the next upload treat each kept file as new rather than as an
            // edit of a remote revision.
            _dirty.Add(path);
            _baseRevisions[path] = 0;
        }
        // Every observed entry under either root is dropped. An entry goes to cache cleanup unless
        // a kept file is at that path or, for a directory, somewhere beneath it.
        foreach (var (path, entry) in _observed
            .Where(p =>
                IsSameOrChild(p.Key, item.Path) ||
                IsSameOrChild(p.Key, item.OldPath))
            .ToArray())
        {
            if (!endpoints.Contains(path) &&
                (!entry.Directory ||
                    !endpoints.Any(local => IsSameOrChild(local, path))))
                _cacheCleanup.Add(path);
            _observed.Remove(path);
        }
        foreach (var path in _remoteFiles.Keys
            .Where(p =>
                IsSameOrChild(p, item.Path) ||
                IsSameOrChild(p, item.OldPath))
            .ToArray())
            _remoteFiles.Remove(path);
        _remoteDirectories.RemoveWhere(p =>
            IsSameOrChild(p, item.Path) ||
            IsSameOrChild(p, item.OldPath));
        // Kept files keep the base of 0 set above; all other base revisions under either root are
        // dropped.
        foreach (var path in _baseRevisions.Keys
            .Where(p =>
                IsSameOrChild(p, item.Path) ||
                IsSameOrChild(p, item.OldPath))
            .ToArray())
            if (!endpoints.Contains(path))
                _baseRevisions.Remove(path);
        // Make the next full refresh capture revision zero instead of accepting its snapshot as
        // proof that the interrupted metadata commit completed.
        Interlocked.Exchange(ref _lastRevision, 0);
    }

    /// <summary>
    /// Uploads one dirty file. If the local file still matches what was sent, it is replaced with a
    /// sparse placeholder. If it changed, the server's revision is recorded and the file stays
    /// dirty for another pass. The operation slot taken by the wait is released in the finally
    /// block on every path.
    /// </summary>
    private async Task UploadAndEvictAsync(
        string relative,
        TransferAdmission.Lease transfer,
        CancellationToken cancellationToken)
    {
        await WaitForBackgroundOperationAsync(cancellationToken);
        try
        {
            EnsureLocalMoveCheckpoint();
            var localPath = FullPath(relative);
            // Files that are no longer dirty, are metadata paths, are held for delete preservation
            // or are pending delete are skipped silently.
            lock (_stateGate)
                if (!_dirty.Contains(relative))
                    return;
            if (IsMetadataPath(relative))
                return;
            if (HasRemoteDeletePreservation(relative))
                return;
            if (IsPendingDelete(relative))
                return;
            // A prepared upload that survived from an earlier attempt is resumed even if the local
            // file is gone (its size then shows as 0). Without one, a missing file or an open
            // handle ends the attempt.
            var pending = _uploads.Find(relative);
            if (pending == null &&
                (!File.Exists(localPath) ||
                    IsUploadBlockedByOpenHandle(relative, localPath)))
                return;
            var sourceSize = File.Exists(localPath)
                ? new FileInfo(localPath).Length
                : 0L;
            UpdateQueue(relative, "upload", SyncQueuePhase.Syncing, false, 0, sourceSize);
            long previousRevision;
            lock (_stateGate)
                previousRevision = _baseRevisions.GetValueOrDefault(relative);
            // The base revision defaults to 0 when none is tracked, which is sent as the revision
            // the upload builds on.
            pending ??= await OutsideNamespaceGateAsync(
                relative,
                () => _uploads.PrepareAsync(
                    localPath,
                    relative,
                    previousRevision,
                    cancellationToken));
            // Files at or above LargeUploadThreshold must run under a large-upload lease.
            // Otherwise the exception below puts the item back to Queued so it can be readmitted.
            if (pending.Size >= LargeUploadThreshold &&
                transfer.Kind != TransferWorkKind.LargeUpload)
                throw new TransferReclassificationException();
            var response = await SendImmutableUploadAsync(
                pending,
                cancellationToken,
                (transferred, total) =>
                    UpdateQueueProgress(
                        relative,
                        "upload",
                        transferred,
                        total),
                parallelTransport: true);
            // These server error codes become typed exceptions, so the catch blocks mark them as
            // retryable (Queued) rather than Failed.
            if (string.Equals(
                response.Error,
                "device_not_active",
                StringComparison.OrdinalIgnoreCase))
                throw new DevicePausedException();
            if (string.Equals(
                response.Error,
                "system_maintenance",
                StringComparison.OrdinalIgnoreCase))
                throw new HttpRequestException(
                    "ระบบอยู่ระหว่างบำรุงรักษา",
                    null).WithStatus(
                    HttpStatusCode.ServiceUnavailable);
            if (!response.Ok || response.File == null)
                throw new IOException(response.Error ?? "upload_failed");
            // The server may store the file at a path other than `relative`, so later steps
            // compare the two.
            var uploadedPath = Normalize(response.File.Path);
            // A delete queued during the transfer wins, and nothing from the response is recorded.
            if (IsPendingDelete(relative))
                return;
            // unchanged becomes true only when the file exists, is not open, and verification
            // against the returned file finishes without an IOException. A mismatch or read error
            // leaves it false.
            var unchanged = false;
            if (File.Exists(localPath) && !IsOpen(relative))
                try
                {
                    unchanged = await OutsideNamespaceGateAsync(
                        relative,
                        async () =>
                        {
                            await TransferIntegrity.VerifyAsync(
                                localPath,
                                response.File,
                                cancellationToken);
                            return true;
                        });
                }
                catch (IOException)
                {
                }
            // The local content changed while uploading. The new remote revision is recorded, and
            // the base advances only when the server kept the same path. The file stays dirty
            // unless it was deleted meanwhile, in which case the deletion is captured instead.
            if (!unchanged)
            {
                lock (_stateGate)
                {
                    _remoteFiles[uploadedPath] = response.File;
                    if (string.Equals(
                        uploadedPath,
                        relative,
                        StringComparison.OrdinalIgnoreCase))
                        _baseRevisions[relative] = response.File.Revision;
                    if (!File.Exists(localPath))
                    {
                        CaptureDeletion(relative);
                        _dirty.Remove(relative);
                    }
                }
                SaveState();
                _uploads.Complete(pending);
                // Clearing _lastRevision forces the next refresh to be a full one.
                Interlocked.Exchange(ref _lastRevision, 0);
                if (IsPendingDelete(relative))
                    QueueDeleteOperation(relative);
                else
                    UpdateQueue(
                        relative,
                        "update",
                        SyncQueuePhase.Queued,
                        false);
                return;
            }
            // The upload matches the local file, so it is no longer dirty or materialized, and its
            // base is dropped before the placeholder replaces the content.
            lock (_stateGate)
            {
                _dirty.Remove(relative);
                _materialized.Remove(relative);
                _remoteFiles[uploadedPath] = response.File;
                _baseRevisions.Remove(relative);
            }
            SaveState();
            _uploads.Complete(pending);
            // On the same path, one placeholder replaces the file. On a different path, the
            // original remote entry (if known) is restored at `relative` and a new placeholder is
            // created at the uploaded path.
            if (string.Equals(
                uploadedPath,
                relative,
                StringComparison.OrdinalIgnoreCase))
                SparsePlaceholder.Create(
                    FullPath(relative),
                    response.File.Size,
                    RemoteTimestamp(response.File),
                    _transferPath);
            else
            {
                RemoteFile? original;
                lock (_stateGate)
                    _remoteFiles.TryGetValue(relative, out original);
                if (original != null)
                    SparsePlaceholder.Create(
                        FullPath(relative),
                        original.Size,
                        RemoteTimestamp(original),
                        _transferPath);
                SparsePlaceholder.Create(
                    FullPath(uploadedPath),
                    response.File.Size,
                    RemoteTimestamp(response.File),
                    _transferPath);
            }
            // Saved again after the placeholders exist on disk.
            SaveState();
            UpdateQueue(
                uploadedPath,
                "upload",
                SyncQueuePhase.Done,
                true,
                response.File.Size,
                response.File.Size);
            if (!string.Equals(
                uploadedPath,
                relative,
                StringComparison.OrdinalIgnoreCase))
                NotifyEntryChanged(uploadedPath);
            Interlocked.Exchange(ref _lastRevision, 0);
        }
        catch (TransferReclassificationException)
        {
            UpdateQueue(relative, "upload", SyncQueuePhase.Queued, false);
            throw;
        }
        catch (OperationCanceledException)
        {
            UpdateQueue(relative, "upload", SyncQueuePhase.Queued, false);
            throw;
        }
        catch (Exception exception)
            when (IsDevicePaused(exception))
        {
            UpdateQueue(relative, "upload", SyncQueuePhase.Queued, false);
            SetServerAvailability(
                false,
                DevicePauseStatus(exception));
            throw;
        }
        catch (IOException exception)
            when (IsSharingViolation(exception))
        {
            UpdateQueue(relative, "upload", SyncQueuePhase.Queued, false);
            throw;
        }
        catch
        {
            UpdateQueue(relative, "upload", SyncQueuePhase.Failed, false);
            SaveState();
            throw;
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Turns a materialized file back into a placeholder only if the remote is known, no network
    /// operation or delete is pending, the file is neither dirty nor open, and its materialized
    /// revision is stale.
    /// </summary>
    private async Task EvictCleanFileAsync(
        string relative,
        CancellationToken cancellationToken)
    {
        await WaitForBackgroundOperationAsync(cancellationToken);
        try
        {
            EnsureLocalMoveCheckpoint();
            RemoteFile? remote;
            lock (_stateGate)
                _remoteFiles.TryGetValue(relative, out remote);
            if (remote == null ||
                HasNetworkOperation(relative) ||
                IsPendingDelete(relative) ||
                IsDirtyOrOpen(relative) ||
                !IsMaterializedRevisionStale(relative))
                return;
            lock (_stateGate)
            {
                // State is cleared before the placeholder replaces the file, under the same lock
                // the checks above read.
                _materialized.Remove(relative);
                _baseRevisions.Remove(relative);
            }
            SparsePlaceholder.Create(
                FullPath(relative),
                remote.Size,
                RemoteTimestamp(remote),
                _transferPath);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Sends a prepared upload under one of three admission modes: the admission wrapper when
    /// admissionKind is set, the outside-namespace gate when parallelTransport is set, or a direct
    /// call. Requesting both throws. After success it updates the observed and delete-view state
    /// unless the stored path lies under replacedRoot.
    /// </summary>
    private async Task<UploadResponse> SendImmutableUploadAsync(
        PendingUpload pending,
        CancellationToken cancellationToken,
        Action<long, long>? progress = null,
        bool projectThroughMetadata = false,
        string? replacedRoot = null,
        bool parallelTransport = false,
        TransferWorkKind? admissionKind = null,
        Action? admitted = null)
    {
        if (parallelTransport && admissionKind != null)
            throw new ArgumentException(
                "Transport cannot request two admission owners");
        UploadResponse response;
        if (admissionKind is { } kind)
            response = await OutsideNamespaceGateWithAdmissionAsync(
                Normalize(pending.Path),
                kind,
                admitted ?? (() => { }),
                () => _uploads.SendAsync(
                    _api,
                    pending,
                    cancellationToken,
                    progress));
        else
            response = parallelTransport
                ? await OutsideNamespaceGateAsync(
                    Normalize(pending.Path),
                    () => _uploads.SendAsync(
                        _api,
                        pending,
                        cancellationToken,
                        progress))
                : await _uploads.SendAsync(
                    _api,
                    pending,
                    cancellationToken,
                    progress);
        if (response.Ok && response.File != null &&
            (replacedRoot == null ||
                !IsSameOrChild(response.File.Path, replacedRoot)))
        {
            lock (_stateGate)
            {
                var remote = response.File;
                var basis = pending;
                // With metadata projection, both the remote path and the pending path are mapped
                // through queued mutations. The base revision advances only when the two projected
                // paths agree and the base still equals the one the upload was built on. Without
                // projection, _remoteFiles is left to the caller.
                if (projectThroughMetadata)
                {
                    remote = remote.Copy();
                    remote.Path = ProjectMetadataPath(remote.Path);
                    basis = new PendingUpload
                    {
                        Path = ProjectMetadataPath(pending.Path),
                        BaseRevision = pending.BaseRevision
                    };
                    _remoteFiles[remote.Path] = remote;
                    if (string.Equals(
                        remote.Path,
                        basis.Path,
                        StringComparison.OrdinalIgnoreCase) &&
                        _baseRevisions.TryGetValue(
                            basis.Path,
                            out var baseRevision) &&
                        baseRevision ==
                            pending.BaseRevision)
                        _baseRevisions[basis.Path] =
                            remote.Revision;
                }
                // Every delete view, known or not, is given the upload with its root.
                foreach (var (root, view) in _deleteViews)
                    view.Upload(
                        root,
                        basis,
                        remote);
                // หลังอัปโหลดสำเร็จ remote รู้ revision เสริม แม้ path นี้จะยัง hidden
                // จาก entry เดิมที่ต้อง canonicalize
                _observed[remote.Path] = new CloudObservedEntry(
                    remote.Revision,
                    false);
            }
            SaveState();
            // เพิ่มหลัง _observed/_deleteViews/_uploads เข้ากับ remote แล้วเท่านั้น กัน
            // directory snapshot ที่ capture ระหว่างทางเอา revision 0 คืน (ล้าง tombstone ทั่วไป)
            Interlocked.Increment(ref _namespaceMutationEpoch);
        }
        return response;
    }

    /// <summary>
    /// Returns up to 10 items by default and discards the total.
    /// </summary>
    public IReadOnlyList<SyncQueueSnapshot> GetQueueSnapshot(
        int maxItems = 10)
        => GetQueueSnapshot(maxItems, out _);

    public IReadOnlyList<SyncQueueSnapshot> GetQueueSnapshot(
        int maxItems,
        out int total)
    {
        // TrayQueueProjector selects from local activity only, and the results are cloned so
        // callers cannot change queue entries. CaptureActivity takes _queueGate again, which the
        // same thread already holds.
        lock (_queueGate)
            return TrayQueueProjector.Select(
                    CaptureActivity(false).Values,
                    maxItems,
                    out total)
                .Select(Clone)
                .ToList();
    }

    public IReadOnlyDictionary<string, SyncQueueSnapshot>
        GetAllQueueSnapshots()
        => CaptureActivity(true);

    /// <summary>
    /// Builds a path-to-snapshot map of activity. The first entry for a path wins, so priority
    /// runs: live queue items, dirty uploads, queued metadata mutations, pending deletes, then
    /// remote entries as "download". Lock order is _queueGate then _stateGate.
    /// </summary>
    private Dictionary<string, SyncQueueSnapshot> CaptureActivity(
        bool includeRemote)
    {
        lock (_queueGate)
        {
            RemoveExpiredQueueItems();
            // Only client operation kinds that are not Indexed are shown from the live queue.
            var result = _queue
                .Where(item =>
                    IsClientOperationKind(item.Value.Kind) &&
                    item.Value.Phase !=
                        SyncQueuePhase.Indexed)
                .ToDictionary(
                    item => item.Key,
                    item => Clone(item.Value),
                    StringComparer.OrdinalIgnoreCase);
            void AddLocal(
                string relative,
                string kind)
            {
                if (!result.ContainsKey(relative))
                    result[relative] =
                        new SyncQueueSnapshot
                        {
                            RelativePath = relative,
                            Kind = kind,
                            Phase = SyncQueuePhase.Queued,
                            UpdatedAt =
                                DateTime.UtcNow
                        };
            }
            lock (_stateGate)
            {
                foreach (var path in _dirty)
                    AddLocal(path, "upload");
                // The projected metadata paths are cached and rebuilt only when _metadata differs
                // element by element from the last copy. Each item is projected through the moves
                // queued after it, as FinalPath does for the head item.
                if (!_metadata.SequenceEqual(
                    _activityMetadata))
                {
                    _activityMetadata =
                        _metadata.ToArray();
                    _metadataActivityPaths = [
                        .. _activityMetadata.Select(
                            (item, index) =>
                            {
                                var location = item.Path;
                                foreach (var later in
                                    _activityMetadata.Skip(index + 1))
                                    if (later.Kind == "move" &&
                                        IsSameOrChild(
                                            location,
                                            later.OldPath))
                                        location = later.Path +
                                            location[later.OldPath.Length..];
                                return (location, item.Kind);
                            })
                    ];
                    _metadataActivityScopes = _metadataActivityPaths
                        .Select(item => item.Location)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                }
                // replay เหตุการณ์ทั้งหมด แต่ละคู่สอดแทรกที่เดิม: create ใต้ rename ของ
                // parent แล้ว path ที่ replay จะ update/delete อยู่ใต้โดยอัตโนมัติ ห้าม
                // collapse root เป็น 'update' เด็ดขาด ไม่อย่างนั้น Host จะเอา revision
                // เก่า (create 0, delete base) มาทับ snapshot ปัจจุบัน ถอยกลับมาสภาพนี้ทันที
                foreach (var (path, kind) in
                    _metadataActivityPaths)
                    AddLocal(path, kind);
                foreach (var path in _pendingDeletes)
                    AddLocal(path, "delete");
                // Remote files and directories under any queued metadata scope are hidden.
                // Observed paths are added without that filter, but only while metadata is queued.
                if (includeRemote)
                {
                    foreach (var path in
                        _remoteFiles.Keys)
                        AddRemote(path, true);
                    foreach (var path in
                        _remoteDirectories)
                        AddRemote(path, true);
                    if (_metadataActivityScopes.Count > 0)
                        // หลังเก็บ local/network และ metadata แล้ว เก็บ observed root recreate
                        // เฉพาะเมื่อยังเป็น provider-only metadata operation (observed เพิ่งมาจาก
                        // journal เดียวกัน) ไม่ใช่มีชุดตัดสินใจเองแยก
                        foreach (var path in
                            _observed.Keys)
                            AddRemote(path, false);
                }
            }
            return result;
            // Adds a remote path as a Queued "download" unless it is filtered out or the path
            // already has an entry.
            void AddRemote(
                string relative,
                bool skipMetadataProjection)
            {
                if (skipMetadataProjection &&
                    _metadataActivityScopes
                        .Any(scope =>
                            IsSameOrChild(
                                relative,
                                scope)))
                    return;
                AddLocal(
                    relative,
                    "download");
            }
        }
    }

    /// <summary>
    /// Replaces the queue entry for `relative`. While the previous entry is not Done, a "create"
    /// absorbs a later update or upload, and an "update" absorbs an upload. For example, an upload
    /// reported during a Syncing "create" stays "create". The total falls back to the previous
    /// value. The transferred count resets to 0 on Queued unless given, and equals the total on
    /// Done when the total is positive.
    /// </summary>
    private void UpdateQueue(
        string relative,
        string kind,
        SyncQueuePhase phase,
        bool expire = false,
        long? bytesTransferred = null,
        long? totalBytes = null)
    {
        lock (_queueGate)
        {
            _queue.TryGetValue(relative, out var previous);
            if (previous != null &&
                previous.Phase != SyncQueuePhase.Done &&
                ((previous.Kind == "create" &&
                    (kind == "update" ||
                        kind == "upload")) ||
                    (previous.Kind == "update" &&
                        kind == "upload")))
                kind = previous.Kind == "create"
                    ? "create"
                    : "update";
            var total = Math.Max(
                0L,
                totalBytes ?? previous?.TotalBytes ?? 0L);
            var transferred = Math.Max(
                0L,
                bytesTransferred ?? (phase == SyncQueuePhase.Queued
                    ? 0L
                    : previous?.BytesTransferred ?? 0L));
            if (phase == SyncQueuePhase.Done && total > 0)
                transferred = total;
            _queue[relative] = new SyncQueueSnapshot
            {
                RelativePath = relative,
                Kind = kind,
                Phase = phase,
                BytesTransferred = transferred,
                TotalBytes = total,
                UpdatedAt = DateTime.UtcNow,
                ExpireAtUtc = expire
                    ? DateTime.UtcNow.Add(IndicatorLifetime)
                    : null
            };
        }
        // The event fires after _queueGate is released.
        QueueSnapshotChanged?.Invoke();
    }

    /// <summary>
    /// Updates progress in place, creating the entry if it is missing. It merges kinds like
    /// UpdateQueue, but even over a Done entry. It forces Syncing, clamps negative byte counts to
    /// 0, and clears any expiry so an active transfer does not drop from the view.
    /// </summary>
    private void UpdateQueueProgress(
        string relative,
        string kind,
        long bytesTransferred,
        long totalBytes)
    {
        lock (_queueGate)
        {
            if (!_queue.TryGetValue(
                relative,
                out var item))
            {
                item = new SyncQueueSnapshot
                {
                    RelativePath = relative,
                    Kind = kind
                };
                _queue[relative] = item;
            }
            if (item.Kind == "create" &&
                (kind == "update" || kind == "upload"))
                kind = "create";
            else if (item.Kind == "update" &&
                kind == "upload") kind = "update";
            item.Kind = kind;
            item.Phase = SyncQueuePhase.Syncing;
            item.BytesTransferred = Math.Max(
                0,
                bytesTransferred);
            item.TotalBytes = Math.Max(
                0,
                totalBytes);
            item.UpdatedAt = DateTime.UtcNow;
            item.ExpireAtUtc = null;
        }
        QueueSnapshotChanged?.Invoke();
    }
}
