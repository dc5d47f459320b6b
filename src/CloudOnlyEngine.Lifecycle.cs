using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using DokanNetMirror;

namespace CylaVel;

internal sealed partial class CloudOnlyEngine : ISyncActivitySource, IDisposable, IMirrorHooks, IUpdateParticipant
{
    private readonly object _stateGate = new(), _persistenceGate = new(), _queueGate = new(), _availabilityGate = new(), _updateAdmissionGate = new();
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    private readonly CancellationTokenSource _cancellation = new();
    private readonly Dictionary<string, RemoteFile> _remoteFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _remoteDirectories = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _dirty = new(StringComparer.OrdinalIgnoreCase), _materialized = new(StringComparer.OrdinalIgnoreCase),
        _pendingDeletes = new(StringComparer.OrdinalIgnoreCase), _cacheCleanup = new(StringComparer.OrdinalIgnoreCase),
        _unverifiedOnlineCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _baseRevisions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _openHandles = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, CloudObservedEntry> _observed = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, CloudDeleteView> _deleteViews = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<MetadataMutation> _metadata = [];
    private MetadataMutation[] _activityMetadata = [];
    private (string Location, string Kind)[] _metadataActivityPaths = [];
    private HashSet<string> _metadataActivityScopes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SyncQueueSnapshot> _queue = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TaskCompletionSource> _networkOperations = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _nativeDeleteSignals = new(StringComparer.OrdinalIgnoreCase),
        _scheduledDeletes = new(StringComparer.OrdinalIgnoreCase), _scheduledUploads = new(StringComparer.OrdinalIgnoreCase),
        _scheduledRemotePreservations = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, DateTime> _onlineReclaims = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<int, Task> _pendingOperations = new();
    private TaskCompletionSource<bool> _resumeSignal = NewResumeSignal();
    private readonly TransferAdmission _transfers;
    private readonly UpdateDrain _updateDrain = new();
    private HttpClient? _http;

    public event Action<string, bool>? StatusChanged;
    public event Action<long, long>? CapacityChanged;
    public event Action? QueueSnapshotChanged;
    public event Action<string>? StorageModeChanged;

    /// <summary>
    /// The engine's folder for one device: cache-state.json, transfer/ and the mounted content/.
    /// </summary>
    internal static string DefaultStateRoot => Path.Combine(SecretStore.DirectoryPath, "CloudOnly");

    public string CachePath { get; }

    private CloudOnlyEngine(DeviceCredentials credentials, IAgentApi api, TimeSpan pollInterval, bool onlineOnly,
        ITransferResourceProbe? resourceProbe, string? stateRoot, IOrderedChangeSource? orderedSource, TransferAdmission? transfers)
    {
        _credentials = credentials;
        _api = api;
        _pollInterval = pollInterval;
        OnlineOnly = onlineOnly;
        _orderedSource = (orderedSource ?? api as IOrderedChangeSource)!;
        var directory = Path.Combine(Path.GetFullPath(stateRoot ?? DefaultStateRoot), credentials.DeviceId);
        CachePath = Path.Combine(directory, "content");
        _statePath = Path.Combine(directory, "cache-state.json");
        _transferPath = Path.Combine(directory, "transfer");
        _transfers = transfers ?? new TransferAdmission();
        _pressure = resourceProbe is null ? null : new TransferPressure(_transfers, resourceProbe);
        try
        {
            LocalPreservationStore.CheckOwnedPath(directory);
            LoadState();
            Directory.CreateDirectory(CachePath);
            _uploads = new UploadOutbox(Path.Combine(_transferPath, "uploads"));
            _deletions = new DeleteOutbox(Path.Combine(_transferPath, "deletions.json"), credentials);
            if (_orderedSource is not null) InitializeOrderedNamespace(directory);
            else _localPreservation = new(CachePath, Path.Combine(directory, "preserved-local"), credentials.DeviceId, ServerIdentity);
            SaveState();
        }
        catch
        {
            _localPreservation?.Dispose();
            _changeInbox?.Dispose();
            _namespaceIndex?.Dispose();
            throw;
        }
        _backgroundWork = new BackgroundRetryQueue(4, _cancellation.Token);
    }

    /// <summary>
    /// A test or another host may supply its own transport and state folder.
    /// </summary>
    internal static CloudOnlyEngine Create(DeviceCredentials credentials, IAgentApi api, string stateRoot, TimeSpan pollInterval) =>
        new(credentials, api, pollInterval, true, null, stateRoot, null, null);

