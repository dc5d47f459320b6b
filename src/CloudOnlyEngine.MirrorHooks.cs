/*
 * Serves as the mirror filesystem's hook layer for a cloud-only sync engine: it downloads and
 * verifies a file's bytes when an online-only entry is first opened, tracks opens, writes and
 * closes so that edited files are uploaded after their last handle closes, and records directory
 * creations, deletions and moves. Directory creations and moves become metadata mutations that are
 * persisted with SaveState before the replay drain is scheduled. Tracked path state (_remoteFiles,
 * _materialized, _baseRevisions, _observed, _dirty, _openHandles, _metadata) is read and changed
 * under _stateGate, while _queue is guarded by _queueGate. Code that holds both _persistenceGate
 * and _stateGate takes them in that order. Moves must go through PerformMove, which writes a
 * checkpoint before the filesystem move and reconciles state afterwards.
 */
using System.Drawing;
using DokanNetMirror;
using CylaVel;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace CylaVel
{
    internal sealed partial class CloudOnlyEngine
        : ISyncActivitySource, IDisposable, IMirrorHooks, IUpdateParticipant
    {
        /// <summary>
        /// Only hydrates when the caller wants existing content and the path is not yet
        /// materialized, so in every other case it returns without changing anything. Otherwise it
        /// first tries the existing cache, then streams the remote revision into a temporary file,
        /// verifies it, and only then moves it over cachePath.
        /// </summary>
        private void PrepareFileLocked(string relativePath, string cachePath, bool preserveExistingContent)
        {
            var relative = Normalize(relativePath);
            if (preserveExistingContent && !IsMaterialized(relative))
            {
                RemoteFile? remote;
                lock (_stateGate) _remoteFiles.TryGetValue(relative, out remote);
                // With no remote record there is nothing in the cloud to fetch, for example for a
                // file that exists only locally.
                if (remote is null) return;
                // While sync is paused, the download shows as queued and the open fails with an
                // IOException instead of exposing an empty placeholder.
                if (IsSyncPaused)
                {
                    UpdateQueue(relative, "download", SyncQueuePhase.Queued, false);
                    throw new IOException("หยุดซิงก์ชั่วคราว ไฟล์ออนไลน์จะเปิดได้เมื่อผู้ดูแลเปิดใช้งานเครื่องนี้");
                }
                // A reused cache entry gets the same bookkeeping as a finished download, so the
                // file counts as hydrated at remote.Revision without any network traffic.
                if (TryReuseDownloadedCache(cachePath, remote))
                {
                    lock (_stateGate)
                    {
                        _materialized.Add(relative);
                        _baseRevisions[relative] = remote.Revision;
                        _observed[relative] = new(remote.Revision, false);
                    }
                    bool cleared;
                    // Removes only a pending download entry for this path; entries of other kinds,
                    // and download entries already Done, stay, and listeners are told only when
                    // something was removed.
                    lock (_queueGate) cleared = _queue.TryGetValue(relative, out var state)
                        && state.Kind == "download" && state.Phase != SyncQueuePhase.Done && _queue.Remove(relative);
                    if (cleared) QueueSnapshotChanged?.Invoke();
                    return;
                }
                // In OnlineOnly mode, a non-sparse cache file already holds real bytes, so
                // PreserveBeforeHydration is called with the revision before the download can
                // overwrite cachePath.
                if (OnlineOnly && File.Exists(cachePath)
                    && (CacheSparseWriter.Attributes(cachePath) & FileAttributes.SparseFile) == 0)
                    PreserveBeforeHydration(relative, remote.Revision);
                UpdateQueue(relative, "download", SyncQueuePhase.Queued, false, 0, remote.Size);
                // Each attempt writes to its own Guid-named file in the transfer directory, so
                // cachePath is only replaced after the whole body has arrived and passed
                // verification.
                var temporary = Path.Combine(_transferPath, $".veltemex-download-{Guid.NewGuid():N}");
                try
                {
                    // The download lambda is awaited synchronously with GetAwaiter().GetResult(),
                    // so the calling hook thread blocks until the transfer finishes or throws.
                    OutsideNamespaceGateWithAdmissionAsync(relative, TransferWorkKind.Download, static () => { },
                        async () =>
                        {
                            // The If-Match header carries the quoted remote revision, which ties
                            // the request to the revision in cached metadata. ResponseHeadersRead
                            // lets the body be streamed instead of buffered.
                            using var response = await Http().SendAsync(new HttpRequestMessage(HttpMethod.Get, "api/files/download?path=" + Uri.EscapeDataString(relative)){Headers = { IfMatch = { new EntityTagHeaderValue($"\"{remote.Revision}\"") } }}, HttpCompletionOption.ResponseHeadersRead);
                            // A 423 status becomes a DevicePausedException carrying the reason
                            // from the body, which the paused catch block below handles.
                            if ((int)response.StatusCode == 423) throw new DevicePausedException(CloudOnlyEngine.ReadPauseReason(await response.Content.ReadAsStringAsync()));
                            response.EnsureSuccessStatusCode();
                            // A missing Content-Length also fails this check, because a null long?
                            // never equals remote.Size.
                            if (response.Content.Headers.ContentLength != remote.Size)
                                throw new IOException("Download size does not match cloud metadata");
                            using var source = await response.Content.ReadAsStreamAsync(_cancellation.Token);
                            // The storage lease reserves remote.Size before any bytes are written
                            // and is disposed in the finally block whether the copy succeeds or
                            // not.
                            var storageLease = TransferStorageBudget.AcquireMaterializationAsync(remote.Size, _cancellation.Token).GetAwaiter().GetResult();
                            try
                            {
                                long copied = 0;
                                using (var destination = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                                {
                                    // Progress is reported once per read of up to 1 MiB. A 3 MiB
                                    // body read in full chunks reports 1, 2 and then 3 MiB copied.
                                    var buffer = new byte[1024 * 1024];
                                    while (true)
                                    {
                                        var count = await source.ReadAsync(buffer, _cancellation.Token);
                                        if (count == 0) break;
                                        await destination.WriteAsync(buffer.AsMemory(0, count), _cancellation.Token);
                                        // checked makes a running total past long.MaxValue throw
                                        // instead of wrapping to a negative count.
                                        checked { copied += count; }
                                        UpdateQueue(relative, "download", SyncQueuePhase.Syncing, false, copied, remote.Size);
                                    }
                                }
                                // Catches a stream that ends early even though its header declared
                                // the expected length.
                                if (copied != remote.Size)
                                    throw new IOException("Download ended before cloud metadata size");
                                // The byte-pressure handle is held only while verification runs
                                // and is released even when verification throws.
                                var bytePressure = TransferBytePressure.Acquire(copied, _cancellation.Token);
                                try { await TransferIntegrity.VerifyAsync(temporary, remote, _cancellation.Token); }
                                finally { bytePressure.Dispose(); }
                            }
                            finally
                            {
                                storageLease.Dispose();
                            }
                            return true;
                        }, true).GetAwaiter().GetResult();
                    // The verified temporary file replaces the cache entry, overwriting it. Any
                    // failure before this line leaves cachePath untouched.
                    File.Move(temporary, cachePath, true);
                    lock (_stateGate)
                    {
                        _materialized.Add(relative);
                        _baseRevisions[relative] = remote.Revision;
                        _observed[relative] = new(remote.Revision, false);
                    }
                    UpdateQueue(relative, "download", SyncQueuePhase.Done, true, remote.Size, remote.Size);
                }
                catch (Exception exception) when (IsDevicePaused(exception))
                {
                    SetServerAvailability(false, CloudOnlyEngine.DevicePauseStatus(exception));
                    UpdateQueue(relative, "download", SyncQueuePhase.Queued, false);
                    throw new IOException("หยุดซิงก์ชั่วคราว ไฟล์ออนไลน์จะเปิดได้เมื่อผู้ดูแลเปิดใช้งานเครื่องนี้", exception);
                }
                catch (Exception exception)
                {
                    try { File.Delete(temporary); }
                    catch
                    {
                        // Hydration cleanup must not replace the truthful failure.
                    }
                    _pressure?.RecordFailure(exception);
                    UpdateQueue(relative, "download", SyncQueuePhase.Failed, true);
                    throw;
                }
            }
        }
        /// <summary>
        /// Returns false for a missing path, a length other than size, a directory or reparse
        /// point, or an IOException or UnauthorizedAccessException while reading the file's
        /// attributes.
        /// </summary>
        private static bool CacheEntryMatchesSize(string path, long size)
        {
            try
            {
                var info = new FileInfo(path);
                return info.Exists && info.Length == size && (info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
        /// <summary>
        /// Reuse requires an exact size match, a non-sparse file and successful verification
        /// against remote. An IOException or UnauthorizedAccessException from any of these checks
        /// yields false, so the caller downloads instead. Other exception types propagate.
        /// </summary>
        private bool TryReuseDownloadedCache(string path, RemoteFile remote)
        {
            try
            {
                if (!CacheEntryMatchesSize(path, remote.Size)
                    || (CacheSparseWriter.Attributes(path) & FileAttributes.SparseFile) != 0)
                    return false;
                // A pinned file may have been rewritten outside the mounted
                // filesystem. Verify type and byte identity before using it to
                // advance this account's database baseline.
                TransferIntegrity.VerifyAsync(path, remote, _cancellation.Token).GetAwaiter().GetResult();
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
        /// <summary>
        /// Counts open handles per path and marks the path materialized. A newly created file is
        /// also marked dirty, persisted and queued as a create. Office owner files are not tracked
        /// at all.
        /// </summary>
        public void FileOpened(string relativePath, string cachePath, bool created, bool writable)
        {
            var relative = Normalize(relativePath);
            if (SyncPathRules.IsOfficeOwnerFile(relative)) return;
            lock (_stateGate)
            {
                // GetValueOrDefault yields 0 for a path with no open handles, so the first open
                // stores 1.
                _openHandles[relative] = _openHandles.GetValueOrDefault(relative) + 1;
                _materialized.Add(relative);
                // TryAdd keeps an existing base revision. A path unknown to the cloud starts at
                // revision 0.
                _baseRevisions.TryAdd(relative, _remoteFiles.TryGetValue(relative, out var existing) ? existing.Revision : 0);
                if (created) _dirty.Add(relative);
            }
            if (created)
            {
                SaveState();
                // Reports size 0 if the cache file is not present yet.
                UpdateQueue(relative, "create", SyncQueuePhase.Queued, false, 0, File.Exists(cachePath) ? new FileInfo(cachePath).Length : 0);
                NotifyEntryChanged(relative);
            }
        }
        /// <summary>
        /// Every write marks the path materialized and dirty and persists that before queueing an
        /// update. The upload itself is started from FileClosed.
        /// </summary>
        public void FileChanged(string relativePath, string cachePath)
        {
            var relative = Normalize(relativePath);
            if (SyncPathRules.IsOfficeOwnerFile(relative)) return;
            lock (_stateGate) { _materialized.Add(relative); _dirty.Add(relative); }
            SaveState();
            UpdateQueue(relative, "update", SyncQueuePhase.Queued, false, 0, File.Exists(cachePath) ? new FileInfo(cachePath).Length : 0);
            NotifyEntryChanged(relative);
        }
        /// <summary>
        /// Decrements the handle count. When the last handle closes on a dirty file, an upload is
        /// queued. Otherwise, in OnlineOnly mode, local space reclaim is scheduled, or, outside
        /// OnlineOnly mode, a clean file whose materialized revision is stale is queued for
        /// eviction.
        /// </summary>
        public void FileClosed(string relativePath, string cachePath)
        {
            var relative = Normalize(relativePath);
            if (SyncPathRules.IsOfficeOwnerFile(relative)) return;
            bool upload;
            lock (_stateGate)
            {
                // A path the engine tracks in none of these sets returns here without raising
                // QueueSnapshotChanged.
                if (!_openHandles.ContainsKey(relative) && !_dirty.Contains(relative) && !_materialized.Contains(relative)) return;
                // Math.Max clamps an unmatched close at zero. With no recorded count, 0 - 1 gives
                // -1, which becomes 0, so the entry is removed.
                var remaining = Math.Max(0, _openHandles.GetValueOrDefault(relative) - 1);
                if (remaining == 0) _openHandles.Remove(relative);
                else _openHandles[relative] = remaining;
                upload = remaining == 0 && _dirty.Contains(relative);
            }
            if (upload) QueueUploadOperation(relative, _cancellation.Token);
            else if (OnlineOnly) ScheduleOnlineReclaim(relative);
            else if (!IsOpen(relative) && IsMaterializedRevisionStale(relative))
                QueueOperation(() => EvictCleanFileAsync(relative, _cancellation.Token), null);
            QueueSnapshotChanged?.Invoke();
        }
        /// <summary>
        /// Throws once disposed. The mkdir mutation is recorded under _persistenceGate and then
        /// _stateGate, the same lock order PerformMove uses, before the queue entry and replay are
        /// published outside the locks.
        /// </summary>
        public void DirectoryCreated(string relativePath, string cachePath)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            var relative = Normalize(relativePath);
            ValidateCacheRelative(relative);
            lock (_persistenceGate)
            {
                lock (_stateGate)
                {
                    CaptureDirectoryLocked(relative);
                }
            }
            UpdateQueue(relative, "mkdir", SyncQueuePhase.Queued, false);
            NotifyEntryChanged(relative);
            QueueMetadataReplay();
        }
        /// <summary>
        /// The mutation is appended and then persisted. If SaveState throws, the mutation is
        /// removed again so memory matches what was saved, and the exception is rethrown.
        /// </summary>
        private void CaptureDirectoryLocked(string relative)
        {
            var item = new MetadataMutation { Kind = "mkdir", Path = relative };
            _metadata.Add(item);
            try { SaveState(); } catch { _metadata.Remove(item); throw; }
        }
        public void EntryDeleted(string relativePath, bool isDirectory)
            => PerformDelete(relativePath, isDirectory, static () => { });
        /// <summary>
        /// Ignored after disposal. cachePath must resolve, case-insensitively, to the cache path
        /// for relative, or an IOException is thrown. Only the first signal for a path starts
        /// background recovery, while later duplicates return early.
        /// </summary>
        public void DeleteRequested(string relativePath, string cachePath, bool isDirectory)
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            var relative = Normalize(relativePath);
            ValidateCacheRelative(relative);
            if (!string.Equals(Path.GetFullPath(cachePath), FullPath(relative), StringComparison.OrdinalIgnoreCase))
                throw new IOException("Delete request is outside its cache scope");
            // A live SET_DELETE request owns the final cache identity until
            // its native delete status is known. Recovery is only for a crash
            // gap where Windows observed a delete and did not send its signal.
            if (!_nativeDeleteSignals.TryAdd(relative, 0)) return;
            // The recovery task runs without being awaited; it reports its own failures through
            // PublishBackgroundError.
            _ = RecoverMissingNativeDeleteAsync(relative, cachePath, isDirectory);
        }
        /// <summary>
        /// While a delete is still pending the signal stays registered. Once the request completes
        /// without a pending delete, the signal is removed, so any recovery still waiting on the
        /// gate finds nothing to do.
        /// </summary>
        public void DeleteRequestCompleted(string relativePath, bool deletePending)
        {
            if (deletePending) return;
            _nativeDeleteSignals.TryRemove(Normalize(relativePath), out _);
        }
        /// <summary>
        /// Waits for _operationGate and returns quietly if the engine is cancelled or disposed
        /// first. It deletes only when the signal is still registered and the entry is already gone
        /// from disk. An I/O or access error during the existence check abandons recovery. Every
        /// path that acquired the gate releases it in finally.
        /// </summary>
        private async Task RecoverMissingNativeDeleteAsync(string relative, string cachePath, bool isDirectory)
        {
            try { await _operationGate.WaitAsync(_cancellation.Token); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            try
            {
                if (!_nativeDeleteSignals.ContainsKey(relative)) return;
                var fullPath = FullPath(relative);
                bool exists;
                try { exists = File.Exists(fullPath) || Directory.Exists(fullPath); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return; }
                if (!exists) PerformDelete(relative, isDirectory, static () => { });
            }
            catch (Exception exception)
            {
                PublishBackgroundError(exception);
            }
            finally
            {
                _operationGate.Release();
            }
        }
        /// <summary>
        /// Only the first capture of a path stores a delete view, so repeated deletes keep the
        /// _observed state from the first one.
        /// </summary>
        private void CaptureDeletion(string relative)
        {
            if (_pendingDeletes.Add(relative))
                _deleteViews[relative] = CloudDeleteView.Capture(relative, _observed);
        }
        public bool IsEntryHidden(string relativePath) => IsPendingDelete(Normalize(relativePath));
        /// <summary>
        /// Always throws: cloud-only moves must go through PerformMove so that they are
        /// checkpointed.
        /// </summary>
        public void EntryMoved(string oldRelativePath, string newRelativePath, bool isDirectory, bool replace)
            => throw new IOException("Cloud-only moves require the transactional PerformMove hook");
        /// <summary>
        /// True when anything at or under oldPath is known remotely, has a pending upload, is a
        /// remote directory or is observed, or when a metadata mutation path lies at or under
        /// oldPath or oldPath lies at or under it.
        /// </summary>
        private bool NeedsServerMove(string oldPath) =>
            _remoteFiles.Keys.Any(path => IsSameOrChild(path, oldPath))
            || _uploads.PendingPaths.Any(path => IsSameOrChild(path, oldPath))
            || _remoteDirectories.Any(path => IsSameOrChild(path, oldPath))
            || _observed.Keys.Any(path => IsSameOrChild(path, oldPath))
            || _metadata.Any(item => IsSameOrChild(oldPath, item.Path) || IsSameOrChild(item.Path, oldPath));
        /// <summary>
        /// Replacing a file with a different path first drops every tracked record of the
        /// destination, so that RekeyState moves the source's records onto a clean key.
        /// </summary>
        private void ApplyLocalMove(CloudLocalMove capture)
        {
            var oldPath = capture.OldPath;
            var newPath = capture.Path;
            if (capture.ServerMove)
                _metadata.Add(MoveMutation(capture));
            if (capture.ServerMove && capture.Replace && !capture.Directory
                && !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
            {
                _dirty.Remove(newPath);
                _materialized.Remove(newPath);
                _baseRevisions.Remove(newPath);
                _observed.Remove(newPath);
                _remoteFiles.Remove(newPath);
            }
            RekeyState(oldPath, newPath, capture.Directory);
        }
        /// <summary>
        /// Rebases AvailablePaths onto the destination. For OldPath "a", Path "b" and available
        /// "a/x.txt", the slice after "a" is "/x.txt", which gives "b/x.txt".
        /// </summary>
        private MetadataMutation MoveMutation(CloudLocalMove move) => new()
        {
            Id = move.Id,
            Kind = "move",
            OldPath = move.OldPath,
            Path = move.Path,
            Replace = move.Replace,
            UseSourceSnapshot = true,
            AvailablePaths = move.AvailablePaths?.Select(path =>
                move.Path + path[move.OldPath.Length..]).ToList()
        };
        /// <summary>
        /// Moves queue entries to their new keys; for directories this includes every child. Moving
        /// "docs" to "reports" rekeys "docs/a.txt" as "reports/a.txt". It then adds a move entry
        /// and schedules metadata replay.
        /// </summary>
        private void PublishLocalMove(string oldPath, string newPath, bool isDirectory)
        {
            lock (_queueGate)
            {
                foreach (var key in _queue.Keys.Where(path => isDirectory
                    ? IsSameOrChild(path, oldPath)
                    : string.Equals(path, oldPath, StringComparison.OrdinalIgnoreCase)).ToArray())
                {
                    var state = _queue[key];
                    _queue.Remove(key);
                    state.RelativePath = newPath + key[oldPath.Length..];
                    _queue[state.RelativePath] = state;
                }
            }
            UpdateQueue(newPath, "move", SyncQueuePhase.Queued, false);
            QueueMetadataReplay();
        }
        /// <summary>
        /// Validates both paths, writes a move checkpoint, runs the caller's move delegate, checks
        /// on disk whether the move really happened, and only then rekeys engine state and
        /// publishes the queue change.
        /// </summary>
        public void PerformMove(string oldPath, string newPath, bool isDirectory, bool replace, Action move)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            oldPath = Normalize(oldPath); newPath = Normalize(newPath);
            ValidateCacheRelative(oldPath); ValidateCacheRelative(newPath);
            // The comparison is ordinal, so a rename that changes only letter case continues past
            // this check.
            if (oldPath == newPath) return;

            // Office owner sidecars are actual local files, not display-only
            // projections. They stay out of cloud metadata.
            if (!isDirectory && SyncPathRules.IsOfficeOwnerFile(oldPath) && SyncPathRules.IsOfficeOwnerFile(newPath))
            {
                move();
                return;
            }

            var destinationCaptured = false;
            // The try block that begins after this call releases _operationGate in its finally.
            WaitForLocalPaths(oldPath, newPath);
            try
            {
                lock (_persistenceGate)
                {
                    lock (_stateGate)
                    {
                        // Refuses to start while an earlier move left an unresolved fault, and
                        // flushes any checkpoint that could not be saved earlier.
                        EnsureLocalMoveCheckpoint();
                        var oldFullPath = FullPath(oldPath);
                        var newFullPath = FullPath(newPath);
                        CheckCacheDirectoryChain(Path.GetDirectoryName(oldFullPath));
                        CheckCacheDirectoryChain(Path.GetDirectoryName(newFullPath));
                        // Source and destination identities are read before the move so that
                        // WasMoved can compare them afterwards. AvailablePaths lists the dirty or
                        // materialized paths that move along with the entry.
                        var capture = new CloudLocalMove
                        {
                            OldPath = oldPath,
                            Path = newPath,
                            Directory = isDirectory,
                            Replace = replace,
                            ServerMove = NeedsServerMove(oldPath),
                            Source = CacheEntryIdentity.Read(oldFullPath),
                            Destination = CacheEntryIdentity.Read(newFullPath),
                            AvailablePaths = _dirty.Concat(_materialized)
                                .Where(path => isDirectory
                                    ? IsSameOrChild(path, oldPath)
                                    : string.Equals(path, oldPath, StringComparison.OrdinalIgnoreCase))
                                .Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                        };
                        // Rejects a missing source, a type mismatch, or moving a directory into
                        // its own subtree. An existing destination is allowed only for a file
                        // replacing a different file entry. Case-only renames skip the destination
                        // checks, because there the destination may be the source itself.
                        if (capture.Source is null || capture.Source.Directory != isDirectory
                            || (isDirectory && IsSameOrChild(newPath, oldPath)
                                && !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
                            || (capture.Destination is not null
                                && !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase)
                                && (!replace || isDirectory || capture.Destination.Directory
                                    || capture.Source == capture.Destination)))
                            throw new IOException("Invalid local move source or destination");
                        // The checkpoint is saved before anything changes on disk. If saving
                        // fails, it is cleared and the move never runs.
                        _localMove = capture;
                        try { SaveState(); }
                        catch { _localMove = null; throw; }

                        Exception? moveException = null;
                        // The delegate's exception is held back so that WasMoved decides what
                        // actually happened on disk.
                        try { move(); }
                        catch (Exception exception) { moveException = exception; }
                        try
                        {
                            destinationCaptured = capture.WasMoved(oldFullPath, newFullPath);
                        }
                        catch
                        {
                            // Do not clear the checkpoint after an
                            // unreadable filesystem state; either surviving
                            // identity may be the user's only local data.
                            _moveRecoveryFault = true;
                            throw;
                        }
                        try
                        {
                            if (destinationCaptured) ApplyLocalMove(capture);
                        }
                        catch
                        {
                            _moveRecoveryFault = true;
                            throw;
                        }
                        // After a successful apply the checkpoint is cleared, and
                        // _moveCheckpointPending makes the next EnsureLocalMoveCheckpoint save
                        // again if this save fails.
                        _localMove = null;
                        _moveCheckpointPending = true;
                        try { SaveState(); }
                        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                        {
                            // Filesystem truth has advanced. Keep the exact
                            // checkpoint in memory and let the next persisted
                            // engine mutation publish it without rolling back.
                        }
                        // A move that did not happen still reaches here with its checkpoint
                        // cleared, and is reported with the delegate's exception as the inner
                        // exception.
                        if (!destinationCaptured)
                            throw new IOException("Local move did not occur; source and destination retained", moveException);
                    }
                }
            }
            catch
            {
                UpdateQueue(newPath, "move", SyncQueuePhase.Failed, false);
                throw;
            }
            finally
            {
                _operationGate.Release();
            }

            // Publishing happens after both locks and the operation gate have been released.
            if (destinationCaptured)
                PublishLocalMove(oldPath, newPath, isDirectory);
        }
        private void EnsureLocalMoveCheckpoint()
        {
            if (_moveRecoveryFault)
                throw new IOException("Unresolved local move; cache and checkpoint retained for recovery");
            if (_moveCheckpointPending) SaveState();
        }
        /// <summary>
        /// True when relative is at or under any mutation's Path or non-empty OldPath.
        /// </summary>
        private bool IsMetadataPath(string relative)
        {
            lock (_stateGate)
                return _metadata.Any(item =>
                    IsSameOrChild(relative, item.Path)
                    || !string.IsNullOrEmpty(item.OldPath) && IsSameOrChild(relative, item.OldPath));
        }

        /// <summary>
        /// Also matches ancestors: true when relative and a mutation's Path or OldPath are the
        /// same, or either lies under the other.
        /// </summary>
        private bool HasRelatedMetadata(string relative)
        {
            lock (_stateGate)
                return _metadata.Any(item =>
                    IsSameOrChild(relative, item.Path)
                    || IsSameOrChild(item.Path, relative)
                    || !string.IsNullOrEmpty(item.OldPath)
                       && (IsSameOrChild(relative, item.OldPath)
                           || IsSameOrChild(item.OldPath, relative)));
        }

        private void QueueMetadataReplay()
        {
            lock (_stateGate)
            {
                if (_metadata.Count == 0) return;
            }

            // While _metadataScheduled is 1, further calls return, so only one DrainMetadataAsync
            // is queued at a time.
            if (Interlocked.CompareExchange(ref _metadataScheduled, 1, 0) != 0) return;
            QueueOperation(DrainMetadataAsync, null);
        }

        /// <summary>
        /// Maps each observed path back through the move mutations, newest first, to where it was
        /// before those moves. With moves a→b and then b→c, observed "c/f" becomes "b/f" and then
        /// "a/f". The snapshot is rooted at the first mutation's OldPath, so _metadata must not be
        /// empty.
        /// </summary>
        private string ComputeMoveSourceSnapshot()
        {
            var entries = new List<(string Path, long Revision, bool Directory)>();
            foreach (var (itemPath, observed) in _observed)
            {
                var logicalPath = itemPath;
                foreach (var move in Enumerable.Reverse(_metadata.AsEnumerable()))
                {
                    if (move.Kind != "move") continue;
                    if (IsSameOrChild(logicalPath, move.Path))
                    {
                        logicalPath = move.OldPath + logicalPath[move.Path.Length..];
                    }
                }
                entries.Add((logicalPath, observed.Revision, observed.Directory));
            }
            return DeleteSnapshot.Compute(_metadata[0].OldPath, entries);
        }

        /// <summary>
        /// For a replacing move, uploads pending under the destination but not under the source are
        /// committed first and passed item.Path. After that, every pending upload under the source
        /// is committed.
        /// </summary>
        private async Task SettleUploadsBeforeMoveAsync(MetadataMutation item)
        {
            if (item.Replace)
            {
                // Commit moved bytes before Dokan removes the source that a
                // ReplaceFile rollback may require. This bounds the operation
                // even if the user editor keeps the file open forever.
                foreach (var movedPath in _uploads.PendingPaths.Where(path =>
                    IsSameOrChild(path, item.Path) && !IsSameOrChild(path, item.OldPath)))
                {
                    _updateDrain.Checkpoint();
                    var pending = _uploads.Find(movedPath);
                    var response = await SendImmutableUploadAsync(pending, _cancellation.Token,
                        null, true, item.Path, false,
                        pending.Size < LargeUploadThreshold ? TransferWorkKind.SmallUpload : TransferWorkKind.LargeUpload,
                        () =>
                        {
                            UpdateQueue(pending.Path, "upload", SyncQueuePhase.Syncing,
                                false, 0, pending.Size);
                        });
                    // device_not_active is matched exactly, while system_maintenance is matched
                    // ignoring case and raised as a 503 HttpRequestException. Any other failure,
                    // or a missing file, becomes an IOException with the error text or
                    // upload_failed.
                    if (response.Error == "device_not_active")
                        throw new DevicePausedException();
                    if (string.Equals(response.Error, "system_maintenance", StringComparison.OrdinalIgnoreCase))
                        throw new HttpRequestException("ระบบอยู่ระหว่างบำรุงรักษา", null).WithStatus(HttpStatusCode.ServiceUnavailable);
                    if (!response.Ok || response.File is null)
                        throw new IOException(response.Error ?? "upload_failed");
                    _uploads.Complete(pending);
                    // A returned path that differs from the pending path is recorded as a
                    // completed conflict entry at the server's path.
                    if (!string.Equals(response.File.Path, pending.Path, StringComparison.OrdinalIgnoreCase))
                        UpdateQueue(response.File.Path, "conflict", SyncQueuePhase.Done,
                            true, response.File.Size, response.File.Size);
                }
            }
            foreach (var oldPath in _uploads.PendingPaths.Where(path =>
                IsSameOrChild(path, item.OldPath)))
            {
                _updateDrain.Checkpoint();
                var pending = _uploads.Find(oldPath);
                var response = await SendImmutableUploadAsync(pending, _cancellation.Token,
                    null, true, null, false,
                    pending.Size < LargeUploadThreshold ? TransferWorkKind.SmallUpload : TransferWorkKind.LargeUpload,
                    () =>
                    {
                        UpdateQueue(pending.Path, "upload", SyncQueuePhase.Syncing,
                            false, 0, pending.Size);
                    });
                if (response.Error == "device_not_active")
                    throw new DevicePausedException();
                if (string.Equals(response.Error, "system_maintenance", StringComparison.OrdinalIgnoreCase))
                    throw new HttpRequestException("ระบบอยู่ระหว่างบำรุงรักษา", null).WithStatus(HttpStatusCode.ServiceUnavailable);
                if (!response.Ok || response.File is null)
                    throw new IOException(response.Error ?? "upload_failed");
                _uploads.Complete(pending);
                // The entry is Done either way, labelled conflict when the server stored the file
                // at another path.
                UpdateQueue(pending.Path,
                    string.Equals(response.File.Path, pending.Path, StringComparison.OrdinalIgnoreCase) ? "upload" : "conflict",
                    SyncQueuePhase.Done, true, response.File.Size, response.File.Size);
            }
        }

        /// <summary>
        /// Applies move mutations oldest first. With moves a→b and then b→c, "a/f" becomes "b/f"
        /// and then "c/f", the reverse of the mapping in ComputeMoveSourceSnapshot.
        /// </summary>
        private string ProjectMetadataPath(string path)
        {
            foreach (var move in _metadata)
            {
                if (move.Kind != "move") continue;
                if (IsSameOrChild(path, move.OldPath))
                    path = move.Path + path[move.OldPath.Length..];
            }
            return path;
        }
    }
}
