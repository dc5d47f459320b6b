/*
 * Serves the cloud-only side of the drive. It decides whether the online drive can be used,
 * detached or remounted, and serves read-only opens either from local cache content or through a
 * stream that fetches remote ranges. It schedules background reclaiming of cache blocks, and it
 * coordinates pausing and resuming around an update. Most paths share a single-slot
 * `_operationGate`, held while a foreground open or background step runs, and a `_stateGate` lock
 * over the path sets and maps. An update goes through `RequestUpdatePause`, then
 * `CanPrepareUpdate` and `PrepareUpdateAsync`, which keeps the gate, and ends with
 * `ResumeAfterUpdate`, which gives it back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CylaVel;

internal sealed partial class CloudOnlyEngine : ISyncActivitySource, IDisposable, DokanNetMirror.IMirrorHooks, IUpdateParticipant
{
    /// <summary>
    /// Mutable container for cache state; its path-keyed dictionaries compare keys ordinally
    /// ignoring case, matching the comparisons in IsSameOrChild.
    /// </summary>
    private sealed class CloudOnlyCacheState
    {
        public int SchemaVersion { get; set; }
        public string DeviceId { get; set; } = "";
        public string DriveId { get; set; } = "";
        public string Server { get; set; } = "";
        public List<string> Dirty { get; set; } = new();
        public List<string> PendingDeletes { get; set; } = new();
        public List<string> CacheCleanup { get; set; } = new();
        public Dictionary<string, long> BaseRevisions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public CloudLocalMove? LocalMove { get; set; }
        public List<MetadataMutation> Metadata { get; set; } = new();
        public Dictionary<string, CloudObservedEntry> Observed { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, CloudDeleteView> DeleteViews { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
    private sealed class MetadataMutation
    {
        /// <summary>
        /// Defaults to a fresh GUID in "N" format: 32 hex digits with no dashes.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Kind { get; set; } = "mkdir";
        public string Path { get; set; } = "";
        public string OldPath { get; set; } = "";
        public bool Replace { get; set; }
        public bool UseSourceSnapshot { get; set; }
        public string? ExpectedSnapshot { get; set; }
        public List<string>? AvailablePaths { get; set; }
    }
    /// <summary>
    /// Marker subclasses of IOException: catch blocks can single out each condition, while handlers
    /// for plain IOException still catch them.
    /// </summary>
    private sealed class MetadataPendingException : IOException
    {
    }
    private sealed class TransferReclassificationException : IOException
    {
    }
    private sealed class DeletionPendingException : IOException
    {
    }
    private sealed class DevicePausedException : IOException
    {
        public DevicePausedException() { }
        public DevicePausedException(string reason) : base(reason) { }
    }
    public bool OnlineOnly { get; }
    /// <summary>
    /// Drives that are not online-only are always accessible; online-only ones need the
    /// availability flag set, read with a volatile read, and sync not paused.
    /// </summary>
    public bool CanAccessDrive => !OnlineOnly || (Volatile.Read(ref _availabilityKnown) != 0 && !IsSyncPaused);
    public bool CanDetachOfflineDrive
    {
        get
        {
            // A count of 1 on _operationGate is the same idle test CanPrepareUpdate uses, so
            // detaching waits for handles, network work and gated operations to finish.
            lock (_stateGate)
                return OnlineOnly && !CanAccessDrive && _openHandles.Count == 0
                    && _networkOperations.Count == 0 && _operationGate.CurrentCount == 1;
        }
    }

    public bool CanRemountOnlineDrive
    {
        get
        {
            // Same as CanDetachOfflineDrive, except the drive must now be accessible.
            lock (_stateGate)
                return OnlineOnly && CanAccessDrive && _openHandles.Count == 0
                    && _networkOperations.Count == 0 && _operationGate.CurrentCount == 1;
        }
    }

    public event Action<string>? LogicalEntryChanged;

    public void NotifyEntryChanged(string relative)
    {
        // Handlers run synchronously on the caller's thread and only in online-only mode.
        if (OnlineOnly)
            LogicalEntryChanged?.Invoke(relative);
    }

    public long VisibleFileLength(string relativePath, long localLength)
    {
        // Returns the remote size for clean online files and the local length otherwise. Example:
        // a remote file of 4096 bytes whose cache file is 0 bytes long reports 4096, unless the
        // path is dirty or has a pending metadata mutation.
        var normalized = Normalize(relativePath);
        lock (_stateGate)
        {
            return OnlineOnly && !_dirty.Contains(normalized) && !IsMetadataPath(normalized)
                && _remoteFiles.TryGetValue(normalized, out var remote)
                ? remote.Size : localLength;
        }
    }

    private void EnsureOnlineAccess()
    {
        if (!CanAccessDrive)
            throw new IOException("ไดรฟ์ออนไลน์ไม่พร้อมใช้งาน กรุณารอการเชื่อมต่ออินเทอร์เน็ต");
    }

    public Stream OpenDataFile(string relativePath, string cachePath,
        bool preserveExistingContent, bool created, bool writable,
        Func<FileStream> open)
    {
        // Writable, creating or truncating opens go through OpenFile; only a read-only open that
        // keeps existing content in online-only mode takes the path below.
        if (!OnlineOnly || writable || created || !preserveExistingContent)
            return OpenFile(relativePath, cachePath, preserveExistingContent, created, writable, open);
        EnsureOnlineAccess();
        var relative = Normalize(relativePath);
        // Returns holding _operationGate, after any overlapping network operation has finished and
        // any update drain has ended; the finally below releases the gate on every exit, including
        // throws.
        WaitForLocalPaths(true, relative);
        try
        {
            EnsureLocalMoveCheckpoint();
            // Checked again because availability can change while waiting and during the
            // checkpoint.
            EnsureOnlineAccess();
            if (IsEntryHidden(relative))
                throw new FileNotFoundException("File was deleted", cachePath);
            RemoteFile? remote;
            bool localContent;
            // Snapshots the remote record and the local-content flag together so both reflect one
            // moment.
            lock (_stateGate)
            {
                _remoteFiles.TryGetValue(relative, out remote);
                localContent = _dirty.Contains(relative) || _materialized.Contains(relative);
            }
            if (localContent)
            {
                var local = open();
                try
                {
                    FileOpened(relative, cachePath, false, false);
                    return local;
                }
                catch
                {
                    local.Dispose();
                    FileClosed(relative, cachePath);
                    throw;
                }
            }
            if (IsMetadataPath(relative))
                throw new IOException("รอคำสั่งย้ายไฟล์สำเร็จก่อนเปิด",
                    unchecked((int)0x80070020));
            if (remote is null)
                throw new FileNotFoundException("File is not yet available online", cachePath);
            // The open-handle count keeps CanDetachOfflineDrive and CanRemountOnlineDrive false
            // while this stream exists. Reads go through ReadOnlineRange against a copy of the
            // remote record, and EnsureOnlineAccess is re-checked by the stream.
            var localHandle = open();
            lock (_stateGate)
                _openHandles[relative] = _openHandles.GetValueOrDefault(relative) + 1;
            return new OnlineReadStream(localHandle, remote.Copy(), ReadOnlineRange, EnsureOnlineAccess);
        }
        finally
        {
            _operationGate.Release();
        }
    }


    private void ScheduleOnlineReclaim(string relative)
    {
        // Files that are missing, already sparse or reparse points are skipped, and so are paths
        // whose attributes cannot be read. Scheduling the same path again just resets its due time
        // to now.
        if (!OnlineOnly || Volatile.Read(ref _disposed) != 0)
            return;
        var path = FullPath(relative);
        try
        {
            if (!File.Exists(path) || (CacheSparseWriter.Attributes(path)
                & (FileAttributes.SparseFile | FileAttributes.ReparsePoint)) != 0)
                return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }
        _onlineReclaims[relative] = DateTime.UtcNow;
        StartOnlineReclaimWorker();
    }

    private void StartOnlineReclaimWorker()
    {
        // At most one worker is queued at a time: the CompareExchange from 0 to 1 succeeds for a
        // single caller, and the worker's finally resets the flag.
        if (!OnlineOnly || !CanAccessDrive
            || !_onlineReclaims.Any(item => item.Value <= DateTime.UtcNow)
            || Interlocked.CompareExchange(ref _onlineReclaimWorker, 1, 0) != 0)
            return;
        QueueOperation(async () =>
        {
            try
            {
                // Works on a snapshot of due entries. TryRemove lets each entry be claimed once,
                // even when it is rescheduled concurrently.
                foreach (var candidate in _onlineReclaims.Where(item => item.Value <= DateTime.UtcNow).ToArray())
                    if (_onlineReclaims.TryRemove(candidate.Key, out _))
                        try
                        {
                            await ReclaimOnlineCacheAsync(candidate.Key, _cancellation.Token);
                        }
                        catch (UpdateDrainRequestedException)
                        {
                            // A drain request requeues the path as due now and rethrows, ending
                            // this pass. IO errors defer the path by 10 seconds and access errors
                            // by 30. Deferred entries run on the next StartOnlineReclaimWorker
                            // call.
                            _onlineReclaims[candidate.Key] = DateTime.UtcNow;
                            throw;
                        }
                        catch (IOException ex)
                        {
                            _onlineReclaims[candidate.Key] = DateTime.UtcNow.AddSeconds(10);
                            Trace.WriteLine("Online cache reclaim deferred: " + ex.Message);
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            _onlineReclaims[candidate.Key] = DateTime.UtcNow.AddSeconds(30);
                            Trace.WriteLine("Online cache reclaim deferred: " + ex.Message);
                        }
            }
            finally
            {
                Interlocked.Exchange(ref _onlineReclaimWorker, 0);
            }
        }, null);
    }

    private async Task ReclaimOnlineCacheAsync(string relative, CancellationToken cancellationToken)
    {
        // While this counter is nonzero, CanPrepareUpdate and PrepareUpdateAsync refuse an update.
        Interlocked.Increment(ref _reclaimInFlight);
        try
        {
            await ReclaimOnlineCacheCoreAsync(relative, cancellationToken);
        }
        finally
        {
            Interlocked.Decrement(ref _reclaimInFlight);
        }
    }

    private async Task ReclaimOnlineCacheCoreAsync(string relative, CancellationToken cancellationToken)
    {
        // Either returns holding _operationGate or throws UpdateDrainRequestedException with the
        // gate already released.
        await WaitForBackgroundOperationAsync(cancellationToken);
        try
        {
            // Conditions are checked again because state can change between scheduling and
            // running. Dirty, materialized, metadata-pending and unknown paths keep their local
            // data.
            if (!CanAccessDrive || IsEntryHidden(relative))
                return;
            lock (_stateGate)
            {
                if (_dirty.Contains(relative) || _materialized.Contains(relative)
                    || IsMetadataPath(relative))
                    return;
                if (!_remoteFiles.TryGetValue(relative, out var remote))
                    return;
            }
            var path = FullPath(relative);
            if (!File.Exists(path) || (CacheSparseWriter.Attributes(path)
                & (FileAttributes.SparseFile | FileAttributes.ReparsePoint)) != 0)
                return;
            // When a preservation cache path exists and does not hold the same content as the
            // file, the blocks are kept.
            var legalHoldPath = _localPreservation?.CachePath(relative);
            if (legalHoldPath is not null && !RuntimeState.HoldsSameContent(path, legalHoldPath))
                return;
            // File locks are released before the blocks are reclaimed.
            ReleaseAllFileLocks();
            CacheSparseWriter.ReclaimBlocksImmediately(path);
        }
        finally
        {
            _operationGate.Release();
        }
    }


    /// <summary>
    /// Null when no pressure tracker exists.
    /// </summary>
    internal TransferPressureState? CurrentTransferPressure => _pressure?.State;

    /// <summary>
    /// With no path, reports any network operation. With a path, overlap counts in both directions:
    /// "a/b" matches active "a" and "a/b/c" but not "a/bc".
    /// </summary>
    private bool HasNetworkOperation(string? path = null)
    {
        lock (_stateGate)
            return path is null
                ? _networkOperations.Count != 0
                : _networkOperations.Keys.Any(active => IsSameOrChild(path, active) || IsSameOrChild(active, path));
    }

    private void WaitForLocalPaths(params string[] paths)
    {
        WaitForLocalPaths(false, paths);
    }

    /// <summary>
    /// Loops until no network operation overlaps the given paths, then returns still holding
    /// _operationGate; the caller must release it. Taking the gate inside _updateAdmissionGate
    /// orders this admission against RequestUpdatePause, which sets the drain flag under the same
    /// lock.
    /// </summary>
    private void WaitForLocalPaths(bool blockDuringUpdate, params string[] paths)
    {
        while (true)
        {
            Task[] pending;
            bool drainRequested;
            lock (_updateAdmissionGate)
            {
                _operationGate.Wait(_cancellation.Token);
                // Without blockDuringUpdate, a pending drain is ignored and only network overlap
                // is waited on.
                drainRequested = blockDuringUpdate && _updateDrain.Requested;
                if (drainRequested)
                    pending = Array.Empty<Task>();
                else
                {
                    lock (_stateGate)
                    {
                        pending = _networkOperations
                            .Where(entry => paths.Any(path => IsSameOrChild(path, entry.Key)
                                || IsSameOrChild(entry.Key, path)))
                            .Select(entry => entry.Value.Task)
                            .ToArray();
                    }
                    if (pending.Length == 0)
                        return;
                }
            }
            // The gate is released before waiting on the drain, so preparing the update can take
            // it; then admission starts over.
            if (drainRequested)
            {
                _operationGate.Release();
                _updateDrain.WaitAsync(_cancellation.Token).GetAwaiter().GetResult();
                continue;
            }
            _operationGate.Release();
            // The gate is released before waiting so that the awaited operations can finish. A
            // faulted operation rethrows here through WhenAll, and cancellation of the engine
            // token ends the wait.
            Task.WhenAll(pending).WaitAsync(_cancellation.Token).GetAwaiter().GetResult();
        }
    }

    private async Task<T> OutsideNamespaceGateWithAdmissionAsync<T>(string path, TransferWorkKind kind,
        Action admitted, Func<Task<T>> send, bool foregroundRead = false) =>
            await OutsideNamespaceGateWithAdmissionAsync(new[] { path }, kind, admitted, send, foregroundRead);

    /// <summary>
    /// Every caller holds _operationGate; the transport releases it for the admission wait and
    /// the send and takes it back before returning.
    /// </summary>
    private Task<T> OutsideNamespaceGateWithAdmissionAsync<T>(IEnumerable<string> paths,
        TransferWorkKind kind, Action admitted, Func<Task<T>> send, bool foregroundRead = false) =>
            RunNamespaceTransportAsync(paths, send, foregroundRead, kind, admitted);

    private TransferWorkKind UploadKind(string relative)
    {
        // A queued upload's recorded size wins; otherwise the cache file length is used. A size
        // equal to LargeUploadThreshold counts as large. A missing file throws
        // FileNotFoundException, an IOException, so it counts as small.
        var queued = _uploads.Find(relative);
        if (queued is not null)
            return queued.Size >= LargeUploadThreshold
                ? TransferWorkKind.LargeUpload : TransferWorkKind.SmallUpload;
        try
        {
            return new FileInfo(FullPath(relative)).Length >= LargeUploadThreshold
                ? TransferWorkKind.LargeUpload : TransferWorkKind.SmallUpload;
        }
        catch (IOException)
        {
            return TransferWorkKind.SmallUpload;
        }
    }

    /// <summary>
    /// Holds one admission lease for a background transfer. The kind is evaluated only when
    /// admission starts, so it reflects the file at that moment.
    /// </summary>
    private sealed class BackgroundTransfer(
        CloudOnlyEngine owner, Func<TransferWorkKind> kind, string path)
    {
        private readonly CloudOnlyEngine _owner = owner;
        private readonly Func<TransferWorkKind> _kind = kind;
        private readonly string _path = path;
        private Exception? _failure;
        public TransferAdmission.Lease? Lease { get; private set; }
        public async Task AcquireAsync()
        {
            // Waits for any update drain to end and for sync to be allowed, then requests a lease.
            // Failures are stored instead of thrown, for ThrowIfFailed to surface later.
            try
            {
                await _owner._updateDrain.WaitAsync(_owner._cancellation.Token);
                await _owner.WaitUntilSyncAllowedAsync(_owner._cancellation.Token);
                _owner._pressure?.SampleIfDue();
                Lease = await _owner._transfers.EnterAsync(_kind(),
                    new[] { _path }, _owner._cancellation.Token);
            }
            catch (Exception ex)
            {
                _failure = ex;
            }
        }
        public void ThrowIfFailed()
        {
            // Rethrows the stored exception with its original stack trace.
            if (_failure is not null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_failure).Throw();
        }
        public void Release()
        {
            // The lease is disposed and the stored failure cleared even if pressure sampling
            // throws.
            try { _owner._pressure?.SampleIfDue(); }
            finally { Lease?.Dispose(); Lease = null; _failure = null; }
        }
    }

    public event Action<HeartbeatResponse>? UpdateHeartbeat;
    public void RequestUpdatePause()
    {
        // The drain flag is set under _updateAdmissionGate so that WaitForLocalPaths sees it
        // consistently; then transfers and background work are paused.
        lock (_updateAdmissionGate)
            _updateDrain.Request();
        _transfers.Pause();
        _backgroundWork.Pause();
    }

    /// <summary>
    /// An update may proceed only after a drain request, before disposal, with transfers drained,
    /// the gate free, and no reclaim or namespace refresh running.
    /// </summary>
    public bool CanPrepareUpdate => _updateDrain.Requested && Volatile.Read(ref _disposed) == 0 && _transfers.IsDrained
        && _operationGate.CurrentCount == 1 && Volatile.Read(ref _reclaimInFlight) == 0
        && Volatile.Read(ref _namespaceRefreshInFlight) == 0;

    public Task<bool> PrepareUpdateAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Takes the gate without waiting and fails fast. The counters are re-checked after
        // acquiring it because they can change in between, and a move-recovery fault also refuses.
        if (!CanPrepareUpdate || !_operationGate.Wait(0))
            return Task.FromResult(false);
        try
        {
            if (Volatile.Read(ref _reclaimInFlight) != 0
                || Volatile.Read(ref _namespaceRefreshInFlight) != 0 || _moveRecoveryFault)
                return Task.FromResult(false);
            EnsureLocalMoveCheckpoint();
            SaveState();
            // Setting this flag makes the finally keep the gate held for the update. If the
            // checkpoint or SaveState throws, the flag stays 0 and the gate is released.
            Interlocked.Exchange(ref _updateOwnsOperationGate, 1);
            return Task.FromResult(true);
        }
        finally
        {
            if (Volatile.Read(ref _updateOwnsOperationGate) == 0)
                _operationGate.Release();
        }
    }

    public void ResumeAfterUpdate()
    {
        // The exchange releases the gate at most once, and only if PrepareUpdateAsync kept it.
        // Called without a prepared update, the gate is untouched. Resumes in the reverse order of
        // RequestUpdatePause.
        if (Interlocked.Exchange(ref _updateOwnsOperationGate, 0) == 1)
            _operationGate.Release();
        _updateDrain.Resume();
        _backgroundWork.Resume();
        _transfers.Resume();
    }

    private async Task WaitForBackgroundOperationAsync(CancellationToken token)
    {
        // On normal return the caller owns the gate. During a drain the gate is given back before
        // throwing, so an update can acquire it.
        await _operationGate.WaitAsync(token);
        if (!_updateDrain.Requested)
            return;
        _operationGate.Release();
        throw new UpdateDrainRequestedException();
    }

    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan IndicatorLifetime = TimeSpan.FromSeconds(8);
    private void RemoveExpiredQueueItems()
    {
        var now = DateTime.UtcNow;
        // Only entries with an expiry at or before now are removed; entries with no expiry stay.
        // Keys are copied first so the dictionary is not changed while it is enumerated.
        foreach (var key in _queue.Where(item => item.Value.ExpireAtUtc is { } expires && expires <= now).Select(item => item.Key).ToArray())
            _queue.Remove(key);
    }
    /// <summary>
    /// Copies field by field so the result is unaffected by later changes to the source.
    /// </summary>
    private static SyncQueueSnapshot Clone(SyncQueueSnapshot source) =>
        new()
        {
            RelativePath = source.RelativePath,
            Kind = source.Kind,
            Phase = source.Phase,
            BytesTransferred = source.BytesTransferred,
            TotalBytes = source.TotalBytes,
            UpdatedAt = source.UpdatedAt,
            ExpireAtUtc = source.ExpireAtUtc
        };

    /// <summary>
    /// "\\a\\b\\" becomes "a/b"; case is kept and doubled separators are not collapsed.
    /// </summary>
    private static string Normalize(string path) => path.Replace('\\', '/').Trim('/');
    private async Task RunSyncLoopAsync()
    {
        // A RuntimeState override replaces the default poll interval of 5 seconds.
        var poll = RuntimeState.SyncPollSeconds ?? DefaultPollInterval;
        while (!_cancellation.IsCancellationRequested)
        {
            int next;
            try
            {
                await _operationGate.WaitAsync(_cancellation.Token);
                try
                {
                    // IterateAsync runs under the gate; a result of 0 waits the full poll
                    // interval, and any other value waits 1 second.
                    next = await IterateAsync();
                }
                finally
                {
                    _operationGate.Release();
                }
            }
            catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Cloud-only sync failed: " + ex);
                // A failure is logged and treated as more work, so the loop retries after 1
                // second.
                next = 1;
            }
            try { await Task.Delay(next == 0 ? poll : TimeSpan.FromSeconds(1), _cancellation.Token); }
            catch (TaskCanceledException) { break; }
        }
    }

    private bool HasNoDeleteView(string path) =>
        !_deleteViews.ContainsKey(path);

    internal static void RestoreSetMembership(HashSet<string> set, string path, bool present)
    {
        if (present)
            set.Add(path);
        else
            set.Remove(path);
    }

    internal static void RestoreMapValue(Dictionary<string, long> map, string path, bool present, long value)
    {
        if (present)
            map[path] = value;
        else
            map.Remove(path);
    }

    private bool IsDirtyRevision(KeyValuePair<string, long> item) =>
        _dirty.Contains(item.Key);

    private static string SafeSegment(string value)
    {
        // Keeps Unicode letters, digits, '-' and '_': "pc 01.local" becomes "pc01local", and an
        // empty result falls back to "device".
        var clean = new string(value.Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_').ToArray());
        return clean.Length > 0 ? clean : "device";
    }

    private static void ValidateCacheRelative(string path)
    {
        // Accepts only relative forward-slash paths. Blank, rooted, backslash, colon and NUL
        // inputs are rejected, and so is any empty, "." or ".." segment, so "a//b" and "/a" both
        // fail.
        if (string.IsNullOrWhiteSpace(path)
            || Path.IsPathRooted(path)
            || path.Contains('\\')
            || path.Contains(':')
            || path.Contains('\0')
            || path.Split('/').Any(part => part is "" or "." or ".."))
            throw new InvalidDataException("ตำแหน่งแคชไม่ถูกต้อง");
    }

    private static void ValidateObservedJson(JsonElement entries)
    {
        // Each key must be a valid cache path, and each value an object with a non-negative Int64
        // Revision and a boolean Directory. Extra properties are allowed, and the first bad entry
        // throws.
        if (entries.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Invalid observed namespace");
        foreach (var entry in entries.EnumerateObject())
        {
            ValidateCacheRelative(entry.Name);
            var value = entry.Value;
            if (value.ValueKind != JsonValueKind.Object
                || !value.TryGetProperty("Revision", out var revision)
                || revision.ValueKind != JsonValueKind.Number
                || !revision.TryGetInt64(out var parsedRevision)
                || parsedRevision < 0
                || !value.TryGetProperty("Directory", out var directory)
                || directory.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new InvalidDataException("Incomplete observed generation");
        }
    }

    private static void CheckCacheDirectoryChain(string directory)
    {
        // Walks from the directory up to the root. Every existing ancestor must be a real
        // directory, not a reparse point. Missing ancestors are skipped, while the IOException
        // thrown here and other errors propagate.
        for (var info = new DirectoryInfo(directory); info is not null; info = info.Parent)
        {
            try
            {
                var attributes = File.GetAttributes(info.FullName);
                if ((attributes & FileAttributes.Directory) == 0
                    || (attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("พื้นที่แคชต้องเป็นโฟลเดอร์จริง ไม่ใช่ลิงก์");
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
            }
        }
    }

    /// <summary>
    /// "a/b" is the same as or a child of "A" and "a/b"; it is not a child of "a/bc" or "a/b/c".
    /// </summary>
    private static bool IsSameOrChild(string path, string parent) =>
        path.Equals(parent, StringComparison.OrdinalIgnoreCase) || path.StartsWith(parent + "/", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Zero or negative seconds mean no timestamp.
    /// </summary>
    private static DateTime? RemoteTimestamp(RemoteFile file) =>
        file.ModifiedUnixSeconds <= 0
            ? null : DateTimeOffset.FromUnixTimeSeconds(file.ModifiedUnixSeconds).UtcDateTime;

    /// <summary>
    /// Null or unknown statuses fall back to a generic message about the server being temporarily
    /// unreachable.
    /// </summary>
    private static string StatusText(string? status) => status switch
    {
        "paused" => "หยุดซิงก์ชั่วคราว · งานใหม่เก็บไว้ในเครื่องและจะทำต่ออัตโนมัติ",
        "maintenance" => "หยุดซิงก์ชั่วคราวเพื่อซ่อมระบบ",
        "suspended" => "หยุดซิงก์ชั่วคราวเพื่อปกป้องข้อมูล · งานใหม่เก็บไว้ในเครื่อง",
        "revoked" => "เครื่องนี้ถูกดีดออกจากระบบ",
        "access_denied" => "ไม่มีสิทธิ์เข้าถึงไดรฟ์ รอการตรวจสอบสิทธิ์จากระบบ",
        "server_upgrade_required" => "ต้องอัปเดตเซิร์ฟเวอร์เพื่อใช้ไดรฟ์ออนไลน์แบบประหยัดพื้นที่",
        _ => "Cloud-only ติดต่อเซิร์ฟเวอร์ไม่ได้ชั่วคราว"
    };

    public void Dispose()
    {
        // The exchange makes disposal run once. Cancelling first lets loops and waiters exit.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _cancellation.Cancel();
        // Releases a gate kept by a prepared update and unpauses work, so paused waiters can
        // observe cancellation.
        ResumeAfterUpdate();
        // Each wait is bounded and swallows errors, so disposal continues; the gate and token
        // source are disposed last because the shutdown steps still use them.
        try { _worker?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        try { _backgroundWork.Completion.Wait(TimeSpan.FromSeconds(2)); } catch { }
        try { Task.WhenAll(_pendingOperations.Values).Wait(TimeSpan.FromSeconds(15)); } catch { }
        _api.Dispose();
        _localPreservation?.Dispose();
        _changeInbox?.Dispose();
        _namespaceIndex?.Dispose();
        _operationGate.Dispose();
        _cancellation.Dispose();
    }
}