    public bool IsSyncPaused => Volatile.Read(ref _availabilityKnown) != 0 && Volatile.Read(ref _serverAllowsSync) == 0;

    /// <summary>
    /// Nothing is waiting to reach the server and nothing is open or in flight, so another engine
    /// can take over the drive. The gate may be held by the switch's own drain, after which the
    /// window checks this again.
    /// </summary>
    public bool CanSwitchStorageMode
    {
        get
        {
            lock (_stateGate)
                return Volatile.Read(ref _disposed) == 0 && _dirty.Count == 0 && _pendingDeletes.Count == 0 && _cacheCleanup.Count == 0
                    && _metadata.Count == 0 && _openHandles.Count == 0 && _networkOperations.Count == 0 && _localMove is null
                    && _uploads.PendingPaths.Count == 0 && _deletions.Pending.Length == 0
                    && (_operationGate.CurrentCount == 1 || Volatile.Read(ref _updateOwnsOperationGate) == 1);
        }
    }

    /// <summary>
    /// Drains the engine as for an update and keeps it held; a refusal resumes it.
    /// </summary>
    public async Task<bool> PrepareForStorageModeSwitchAsync(CancellationToken cancellationToken)
    {
        if (!CanSwitchStorageMode) return false;
        RequestUpdatePause();
        if (CanSwitchStorageMode && await PrepareUpdateAsync(cancellationToken)) return true;
        ResumeAfterUpdate();
        return false;
    }

    public void Start() => _worker ??= Task.Run(RunSyncLoopAsync);

