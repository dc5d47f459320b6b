/*
 * Keeps a local cloud-only mirror in step with an ordered stream of server changes. At startup a
 * durable namespace index and change inbox are opened and their cursors checked against each
 * other. Each refresh receives change pages into the inbox, applies them to the index, and then
 * turns pending index entries into directories, sparse file placeholders or deletions on disk. If
 * the server reports that its change history has expired, a rebase plan is staged page by page and
 * committed only once every entry is held. Local content that would be overwritten or removed goes
 * first to a preservation store, and the in-memory remote file and directory maps under _stateGate
 * are rebuilt from the index's live entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace CylaVel;

internal sealed partial class CloudOnlyEngine : ISyncActivitySource, IDisposable, DokanNetMirror.IMirrorHooks
    , IUpdateParticipant
{
    /// <summary>
    /// Source of ordered change pages; RefreshOrderedNamespaceCoreAsync passes its FetchAsync to
    /// the inbox, and ReceiveNamespaceRebaseAsync needs it to also be a rebase source.
    /// </summary>
    private readonly IOrderedChangeSource _orderedSource;
    private DurableChangeInbox? _changeInbox;
    private DurableNamespaceIndex? _namespaceIndex;
    private LocalPreservationStore? _localPreservation;
    /// <summary>
    /// When true, InitializeOrderedNamespace requires both namespace.db and changes.json to exist,
    /// and throws rather than starting from empty stores.
    /// </summary>
    private bool _orderedCheckpointExists;
    /// <summary>
    /// Set once a receive loop reaches a page with no more data, or a rebase commits; until then
    /// refresh never materializes entries.
    /// </summary>
    private bool _orderedReady;
    private readonly DeviceCredentials _credentials;
    private readonly IAgentApi _api;
    private readonly TimeSpan _pollInterval;
    private CloudLocalMove? _localMove;
    private volatile bool _moveCheckpointPending;
    private volatile bool _moveRecoveryFault;
    private int _metadataScheduled;
    private readonly string _statePath;
    private readonly string _transferPath;
    private readonly UploadOutbox _uploads;
    private readonly DeleteOutbox _deletions;
    private readonly BackgroundRetryQueue _backgroundWork;
    private Task? _worker;
    private long _lastRevision;
    private long _namespaceMutationEpoch;
    private int _nextOperationId;
    private int _disposed;
    private int _availabilityKnown;
    private int _serverAllowsSync;
    private int _onlineReclaimWorker;
    private readonly TransferPressure? _pressure;
    /// <summary>
    /// 64 * 1024 * 1024 = 67,108,864 bytes.
    /// </summary>
    private const long LargeUploadThreshold = 64L * 1024 * 1024;
    /// <summary>
    /// Raised and lowered around each refresh, so other code can tell that a namespace refresh is
    /// running.
    /// </summary>
    private int _namespaceRefreshInFlight;
    private int _updateOwnsOperationGate;
    private int _reclaimInFlight;
    public string? LocalRecoveryPath => _localPreservation?.RecoveryPath;

    /// <summary>
    /// Builds the API client from the same credentials and fills the remaining constructor
    /// arguments with the default poll interval, true and nulls.
    /// </summary>
    public CloudOnlyEngine(DeviceCredentials credentials)
        : this(credentials, AgentConnection.CreateApi(credentials), DefaultPollInterval, true, null, null, null, null)
    {
    }

    internal LocalPreservationStore.PreservedCopy[] GetLocalRecoveryCopies(int limit = 100)
    {
        // Accepts 1 through 1000; a limit of 0 or 1001 throws before the store is read.
        if (limit is < 1 or > 1000)
            throw new ArgumentOutOfRangeException(nameof(limit));
        // Gives an empty array when no preservation store was opened.
        return _localPreservation?.Copies().Take(limit).ToArray() ?? Array.Empty<LocalPreservationStore.PreservedCopy>();
    }

    private void InitializeOrderedNamespace(string directory)
    {
        var indexDirectory = Path.Combine(directory, "namespace-index");
        var inboxDirectory = Path.Combine(directory, "change-inbox");
        // A checkpoint that exists with either file missing stops startup with an IOException,
        // before any store is created.
        if (_orderedCheckpointExists && (!File.Exists(Path.Combine(indexDirectory, "namespace.db")) || !File.Exists(Path.Combine(inboxDirectory, "changes.json"))))
            throw new IOException("Ordered namespace checkpoint missing; preserving cache and queues");
        try
        {
            _namespaceIndex = new(indexDirectory, _credentials.DeviceId, ServerIdentity);
            _changeInbox = new(inboxDirectory, _credentials.DeviceId, ServerIdentity);
            _localPreservation = new(CachePath, Path.Combine(directory, "preserved-local"), _credentials.DeviceId, ServerIdentity);
            // A negative result means the index is behind the inbox cursor. That is acceptable
            // only when the index already holds a complete staged rebase for that cursor, which is
            // then committed, so both sides meet at the same point.
            var compare = _namespaceIndex.Cursor.CompareTo(_changeInbox.Cursor);
            if (compare < 0
                && _namespaceIndex.HasCompleteRebaseFor(_changeInbox.Cursor, _changeInbox.CompletedThrough))
            {
                _namespaceIndex.CommitRebase(_changeInbox.Cursor, _changeInbox.CompletedThrough);
                compare = 0;
            }
            // An index ahead of the inbox is allowed only while the inbox still holds pending
            // pages that will catch it up; any other mismatch is fatal.
            if (compare < 0 || compare > 0 && !_changeInbox.HasPending)
                throw new InvalidDataException("Namespace index and receive cursor disagree");
            ReloadOrderedNamespaceCache();
        }
        catch
        {
            // Disposes whichever stores were created, in reverse order, and rethrows, so a failed
            // start leaves no store open.
            _localPreservation?.Dispose();
            _changeInbox?.Dispose();
            _namespaceIndex?.Dispose();
            throw;
        }
    }

    private async Task RefreshOrderedNamespaceAsync(long serverRevision, CancellationToken cancellationToken)
    {
        lock (_updateAdmissionGate)
        {
            // Checkpoint and increment happen together under the admission gate, so the in-flight
            // count never rises after an update drain has passed this gate.
            _updateDrain.Checkpoint();
            Interlocked.Increment(ref _namespaceRefreshInFlight);
        }
        try
        {
            await RefreshOrderedNamespaceCoreAsync(serverRevision, cancellationToken);
        }
        finally
        {
            Interlocked.Decrement(ref _namespaceRefreshInFlight);
        }
    }

    private async Task RefreshOrderedNamespaceCoreAsync(long serverRevision, CancellationToken cancellationToken)
    {
        var index = _namespaceIndex!;
        var inbox = _changeInbox!;
        // Same cursor reconciliation as startup, but after committing the cached remote maps are
        // reloaded from the index.
        var compare = index.Cursor.CompareTo(inbox.Cursor);
        if (compare < 0)
        {
            if (!index.HasCompleteRebaseFor(inbox.Cursor, inbox.CompletedThrough))
                throw new InvalidDataException("Namespace rebase handoff is incomplete");
            index.CommitRebase(inbox.Cursor, inbox.CompletedThrough);
            ReloadOrderedNamespaceCache();
        }
        else if (compare > 0 && !inbox.HasPending)
            throw new InvalidDataException("Namespace index and receive cursor disagree");

        // A same-cursor no-op does not prove that completion reached storage.
        // Re-run the receive path unless this engine has already observed that
        // exact completed boundary in the current epoch.
        var alreadyCurrent = _orderedReady && !inbox.HasPending && inbox.Through is null && serverRevision <= index.CompletedThrough
            && Interlocked.Read(ref _lastRevision) != 0;
        // At most 4 fetches per call, each limited to 15 seconds and up to 100 changes, so one
        // refresh reads at most 400 changes; the rest wait for the next call.
        for (var fetchCount = 0; !alreadyCurrent && fetchCount < 4; fetchCount++)
        {
            _updateDrain.Checkpoint();
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            ChangePage page;
            try
            {
                // Only the fetch uses the 15-second deadline; applying pages below uses the
                // caller's token alone.
                page = await inbox.ReceiveAsync(_orderedSource.FetchAsync, 100, deadline.Token);
            }
            catch (ChangeHistoryExpiredException expired)
            {
                // A stale cursor is treated as a cache miss under the admission
                // gate. The server plan moves every byte through the same pages
                // and remains unapplied until the complete image is durable.
                if (!await ReceiveNamespaceRebaseAsync(expired.Plan, deadline.Token))
                    return;
                // A committed rebase uses up one of the 4 iterations, and fetching then resumes
                // from the reset inbox cursor.
                _orderedReady = true;
                continue;
            }
            // Moves received pages from the inbox into the index, at most 100 changes per Apply
            // call.
            await inbox.ApplyPendingAsync(
                (received, token) =>
                {
                    token.ThrowIfCancellationRequested();
                    return Task.FromResult(index.Apply(received, 100));
                },
                cancellationToken);
            if (!page.More)
            {
                _orderedReady = true;
                break;
            }
        }
        // Materializes only when caught up and the inbox holds no partially received range
        // (Through is null).
        if (!_orderedReady || inbox.Through is not null)
            return;
        var candidates = index.Pending(100);
        var applied = new System.Collections.Generic.List<(OrderedChange Change, string? Activity)>();
        // Takes the operation gate, which the finally block releases after materialization.
        await WaitForBackgroundOperationAsync(cancellationToken);
        try
        {
            // Persist an already-committed move before accepting more or
            // deleting older queue journals. Startup can retry safely, while
            // fresh namespace entries are deliberately left pending.
            EnsureLocalMoveCheckpoint();
            var materializeStopwatch = Stopwatch.StartNew();
            var materializedThisCycle = 0;
            foreach (var entry in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (_updateDrain.Requested)
                    break;
                // The first entry is always attempted; later ones stop once 50 ms have passed. For
                // example, if the first entry takes 60 ms, the loop ends before the second.
                if (materializedThisCycle++ > 0 && materializeStopwatch.Elapsed >= TimeSpan.FromMilliseconds(50))
                    break;
                try
                {
                    // False means local work touches this path, so the entry stays pending in the
                    // index for a later cycle.
                    if (!ApplyIndexedEntry(entry, out var activityKind))
                    {
                        index.Defer(entry);
                        continue;
                    }
                    applied.Add((entry, activityKind));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // Windows can hold a short-lived share lock after an
                    // application closes a file. Leave the durable entry
                    // pending and retry on a later receive cycle.
                    index.Defer(entry);
                    // The queue shows the entry as waiting, as a delete when it is a tombstone and
                    // as a receive otherwise.
                    UpdateQueue(entry.Path, entry.Type == "tombstone" ? "receive-delete" : "receive", SyncQueuePhase.Waiting, true);
                }
            }
            if (applied.Count > 0)
            {
                // Local state is saved before the index marks these entries materialized, so an
                // entry is never marked done while its local state is unsaved.
                SaveState();
                index.Materialized(applied.Select(item => item.Change).ToArray());
                foreach (var activity in applied)
                    if (activity.Activity is not null)
                        UpdateQueue(activity.Change.Path, activity.Activity, SyncQueuePhase.Uploaded, true);
            }
            // Recorded even when nothing was applied; a nonzero value is one of the conditions
            // that lets the next refresh skip fetching.
            Interlocked.Exchange(ref _lastRevision, index.CompletedThrough);
        }
        finally
        {
            _operationGate.Release();
        }
        // Change notifications and reclaim scheduling run after the operation gate is released.
        foreach (var activity in applied)
        {
            NotifyEntryChanged(activity.Change.Path);
            if (OnlineOnly && activity.Change.Type == "file")
                ScheduleOnlineReclaim(activity.Change.Path);
        }
    }

    /// <summary>
    /// Returns false when the plan is not fully staged within 4 pages of 100 entries; the caller
    /// then returns, and a later refresh hits the expired history again and resumes.
    /// </summary>
    private async Task<bool> ReceiveNamespaceRebaseAsync(NamespaceRebasePlan plan, CancellationToken cancellationToken)
    {
        if (_orderedSource is not IOrderedNamespaceRebaseSource source)
            throw new InvalidDataException("Server requires namespace rebase but this connection cannot receive it");
        var index = _namespaceIndex!;
        var inbox = _changeInbox!;
        // PrepareRebase returns the next entry offset still needed, so staging resumes where an
        // earlier attempt stopped.
        var next = index.PrepareRebase(plan);
        for (var pageNumber = 0; next < plan.EntryCount && pageNumber < 4; pageNumber++)
        {
            _updateDrain.Checkpoint();
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            var page = await source.FetchRebaseAsync(plan.Id, next, 100, deadline.Token);
            next = index.StageRebasePage(page, 100);
        }
        if (next < plan.EntryCount)
            return false;
        _updateDrain.Checkpoint();
        // The inbox is reset before the index commits. An index left behind the inbox at this
        // point is the case that startup and refresh reconcile by committing the staged rebase.
        inbox.ResetAfterRebase(plan);
        index.CommitRebase(inbox.Cursor, inbox.CompletedThrough);
        ReloadOrderedNamespaceCache();
        return true;
    }

    /// <summary>
    /// Builds the new maps without holding the lock, then swaps them in under _stateGate. Keys
    /// compare without case, so "A.txt" and "a.txt" land in one slot and the later entry wins.
    /// </summary>
    private void ReloadOrderedNamespaceCache()
    {
        var files = new Dictionary<string, RemoteFile>(StringComparer.OrdinalIgnoreCase);
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in _namespaceIndex!.LiveEntries())
            if (entry.Type == "file")
                files[entry.Path] = JsonSerializer.Deserialize<RemoteFile>(entry.Entry) ?? throw new InvalidDataException("Namespace file entry missing");
            else if (entry.Type == "directory")
                directories.Add(entry.Path);
            else
                throw new InvalidDataException("Live namespace contains a tombstone");
        lock (_stateGate)
        {
            _remoteFiles.Clear();
            foreach (var item in files)
                _remoteFiles[item.Key] = item.Value;
            _remoteDirectories.Clear();
            foreach (var path in directories)
                _remoteDirectories.Add(path);
        }
    }

    // Apply one indexed entry under the normal operation lock. Caller has
    // transferred operation ownership; all local mutation still uses atomic
    // local/remote checks below. Never apply missing content: materialisation
    // downloads through ops/file while the index retains the retry position.
    private bool ApplyIndexedEntry(OrderedChange entry, out string? activityKind)
    {
        // Returns false to defer the entry. Returns true to count it as done, even when it is
        // skipped because newer state already exists.
        activityKind = null;
        var relative = entry.Path;
        // Any network operation, metadata path or pending delete on this exact path defers the
        // entry.
        if (HasNetworkOperation(relative) || IsMetadataPath(relative) || IsPendingDelete(relative))
            return false;
        // Conflicts are checked in both directions, so a pending upload of "a/b.txt" defers an
        // entry for "a", and the reverse also holds.
        if (_uploads.PendingPaths.Any(path => IsSameOrChild(path, relative) || IsSameOrChild(relative, path))
            || _deletions.Pending.Any(item => IsSameOrChild(relative, item.Path) || IsSameOrChild(item.Path, relative)))
            return false;
        lock (_stateGate)
        {
            if (_dirty.Any(path => IsSameOrChild(path, relative) || IsSameOrChild(relative, path))
                || _openHandles.Keys.Any(path => IsSameOrChild(path, relative) || IsSameOrChild(relative, path))
                || _metadata.Any(item => IsSameOrChild(item.Path, relative) || IsSameOrChild(relative, item.Path)
                    || (!string.IsNullOrEmpty(item.OldPath) && (IsSameOrChild(item.OldPath!, relative) || IsSameOrChild(relative, item.OldPath!))))
                || _pendingDeletes.Concat(_cacheCleanup)
                    .Any(path => IsSameOrChild(path, relative) || IsSameOrChild(relative, path)))
                return false;
            // Never let an older snapshot replace a newer local observation.
            if (_remoteFiles.TryGetValue(relative, out var known) && known.Revision > entry.Revision)
                return true;
            // Also skips an entry when an older revision would replace a newer revision observed
            // locally.
            if (_observed.TryGetValue(relative, out var observed) && observed.Revision > entry.Revision)
                return true;
        }
        var full = FullPath(relative);
        if (entry.Type == "directory")
        {
            // Records whether this exact directory revision was already observed, so no activity
            // is reported for a repeat.
            bool same;
            lock (_stateGate)
                same = _observed.TryGetValue(relative, out var observed)
                    && observed.Directory && observed.Revision == entry.Revision;
            // A file occupying a directory path is preserved or deleted before the directory is
            // created.
            if (File.Exists(full))
            {
                // A diagnostic/unsupported OS object may already occupy the
                // cloud path. Never permit result differences to delete it.
                if (NeedsLocalPreservation(relative, full))
                    PreserveIndexedLocalCopy(relative, entry.Revision, "remote-replace");
                else
                    File.Delete(full);
            }
            Directory.CreateDirectory(full);
            lock (_stateGate)
            {
                _remoteFiles.Remove(relative);
                _remoteDirectories.Add(relative);
                _observed[relative] = new CloudObservedEntry(entry.Revision, true);
            }
            // A new or changed directory is reported as a folder receive; a repeat of the same
            // revision reports nothing.
            if (!same)
                activityKind = "receive-folder";
            return true;
        }
        if (entry.Type == "file")
        {
            var remote = JsonSerializer.Deserialize<RemoteFile>(entry.Entry)!;
            bool same;
            bool existedBefore;
            lock (_stateGate)
            {
                // A file entry counts as unchanged only when revision, size and SHA-256 all match
                // the cached entry; the hash is compared without case.
                same = _remoteFiles.TryGetValue(relative, out var current)
                    && current.Revision == remote.Revision && current.Size == remote.Size
                    && string.Equals(current.Sha256, remote.Sha256, StringComparison.OrdinalIgnoreCase);
                // Read before the maps are updated, so the activity can tell a create from an
                // update.
                existedBefore = _remoteFiles.ContainsKey(relative) || _remoteDirectories.Contains(relative) || _observed.ContainsKey(relative);
            }
            // Files and directories are distinct provider entry types. A
            // remote entry mode cannot repair a damaged local type; preserve
            // the conflicting local object before replacing the placeholder.
            if (Directory.Exists(full))
            {
                // A non-empty directory is handed to preservation; an empty one is deleted without
                // recursion.
                if (Directory.EnumerateFileSystemEntries(full).Any())
                    PreserveIndexedLocalCopy(relative, entry.Revision, "remote-replace");
                else
                    Directory.Delete(full, false);
            }
            lock (_stateGate)
            {
                _remoteDirectories.Remove(relative);
                _remoteFiles[relative] = remote;
                // Already observed at this revision with a cached file of matching size: the
                // placeholder is kept and no activity is reported.
                if (_observed.TryGetValue(relative, out var localObserved)
                    && !localObserved.Directory && localObserved.Revision == remote.Revision
                    && CacheEntryMatchesSize(full, remote.Size))
                    return true;
            }
            // Real local bytes are preserved before the placeholder replaces them.
            if (File.Exists(full) && NeedsLocalPreservation(relative, full))
                PreserveIndexedLocalCopy(relative, entry.Revision, "remote-replace");
            lock (_stateGate)
            {
                // The placeholder holds no content, so materialized and base-revision tracking for
                // the path are cleared.
                _materialized.Remove(relative);
                _baseRevisions.Remove(relative);
            }
            // Creates a sparse placeholder of the remote size and timestamp, which hydration later
            // fills in.
            SparsePlaceholder.Create(full, remote.Size, RemoteTimestamp(remote), _transferPath);
            lock (_stateGate)
                _observed[relative] = new CloudObservedEntry(remote.Revision, false);
            if (!same)
                activityKind = existedBefore ? "receive-update" : "receive-create";
            return true;
        }
        // A tombstone reaches here; its is_directory flag picks between file and directory
        // removal.
        var directory = entry.Entry.GetProperty("is_directory").GetBoolean();
        if (_deletions.Pending.Any(item => IsSameOrChild(relative, item.Path) || IsSameOrChild(item.Path, relative)))
            return false;
        if (directory)
        {
            // A directory tombstone is ignored while the index still has live entries beneath it,
            // or while any descendant has a newer revision.
            if (_namespaceIndex?.HasLiveDescendant(relative) == true)
                return true;
            lock (_stateGate)
                if (_remoteFiles.Any(item => IsSameOrChild(item.Key, relative) && item.Value.Revision > entry.Revision)
                    || _observed.Any(item => IsSameOrChild(item.Key, relative) && item.Value.Revision > entry.Revision))
                    return true;
        }
        // Read before the local files and cached entries are removed, so the delete activity
        // reflects work that existed.
        var hadActivity = HasTombstoneWork(relative, directory);
        // && binds tighter than ||, so content is preserved for a non-empty directory, or for a
        // file whose bytes need keeping.
        if (Directory.Exists(full) && Directory.EnumerateFileSystemEntries(full).Any()
            || File.Exists(full) && NeedsLocalPreservation(relative, full))
            PreserveIndexedLocalCopy(relative, entry.Revision, "remote-delete");
        else if (File.Exists(full))
            File.Delete(full);
        else if (Directory.Exists(full))
            Directory.Delete(full, false);
        lock (_stateGate)
            RemoveRemoteEntries(relative, directory);
        if (hadActivity)
            activityKind = "receive-delete";
        return true;
    }

    /// <summary>
    /// An example that gives false, so the file may be deleted: online-only mode, the path not
    /// materialized, and the file still sparse. Anything else is preserved.
    /// </summary>
    private bool NeedsLocalPreservation(string relative, string full)
    {
        lock (_stateGate)
            return !OnlineOnly || _materialized.Contains(relative)
                || (CacheSparseWriter.Attributes(full) & FileAttributes.SparseFile) == 0;
    }

    private void PreserveIndexedLocalCopy(string relative, long revision, string reason)
    {
        // Copies the local content away before the tracking below is cleared.
        _localPreservation!.Preserve(relative, revision, reason);
        lock (_stateGate)
        {
            // Clears materialized, unverified and base-revision tracking for the path and every
            // descendant.
            _materialized.RemoveWhere(path => IsSameOrChild(path, relative));
            _unverifiedOnlineCache.RemoveWhere(path => IsSameOrChild(path, relative));
            foreach (var stale in _baseRevisions.Keys.Where(path => IsSameOrChild(path, relative)).ToArray())
                _baseRevisions.Remove(stale);
        }
    }

    /// <summary>
    /// Hydration may replace local content only after it is preserved, and only when no edit,
    /// metadata change, delete or upload is pending for the path.
    /// </summary>
    private void PreserveBeforeHydration(string relative, long revision)
    {
        if (_localPreservation is null || IsDirtyOrOpen(relative) || IsMetadataPath(relative)
            || IsPendingDelete(relative) || _uploads.Find(relative) is not null)
        {
            // Hydration may only overwrite a remote-verified view-only cache.
            // Reject rather than overwriting an edit whose bytes were not uniquely routed.
            lock (_stateGate) _unverifiedOnlineCache.Add(relative);
            // The path stays marked unverified, and the IOException makes the hydration attempt
            // fail without writing.
            throw new IOException("สำเนาเดิมในเครื่องยังมีงานค้าง เก็บไว้ก่อนโดยไม่เขียนทับ");
        }
        PreserveIndexedLocalCopy(relative, revision, "edit-hydration");
    }

    internal Func<string, long, CancellationToken, Task>? LocalPreservationCopyCheckpoint { get; set; }
}
