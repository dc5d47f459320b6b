/*
 * Turns local mutations into background jobs and commits their results to the engine's path-keyed
 * state. QueueOperation wraps each job so it returns null on success or shutdown and a TimeSpan
 * delay for every retryable outcome; the upload and delete wrappers add a per-path marker so one
 * job owns each path until it finishes. The delete job checks descendants, flushes pending uploads
 * under the path, sends the delete with a deletion-view snapshot, then updates the state and saves
 * it under _persistenceGate and _stateGate, rolling back if the save fails. SetServerAvailability
 * swaps the resume signal that unadmitted jobs await. The remaining helpers rekey or remove path
 * entries on rename and delete, and decide whether local remnants still exist.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using DokanNet;
using DokanNetMirror;
using FileAccess = DokanNet.FileAccess;

namespace CylaVel;

internal sealed partial class CloudOnlyEngine : ISyncActivitySource, IDisposable, IMirrorHooks, IUpdateParticipant
{
    // A mutation must not return to the caller merely because the server accepted it.
    // The queue runs on the post-start event loop, never inside Dokan callbacks.
    private void QueueOperation(Func<Task> operation, BackgroundTransfer? admission = null)
    {
        // Once the engine is disposed, nothing new is enqueued and no id is consumed.
        if (Volatile.Read(in _disposed) != 0) return;
        // Each call gets a distinct id, so concurrent jobs for the same path never overwrite each
        // other's entry in _pendingOperations.
        var id = Interlocked.Increment(ref _nextOperationId);
        // Captured by the closure, so the counter survives across repeated runs of this one job
        // and drives its backoff; other jobs have their own.
        var attempt = 0;
        var task = _backgroundWork.Enqueue(async () =>
        {
            try
            {
                // An admission failure is rethrown here, so it goes through the same catch chain
                // as a failure of the operation itself.
                admission?.ThrowIfFailed();
                // The checkpoint may throw UpdateDrainRequestedException, which the catch below
                // turns into an immediate zero delay.
                _updateDrain.Checkpoint();
                // An admitted transfer does not block while sync is paused; it returns a zero
                // delay without running the operation.
                if (admission is not null && IsSyncPaused)
                    return TimeSpan.Zero;
                // Only jobs without an admission wait here for the server to allow sync again.
                if (admission is null)
                    await WaitUntilSyncAllowedAsync(_cancellation.Token).ConfigureAwait(false);
                await operation().ConfigureAwait(false);
                return null;
            }
            catch (UpdateDrainRequestedException) { return TimeSpan.Zero; }
            catch (Exception exception) when (IsDevicePaused(exception))
            {
                // A device pause marks the server unavailable and resets the backoff, so the first
                // failure after resuming waits 2 seconds, not the last long delay.
                SetServerAvailability(false, DevicePauseStatus(exception));
                attempt = 0;
                return TimeSpan.Zero;
            }
            catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
            {
                // Shutdown ends the job with no delay; cancellation from any other token falls
                // through to the generic handler below.
                return null;
            }
            catch (MetadataPendingException)
            {
                // Metadata still pending gets a short fixed delay and leaves the attempt counter
                // unchanged.
                return TimeSpan.FromMilliseconds(100);
            }
            catch (TransferReclassificationException)
            {
                return TimeSpan.Zero;
            }
            catch (DeletionPendingException)
            {
                // Exponential backoff capped at 60 seconds: attempts 1, 2 and 3 wait 2, 4 and 8
                // seconds, and attempt 6 computes 64, which is clamped to 60.
                attempt = Math.Min(attempt + 1, 6);
                return TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, attempt)));
            }
            catch (IOException exception) when (IsSharingViolation(exception))
            {
                // The local editor can keep a native file handle open.
                StatusChanged?.Invoke("รอให้โปรแกรมบันทึกไฟล์เสร็จ แล้วจะซิงก์ต่ออัตโนมัติ", true);
                // A file held by another process waits a fixed second and counts neither as an
                // attempt nor as a failure for _pressure.
                return TimeSpan.FromSeconds(1);
            }
            catch (Exception exception)
            {
                // Only unclassified failures are reported to _pressure, and they share the attempt
                // counter with DeletionPendingException.
                _pressure?.RecordFailure(exception);
                attempt = Math.Min(attempt + 1, 6);
                var delay = TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, attempt)));
                StatusChanged?.Invoke($"งานบางรายการไม่สำเร็จ · จะลองใหม่ใน {delay.TotalSeconds:0} วินาที", false);
                return delay;
            }
        }, admission is null ? null : new Func<Task>(admission.AcquireAsync),
            admission is null ? null : new Action(admission.Release));
        // The entry is removed by the continuation below, which runs whether the task finishes,
        // faults or is canceled, because it takes CancellationToken.None and no OnlyOn option.
        _pendingOperations[id] = task;
        task.ContinueWith(completed =>
        {
            _pendingOperations.TryRemove(id, out _);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// The marker is removed only after UploadAndEvictAsync completes. A failed attempt leaves it
    /// in place while the same job waits out its delay, so later passes cannot add a duplicate.
    /// </summary>
    private void QueueUploadOperation(string relative, CancellationToken cancellationToken)
    {
        // The local materialized body remains the retry authority until the
        // uploader signals completion. Without this guard, the five-second pass
        // can discover that unchanged body and enqueue the same job repeatedly.
        if (!_scheduledUploads.TryAdd(relative, 0))
            return;
        // The transfer kind comes from UploadKind through a delegate rather than a fixed value.
        var admission = new BackgroundTransfer(this, () => UploadKind(relative), relative);
        QueueOperation(async () =>
        {
            await UploadAndEvictAsync(relative, admission.Lease, cancellationToken).ConfigureAwait(false);
            _scheduledUploads.TryRemove(relative, out _);
        }, admission);
    }

    private void QueueDeleteOperation(string relative)
    {
        // The five-second verification loop may visit a still-pending deletion
        // before its worker starts. One canonical continuation owns it.
        if (!_scheduledDeletes.TryAdd(relative, 0))
            return;
        // _scheduledDeletes is cleared when the delete completes or its request is found gone; a
        // retryable exception keeps the marker for the retrying job.
        QueueOperation(async () =>
        {
            // Measures the whole attempt, including waits and upload flushes, for the success
            // timing given to _pressure.
            var attemptStarted = Stopwatch.GetTimestamp();
            // Credential and scope repair can finish while this worker is selecting
            // its next bounded batch. Re-check inside the namespace gate so stale
            // locally accepted deletions preserve Cloud-authoritative data.
            await WaitForBackgroundOperationAsync(_cancellation.Token).ConfigureAwait(false);
            // The finally of this try releases _operationGate, and it is reached only after the
            // wait above has returned.
            try
            {
                // A local rename or directory delete may still have related
                // metadata pending. Never convert that gap into a destructive remote
                // delete; yield briefly so the same metadata can drain.
                EnsureLocalMoveCheckpoint();
                if (HasRelatedMetadata(relative)) throw new MetadataPendingException();
                lock (_stateGate)
                {
                    // If the path has left _pendingDeletes, the job clears its marker and ends
                    // successfully without contacting the server or recording success in
                    // _pressure.
                    if (!_pendingDeletes.Contains(relative))
                    {
                        _scheduledDeletes.TryRemove(relative, out _);
                        return;
                    }
                }
                var pendingDescendants = _deletions.Pending;
                lock (_stateGate)
                {
                    // Defers while children go first. For "A", a pending request for "A/b" blocks
                    // it; if "A" has no request of its own yet, a pending-delete path such as
                    // "A/b" blocks it too.
                    if (pendingDescendants.Any(entry =>
                        !string.Equals(entry.Path, relative, StringComparison.OrdinalIgnoreCase)
                        && IsSameOrChild(entry.Path, relative))
                        || (!pendingDescendants.Any(entry => string.Equals(entry.Path, relative, StringComparison.OrdinalIgnoreCase))
                        && _pendingDeletes.Any(path =>
                        !string.Equals(path, relative, StringComparison.OrdinalIgnoreCase)
                        && IsSameOrChild(path, relative))))
                    {
                        throw new MetadataPendingException();
                    }
                }
                UpdateQueue(relative, "delete", SyncQueuePhase.Syncing);
                _updateDrain.Checkpoint();
                // Outbox metadata is the crash boundary until it reaches the tip.
                // A later saga step may have uploaded a new instance of this path.
                var pendingUploads = _uploads.PendingPaths.Where(path => IsSameOrChild(path, relative)).ToArray();
                // Uploads pending at or under the path are sent before the delete; any failed
                // response throws and the whole delete is retried.
                foreach (var path in pendingUploads)
                {
                    _updateDrain.Checkpoint();
                    var upload = _uploads.Find(path);
                    // The transfer kind follows size: bodies below LargeUploadThreshold count as
                    // small uploads.
                    var uploadResponse = await SendImmutableUploadAsync(upload, _cancellation.Token,
                        admissionKind: upload.Size < LargeUploadThreshold ? TransferWorkKind.SmallUpload : TransferWorkKind.LargeUpload)
                        .ConfigureAwait(false);
                    if (!uploadResponse.Ok) throw new IOException(uploadResponse.Error ?? "upload_failed");
                }
                CloudDeleteView deletionView;
                string snapshot;
                lock (_stateGate)
                {
                    // A pending delete with no recorded view throws an IOException, so it is
                    // marked Failed and gets the generic backoff.
                    deletionView = _deleteViews.GetValueOrDefault(relative)
                        ?? throw new IOException("Missing observed deletion view");
                    // The component is a write-once observation, never a mutable
                    // buffer. A lifetime increment may have inserted a child after
                    // an empty-parent request, so this complete snapshot lets the server
                    // refuse that stale delete.
                    snapshot = deletionView.Snapshot(relative);
                }
                var deleteRequest = _deletions.Prepare(relative, snapshot);
                // The queue entry is updated through a callback, and the request is sent through
                // OutsideNamespaceGateWithAdmissionAsync with Delete admission.
                var response = await OutsideNamespaceGateWithAdmissionAsync(relative, TransferWorkKind.Delete,
                    () => UpdateQueue(relative, "delete", SyncQueuePhase.Syncing), () =>
                    _deletions.SendAsync(_api, deleteRequest, _cancellation.Token)).ConfigureAwait(false);
                if (!response.Ok) throw new IOException(response.Message ?? "delete_failed");
                // A queued response leaves all local state untouched and throws
                // DeletionPendingException, which gets backoff without marking the item Failed.
                if (response.Queued)
                {
                    UpdateQueue(relative, "delete", SyncQueuePhase.Queued);
                    throw new DeletionPendingException();
                }
                // The server may have applied the deletion even though this process
                // died before Cloud State handled the record. Its authoritative
                // acknowledgement deliberately returns the affected Cloud Root;
                // never confabulate an empty root (and thereby erase unrelated
                // local cache bodies) merely because the retained outbox request
                // became an idempotent no-op during recovery.
                lock (_persistenceGate)
                {
                    // Copies of everything the commit below changes, so a failed SaveState can
                    // restore the in-memory state exactly.
                    KeyValuePair<string, CloudObservedEntry>[] observedChildren;
                    KeyValuePair<string, RemoteFile>[] remoteFileChildren;
                    string[] remoteDirectoriesBefore;
                    Dictionary<string, CloudDeleteView> deleteViewsBefore;
                    bool cacheCleanupPresent;
                    lock (_stateGate)
                    {
                        observedChildren = _observed.Where(item => IsSameOrChild(item.Key, relative)).ToArray();
                        remoteFileChildren = _remoteFiles.Where(item => IsSameOrChild(item.Key, relative)).ToArray();
                        remoteDirectoriesBefore = _remoteDirectories.Where(path => IsSameOrChild(path, relative)).ToArray();
                        // The arguments are reversed on purpose: this collects views for the path
                        // and its ancestors, cloned so AcknowledgeChildDeletion below can be
                        // undone.
                        deleteViewsBefore = _deleteViews.Where(item => IsSameOrChild(relative, item.Key))
                            .ToDictionary(item => item.Key, item => item.Value.Clone(), StringComparer.OrdinalIgnoreCase);
                        cacheCleanupPresent = _cacheCleanup.Contains(relative);
                        // Only an explicit false lets ancestor views acknowledge the child
                        // deletion; true or null leaves them as they were.
                        if (response.Preserved == false)
                            foreach (var item in _deleteViews)
                                if (!string.Equals(item.Key, relative, StringComparison.OrdinalIgnoreCase) && IsSameOrChild(relative, item.Key))
                                    item.Value.AcknowledgeChildDeletion(deletionView);
                        // The path is handled as a directory when a remote directory exists at or
                        // under it, or when a remote file lies strictly beneath it.
                        RemoveRemoteEntries(relative, isDirectory: _remoteDirectories.Any(path => IsSameOrChild(path, relative))
                            || _remoteFiles.Keys.Any(path => !string.Equals(path, relative, StringComparison.OrdinalIgnoreCase)
                                && IsSameOrChild(path, relative)));
                        _pendingDeletes.Remove(relative);
                        _deleteViews.Remove(relative);
                        _cacheCleanup.Add(relative);
                        try
                        {
                            // If persisting fails, each collection is restored from the copies
                            // above and the exception reaches QueueOperation as an ordinary
                            // failure.
                            SaveState();
                        }
                        catch
                        {
                            foreach (var item in observedChildren) _observed[item.Key] = item.Value;
                            foreach (var item in remoteFileChildren) _remoteFiles[item.Key] = item.Value;
                            _remoteDirectories.UnionWith(remoteDirectoriesBefore);
                            foreach (var item in deleteViewsBefore) _deleteViews[item.Key] = item.Value;
                            _pendingDeletes.Add(relative);
                            if (!cacheCleanupPresent) _cacheCleanup.Remove(relative);
                            throw;
                        }
                    }
                }
                // Outbox records are completed only after the new state is saved, so a crash
                // before this point leaves retry records behind.
                try
                {
                    var upload = _uploads.PendingPaths.Where(path => IsSameOrChild(path, relative));
                    foreach (var path in upload)
                        _uploads.Complete(_uploads.Find(path));
                    _deletions.Complete(deleteRequest);
                }
                catch
                {
                    // Cloud State deliberately becomes authoritative immediately.
                    // If the retry marker cannot be discarded, restore the work
                    // marker rather than pretending the namespace state generally
                    // failed; the new exact outbox tuple will make retry idempotent.
                    lock (_stateGate)
                    {
                        _pendingDeletes.Add(relative);
                        _deleteViews.TryAdd(relative, deletionView);
                    }
                    throw;
                }
                // Bumps the namespace epoch and resets _lastRevision to zero after each committed
                // delete.
                Interlocked.Increment(ref _namespaceMutationEpoch);
                Interlocked.Exchange(ref _lastRevision, 0);
                UpdateQueue(relative, response.Preserved == true ? "preserved" : "delete", SyncQueuePhase.Done, true);
            }
            catch (Exception exception) when (!IsDevicePaused(exception)
                && exception is not MetadataPendingException
                && exception is not DeletionPendingException
                && exception is not UpdateDrainRequestedException)
            {
                // Only unexpected errors mark the item Failed; pause, pending and drain exceptions
                // keep their own queue phase and are rethrown unchanged.
                UpdateQueue(relative, "delete", SyncQueuePhase.Failed);
                throw;
            }
            finally { _operationGate.Release(); }
            // Reached only when the try completes normally, not after the early return or an
            // exception.
            _scheduledDeletes.TryRemove(relative, out _);
            _pressure?.RecordSuccess(TransferWorkKind.Delete, Stopwatch.GetElapsedTime(attemptStarted));
        });
    }

    /// <summary>
    /// Returns at once while sync is allowed; otherwise it waits on the current resume signal or
    /// until the token is canceled.
    /// </summary>
    private Task WaitUntilSyncAllowedAsync(CancellationToken cancellationToken)
    {
        if (Volatile.Read(in _serverAllowsSync) != 0) return Task.CompletedTask;
        Task wait;
        // Read under the lock because SetServerAvailability replaces _resumeSignal under the same
        // lock.
        lock (_availabilityGate) wait = _resumeSignal.Task;
        return wait.WaitAsync(cancellationToken);
    }

    private void SetServerAvailability(bool active, string status)
    {
        lock (_availabilityGate)
        {
            Interlocked.Exchange(ref _availabilityKnown, 1);
            Interlocked.Exchange(ref _serverAllowsSync, active ? 1 : 0);
            // Resuming completes the current signal. Pausing replaces it only if it is already
            // completed, so jobs already waiting on an uncompleted signal keep waiting.
            if (active) _resumeSignal.TrySetResult(true);
            else if (_resumeSignal.Task.IsCompleted) _resumeSignal = NewResumeSignal();
        }
        if (active) return;
        lock (_queueGate)
        {
            // On pause, Syncing and Failed items go back to Queued with no expiry; a failed
            // download keeps its Failed phase.
            foreach (var item in _queue.Values.Where(item => item.Phase is SyncQueuePhase.Syncing or SyncQueuePhase.Failed))
            {
                if (item.Kind == "download" && item.Phase == SyncQueuePhase.Failed) continue;
                item.Phase = SyncQueuePhase.Queued;
                item.UpdatedAt = DateTime.UtcNow;
                item.ExpireAtUtc = null;
            }
        }
        QueueSnapshotChanged?.Invoke();
        StatusChanged?.Invoke(StatusText(status), false);
    }

    /// <summary>
    /// Continuations run asynchronously, so waiting jobs do not resume inline inside the lock that
    /// calls TrySetResult.
    /// </summary>
    private static TaskCompletionSource<bool> NewResumeSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private bool IsDevicePaused(Exception exception) =>
        exception is DevicePausedException || _api.IsDevicePause(exception);

    /// <summary>
    /// 401 or 403 from ControlDeviceAccessException gives "access_denied", an HTTP 503 gives
    /// "maintenance", and anything else gives "paused".
    /// </summary>
    private static string DevicePauseStatus(Exception exception) =>
        exception is ControlDeviceAccessException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden }
            ? "access_denied"
            : exception is System.Net.Http.HttpRequestException { StatusCode: System.Net.HttpStatusCode.ServiceUnavailable }
                ? "maintenance"
                : "paused";

    private static bool IsSharingViolation(IOException exception)
    {
        const int ERROR_SHARING_VIOLATION = 32;
        const int ERROR_LOCK_VIOLATION = 33;
        // The low 16 bits of the HResult hold the Win32 code: 0x80070020 gives 0x20, which is 32,
        // a sharing violation.
        var win32 = exception.HResult & 0xffff;
        return win32 is ERROR_SHARING_VIOLATION or ERROR_LOCK_VIOLATION;
    }

    /// <summary>
    /// Moves each path-keyed entry to its new prefix. Renaming "A" to "B" maps "A/x.txt" to
    /// "B/x.txt"; a file rename moves only the exact key.
    /// </summary>
    private void RekeyState(string oldPath, string newPath, bool isDirectory)
    {
        // In-progress reads retain their original handles, so it is safe to
        // move metadata first and return without invalidating active downloads.
        foreach (var key in _observed.Keys.Where(path => isDirectory ? IsSameOrChild(path, oldPath) : string.Equals(path, oldPath, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            var observation = _observed[key];
            _observed.Remove(key);
            _observed[newPath + key[oldPath.Length..]] = observation;
        }
        foreach (var key in _remoteFiles.Keys.Where(path => isDirectory ? IsSameOrChild(path, oldPath) : string.Equals(path, oldPath, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            var newKey = newPath + key[oldPath.Length..];
            // The RemoteFile is copied before its Path is rewritten, so the object stored under
            // the old key is never modified.
            var file = _remoteFiles[key].Copy();
            _remoteFiles.Remove(key);
            file.Path = newKey;
            _remoteFiles[newKey] = file;
        }
        foreach (var path in _remoteDirectories.Where(path => isDirectory ? IsSameOrChild(path, oldPath) : string.Equals(path, oldPath, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            _remoteDirectories.Remove(path);
            _remoteDirectories.Add(newPath + path[oldPath.Length..]);
        }
        RekeySet(_dirty, oldPath, newPath, isDirectory);
        RekeySet(_materialized, oldPath, newPath, isDirectory);
        foreach (var path in _openHandles.Keys.Where(path => isDirectory ? IsSameOrChild(path, oldPath) : string.Equals(path, oldPath, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            var count = _openHandles[path];
            _openHandles.Remove(path);
            _openHandles[newPath + path[oldPath.Length..]] = count;
        }
        foreach (var path in _baseRevisions.Keys.Where(path => isDirectory ? IsSameOrChild(path, oldPath) : string.Equals(path, oldPath, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            var revision = _baseRevisions[path];
            _baseRevisions.Remove(path);
            _baseRevisions[newPath + path[oldPath.Length..]] = revision;
        }
    }

    /// <summary>
    /// Observations are removed for the path and everything beneath it in both cases; remote files
    /// and directories lose their descendants only when isDirectory is true.
    /// </summary>
    private void RemoveRemoteEntries(string relative, bool isDirectory)
    {
        foreach (var path in _observed.Keys.Where(path => IsSameOrChild(path, relative)).ToArray()) _observed.Remove(path);
        if (isDirectory)
        {
            foreach (var path in _remoteFiles.Keys.Where(path => IsSameOrChild(path, relative)).ToArray()) _remoteFiles.Remove(path);
            _remoteDirectories.RemoveWhere(path => IsSameOrChild(path, relative));
        }
        else
        {
            _remoteFiles.Remove(relative);
            _remoteDirectories.Remove(relative);
        }
    }

    private static void RekeySet(HashSet<string> set, string oldPath, string newPath, bool isDirectory)
    {
        foreach (var path in set.Where(path => isDirectory ? IsSameOrChild(path, oldPath) : string.Equals(path, oldPath, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            set.Remove(path);
            set.Add(newPath + path[oldPath.Length..]);
        }
    }

    /// <summary>
    /// Returns true if any tracked state refers to the path, or to a descendant when it is a
    /// directory, or if a local entry still exists.
    /// </summary>
    private bool HasTombstoneWork(string relative, bool directory)
    {
        lock (_stateGate)
        {
            if (_remoteFiles.ContainsKey(relative) || _remoteDirectories.Contains(relative) || _dirty.Contains(relative)
                || _pendingDeletes.Contains(relative) || _openHandles.ContainsKey(relative)) return true;
            if (directory && (_remoteFiles.Keys.Any(path => IsSameOrChild(path, relative))
                || _remoteDirectories.Any(path => IsSameOrChild(path, relative)) || _dirty.Any(path => IsSameOrChild(path, relative))
                || _pendingDeletes.Any(path => IsSameOrChild(path, relative)) || _openHandles.Keys.Any(path => IsSameOrChild(path, relative))))
                return true;
        }
        try
        {
            // Not-found errors mean no local remnant; any other exception from GetAttributes
            // reaches the caller.
            File.GetAttributes(FullPath(relative));
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    /// <summary>
    /// Returns true only when neither a file nor a directory remains at the path afterwards; I/O
    /// and permission errors return false instead of throwing.
    /// </summary>
    private bool DeleteCacheEntry(string relative)
    {
        var local = FullPath(relative);
        try
        {
            if (File.Exists(local)) File.Delete(local);
            else if (Directory.Exists(local)) Directory.Delete(local, true);
            // A concurrent provider operation may hold a share-delete handle
            // briefly. Keep this in-memory tombstone and retry on a later pass.
            return !File.Exists(local) && !Directory.Exists(local);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