    /// <summary>
    /// Files are prepared with the operation gate held: a cloud file opened with its content is
    /// downloaded into the cache first.
    /// </summary>
    public void PrepareFile(string relativePath, string cachePath, bool preserveExistingContent)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        WaitForLocalPaths(Normalize(relativePath));
        try
        {
            EnsureLocalMoveCheckpoint();
            PrepareFileLocked(relativePath, cachePath, preserveExistingContent);
        }
        finally { _operationGate.Release(); }
    }

    public FileStream OpenFile(string relativePath, string cachePath, bool preserveExistingContent,
        bool created, bool writable, Func<FileStream> open)
    {
        PrepareFile(relativePath, cachePath, preserveExistingContent);
        var stream = open();
        try { FileOpened(relativePath, cachePath, created, writable); return stream; }
        catch { stream.Dispose(); FileClosed(relativePath, cachePath); throw; }
    }

    public void PerformDirectoryCreate(string relativePath, string cachePath, Action create)
    { create(); DirectoryCreated(relativePath, cachePath); }

    /// <summary>
    /// Removes the cache entry and records the deletion; whatever the server knows under the path
    /// is deleted there by the delete worker, and local-only work under it ends here.
    /// </summary>
    public void PerformDelete(string relativePath, bool isDirectory, Action deleteCache)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var relative = Normalize(relativePath);
        ValidateCacheRelative(relative);
        if (!isDirectory && SyncPathRules.IsOfficeOwnerFile(relative)) { deleteCache(); return; }
        bool remote;
        WaitForLocalPaths(relative);
        try
        {
            lock (_persistenceGate)
                lock (_stateGate)
                {
                    EnsureLocalMoveCheckpoint();
                    deleteCache();
                    remote = _remoteFiles.Keys.Any(path => IsSameOrChild(path, relative))
                        || _remoteDirectories.Any(path => IsSameOrChild(path, relative))
                        || _observed.Keys.Any(path => IsSameOrChild(path, relative))
                        || _uploads.PendingPaths.Any(path => IsSameOrChild(path, relative))
                        || _metadata.Any(item => IsSameOrChild(item.Path, relative));
                    _dirty.RemoveWhere(path => IsSameOrChild(path, relative));
                    _materialized.RemoveWhere(path => IsSameOrChild(path, relative));
                    foreach (var path in _baseRevisions.Keys.Where(path => IsSameOrChild(path, relative)).ToArray())
                        _baseRevisions.Remove(path);
                    if (remote) CaptureDeletion(relative);
                    SaveState();
                }
        }
        finally { _operationGate.Release(); }
        lock (_queueGate)
            foreach (var key in _queue.Keys.Where(path => IsSameOrChild(path, relative)).ToArray())
                _queue.Remove(key);
        if (remote)
        {
            UpdateQueue(relative, "delete", SyncQueuePhase.Queued);
            QueueDeleteOperation(relative);
        }
        else QueueSnapshotChanged?.Invoke();
        NotifyEntryChanged(relative);
    }

    private void SaveState()
    {
        lock (_persistenceGate)
        {
            CloudOnlyCacheState state;
            lock (_stateGate)
                state = new CloudOnlyCacheState
                {
                    SchemaVersion = _orderedSource is null ? 4 : 5,
                    DeviceId = _credentials.DeviceId,
                    DriveId = _credentials.DriveId,
                    Server = ServerIdentity,
                    Dirty = [.. _dirty],
                    PendingDeletes = [.. _pendingDeletes],
                    CacheCleanup = [.. _cacheCleanup],
                    BaseRevisions = new(_baseRevisions, StringComparer.OrdinalIgnoreCase),
                    LocalMove = _localMove,
                    Metadata = [.. _metadata],
                    Observed = new(_observed, StringComparer.OrdinalIgnoreCase),
                    DeleteViews = new(_deleteViews, StringComparer.OrdinalIgnoreCase)
                };
            SecretStore.WriteAtomic(_statePath, JsonSerializer.SerializeToUtf8Bytes(state));
        }
    }

    /// <summary>
    /// One pass of the loop, entered with the operation gate held, which it gives up for its
    /// network calls and takes back before returning: the heartbeat (availability, capacity,
    /// storage mode, updates), the server's namespace, and the work left from earlier passes or
    /// runs. Returns 0 when idle.
    /// </summary>
    private async Task<int> IterateAsync()
    {
        var token = _cancellation.Token;
        _operationGate.Release();
        try
        {
            HeartbeatResponse heartbeat;
            try { heartbeat = await _api.HeartbeatAsync(token); }
            catch (Exception exception) when (IsDevicePaused(exception))
            {
                SetServerAvailability(false, DevicePauseStatus(exception));
                return 0;
            }
            UpdateHeartbeat?.Invoke(heartbeat);
            if (!heartbeat.Ok || heartbeat.Status != "active")
            {
                SetServerAvailability(false, heartbeat.Status ?? "paused");
                return 0;
            }
            if (heartbeat.QuotaBytes > 0) CapacityChanged?.Invoke(heartbeat.QuotaBytes, heartbeat.UsedBytes);
            if (StorageModes.Normalize(heartbeat.StorageMode) != StorageModes.CloudOnly)
            {
                // The switch waits for the cache left by completed deletes.
                await RetryPendingDeleteCacheCleanupAsync(token);
                StorageModeChanged?.Invoke(StorageModes.Normalize(heartbeat.StorageMode));
                return 0;
            }
            if (OnlineOnly && heartbeat.OnlineReadProtocol != 1)
            {
                SetServerAvailability(false, "server_upgrade_required");
                return 0;
            }
            SetServerAvailability(true, "active");
            string[] remoteDeletes;
            if (_orderedSource is not null)
            {
                await RefreshOrderedNamespaceAsync(heartbeat.Revision, token);
                remoteDeletes = _namespaceIndex!.Pending(100).Where(entry => entry.Type == "tombstone").Select(entry => entry.Path).ToArray();
            }
            else remoteDeletes = await RefreshManifestAsync(heartbeat.Revision, token);
            // A remote delete over local edits waits until the edits are kept as conflict copies.
            foreach (var path in remoteDeletes)
                if (HasDirtyDescendant(path)) QueueRemoteDeletePreservation(path);
            foreach (var path in DirtySnapshot())
                if (!IsOpen(path)) QueueUploadOperation(path, token);
            foreach (var path in PendingDeleteSnapshot()) QueueDeleteOperation(path);
            bool metadata;
            lock (_stateGate) metadata = _metadata.Count != 0;
            if (metadata) QueueMetadataReplay();
            await RetryPendingDeleteCacheCleanupAsync(token);
            return _backgroundWork.WaitingCount != 0 || (_namespaceIndex?.HasPending ?? false) ? 1 : 0;
        }
        catch (UpdateDrainRequestedException) { return 0; }
        finally { await _operationGate.WaitAsync(CancellationToken.None); }
    }

    /// <summary>
    /// The legacy plane has no change feed: its manifest is compared with what the engine knows,
    /// and the differences are applied as the ordered feed's entries would be. Returns the paths
    /// the server no longer has.
    /// </summary>
    private async Task<string[]> RefreshManifestAsync(long serverRevision, CancellationToken cancellationToken)
    {
        if (serverRevision == Interlocked.Read(ref _lastRevision) && serverRevision != 0) return [];
        var manifest = await _api.ManifestAsync(0, cancellationToken);
        var present = new HashSet<string>(manifest.Files.Select(file => file.Path).Concat(manifest.Directories.Select(directory => directory.Path)), StringComparer.OrdinalIgnoreCase);
        var changes = manifest.Directories.OrderBy(directory => directory.Path.Length)
            .Select(directory => new OrderedChange(0, directory.Revision, "directory", JsonSerializer.SerializeToElement(directory)))
            .Concat(manifest.Files.Select(file => new OrderedChange(0, file.Revision, "file", JsonSerializer.SerializeToElement(file))))
            .ToList();
        string[] gone;
        lock (_stateGate)
            gone = _remoteFiles.Keys.Select(path => (Path: path, Directory: false))
                .Concat(_remoteDirectories.Select(path => (Path: path, Directory: true)))
                // What the cache took from the server in an earlier run counts too.
                .Concat(_observed.Select(item => (Path: item.Key, item.Value.Directory)))
                .Where(entry => !present.Contains(entry.Path)).Distinct()
                .OrderByDescending(entry => entry.Path.Length)
                .Select(entry => entry.Path + (entry.Directory ? "/" : "")).ToArray();
        changes.AddRange(gone.Select(path => new OrderedChange(0, manifest.Revision, "tombstone",
            JsonSerializer.SerializeToElement(new { path = path.TrimEnd('/'), revision = manifest.Revision, is_directory = path.EndsWith("/") }))));
        var applied = new List<(OrderedChange Change, string? Activity)>();
        var complete = true;
        await WaitForBackgroundOperationAsync(cancellationToken);
        try
        {
            EnsureLocalMoveCheckpoint();
            foreach (var change in changes)
            {
                try
                {
                    if (ApplyIndexedEntry(change, out var activity)) applied.Add((change, activity));
                    else complete = false;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { complete = false; }
            }
            SaveState();
            // The revision is kept only once every difference is applied; otherwise the next
            // pass compares again.
            Interlocked.Exchange(ref _lastRevision, complete ? manifest.Revision : 0);
        }
        finally { _operationGate.Release(); }
        foreach (var (change, activity) in applied)
        {
            if (activity is not null) UpdateQueue(change.Path, activity, SyncQueuePhase.Done, true);
            NotifyEntryChanged(change.Path);
        }
        return gone.Select(path => path.TrimEnd('/')).ToArray();
    }

    private byte[] ReadOnlineRange(RemoteFile file, long offset, int count) =>
        _api.ReadRangeAsync(file, offset, count, _cancellation.Token).GetAwaiter().GetResult();

    /// <summary>
    /// The download client for api/files/download: this device's origin and bearer token, no
    /// redirects.
    /// </summary>
    private HttpClient Http()
    {
        lock (_stateGate)
        {
            if (_http is not null) return _http;
            _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            {
                BaseAddress = new Uri(ServerIdentity + "/"),
                Timeout = TimeSpan.FromMinutes(10)
            };
            _http.DefaultRequestHeaders.Authorization = new("Bearer", _credentials.Token);
            _http.DefaultRequestHeaders.UserAgent.ParseAdd($"CylaVel/{AppConfig.Version}");
            return _http;
        }
    }

    /// <summary>
    /// The reason a paused device is given, as the status text the tray shows.
    /// </summary>
    internal static string ReadPauseReason(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.String)
                return StatusText(status.GetString());
        }
        catch (JsonException) { }
        return StatusText("paused");
    }

    /// <summary>
    /// The engine keeps no file handle of its own between operations; the handles of open files
    /// belong to the drive and are closed by it, so there is nothing to release here.
    /// </summary>
    private void ReleaseAllFileLocks() { }

    private void PublishBackgroundError(Exception exception)
    {
        Trace.WriteLine("Cloud-only background work failed: " + exception);
        StatusChanged?.Invoke("งานบางรายการไม่สำเร็จ · จะลองใหม่อัตโนมัติ", false);
    }

    /// <summary>
    /// The work this client does itself; what only comes in from the server is not its activity.
    /// </summary>
    private static bool IsClientOperationKind(string kind) =>
        kind is "upload" or "create" or "update" or "mkdir" or "move" or "delete" or "download" or "preserved";
}
