using System.Diagnostics;
using System.Security.Cryptography;

namespace CylaVel;

/// <summary>
/// The two-way sync folder (storage mode "sync"): each pass compares the folder, the state last
/// agreed with the server and the server's namespace, and moves what changed on either side.
/// New folders, renames and deletes go out through their durable outboxes, so a crash resends
/// them under the same operation instead of losing or repeating them.
/// </summary>
internal sealed class SyncEngine : ISyncActivitySource
{
    /// <summary>
    /// Scan skips any relative path that starts with this prefix, compared case-insensitively.
    /// </summary>
    private const string WorkFolder = ".veltemex-work";
    private readonly DeviceCredentials _credentials;
    private readonly IAgentApi _api;
    private readonly HttpClient? _legacyControl;
    private readonly string _root;
    private readonly SyncRootGuard _guard;
    private readonly SyncRenameQueue _renames;
    private readonly SyncMoveOutbox _moves;
    private readonly DirectoryCreateOutbox _directories;
    private readonly DeleteOutbox _deletions;
    private readonly SyncRenameActivity _renameActivity = new();
    private readonly Func<SyncState> _loadState;
    private readonly Action<SyncState> _saveState;
    private readonly object _gate = new();
    /// <summary>
    /// One entry per relative path; the latest Track call replaces the previous one.
    /// </summary>
    private readonly Dictionary<string, SyncQueueSnapshot> _queue = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource _stop = new();
    private SyncState _state;
    private Task? _worker;
    /// <summary>
    /// This is 1 while a pass runs, and CanSwitchStorageMode reads it.
    /// </summary>
    private int _passing;
    private int _paused;

    public event Action<string, bool>? StatusChanged;
    public event Action<long, long>? CapacityChanged;
    public event Action? QueueSnapshotChanged;
    public event Action<string>? StorageModeChanged;

    public SyncEngine(DeviceCredentials credentials)
        : this(credentials, AgentConnection.CreateApi(credentials), Path.Combine(SecretStore.DirectoryPath, "sync", credentials.DeviceId),
            SecretStore.LoadState, SecretStore.SaveState)
    {
    }

    internal SyncEngine(DeviceCredentials credentials, IAgentApi api, string journalDirectory, Func<SyncState> loadState, Action<SyncState> saveState)
    {
        _credentials = credentials;
        _api = api;
        _loadState = loadState;
        _saveState = saveState;
        // Scan cuts each full name at _root.Length + 1, so the root must not end in a separator.
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(credentials.SyncPath));
        _state = loadState();
        // A folder that belongs to another device, drive or server is refused before anything
        // in it is touched.
        _guard = new SyncRootGuard(credentials, _state, saveState);
        // Created before the journals open their files in it.
        Directory.CreateDirectory(journalDirectory);
        _renames = new SyncRenameQueue(Path.Combine(journalDirectory, "renames.json"));
        _moves = new SyncMoveOutbox(Path.Combine(journalDirectory, "move.json"));
        _directories = new DirectoryCreateOutbox(Path.Combine(journalDirectory, "directories.json"));
        _deletions = new DeleteOutbox(Path.Combine(journalDirectory, "deletions.json"), credentials);
        // Only the non-Postgres plane gets this client. DownloadAsync uses it to re-read the file
        // before each download. Redirects are not followed.
        if (!AgentConnection.IsPostgres(credentials))
        {
            _legacyControl = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
            _legacyControl.DefaultRequestHeaders.Authorization = new("Bearer", credentials.Token);
        }
    }

    public bool IsSyncPaused => Volatile.Read(ref _paused) != 0;

    /// <summary>
    /// True once the worker has ended (or never started).
    /// </summary>
    public bool WorkerStopped => _worker is null || _worker.IsCompleted;

    /// <summary>
    /// No rename, move, folder or delete is waiting to reach the server and no pass is running.
    /// </summary>
    public bool CanSwitchStorageMode =>
        Volatile.Read(ref _passing) == 0 && _renames.Pending is null && _moves.Pending is null
        && _directories.Pending.Length == 0 && _deletions.Pending.Length == 0;

    /// <summary>
    /// Stops the worker after its current pass; the switch may go ahead when nothing is pending,
    /// otherwise the worker starts again.
    /// </summary>
    public async Task<bool> PrepareForStorageModeSwitchAsync(CancellationToken cancellationToken)
    {
        // Taken before cancelling, so the wait covers the worker that is running now.
        var worker = _worker;
        _stop.Cancel();
        // The worker's fault or cancellation is swallowed, and so is a cancelled wait. The pending
        // state is checked either way.
        if (worker is not null) await worker.WaitAsync(cancellationToken).ContinueWith(_ => { }, TaskScheduler.Default);
        if (CanSwitchStorageMode) return true;
        // The old source is cancelled, so a restarted loop would exit at once without a fresh one.
        _stop = new CancellationTokenSource();
        _worker = null;
        // The worker restarts only if one was running before.
        if (worker is not null) Start();
        return false;
    }

    /// <summary>
    /// Start does nothing while a worker reference is held, even one that has ended.
    /// </summary>
    public void Start() => _worker ??= Task.Run(RunAsync);

    private async Task RunAsync()
    {
        var poll = RuntimeState.SyncPollSeconds ?? TimeSpan.FromSeconds(AppConfig.PollSeconds);
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                Interlocked.Exchange(ref _passing, 1);
                await PassAsync(_stop.Token);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
            catch (SyncRootUnavailableException exception)
            {
                // The folder was replaced or lost: nothing is sent until a person checks it.
                StatusChanged?.Invoke(exception.Message, false);
                // The loop ends here, and Start cannot revive it because _worker stays set.
                break;
            }
            catch (Exception exception) when (_api.IsDevicePause(exception))
            {
                // Unauthorized and Forbidden get the access message; any other pause gets the
                // general one. The next active heartbeat clears the pause.
                Pause(exception is ControlDeviceAccessException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden }
                    ? "ไม่มีสิทธิ์เข้าถึงไดรฟ์ รอการตรวจสอบสิทธิ์จากระบบ" : "หยุดซิงก์ชั่วคราว · งานใหม่เก็บไว้ในเครื่องและจะทำต่ออัตโนมัติ");
            }
            catch (Exception exception)
            {
                Trace.WriteLine("Two-way sync failed: " + exception);
                StatusChanged?.Invoke("งานบางรายการไม่สำเร็จ · จะลองใหม่อัตโนมัติ", false);
            }
            finally { Interlocked.Exchange(ref _passing, 0); }
            // The wait also follows failed passes, so retries are one poll interval apart.
            try { await Task.Delay(poll, _stop.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void Pause(string message)
    {
        // The status is raised only on the change into the paused state.
        if (Interlocked.Exchange(ref _paused, 1) == 0) StatusChanged?.Invoke(message, false);
    }

    /// <summary>
    /// One pass: heartbeat, then the outboxes left from earlier passes, then the comparison.
    /// </summary>
    internal async Task PassAsync(CancellationToken token)
    {
        _guard.Verify();
        var heartbeat = await _api.HeartbeatAsync(token);
        // This returns before the outboxes run, so nothing is sent while paused.
        if (!heartbeat.Ok || heartbeat.Status != "active") { Pause("หยุดซิงก์ชั่วคราว · งานใหม่เก็บไว้ในเครื่องและจะทำต่ออัตโนมัติ"); return; }
        if (Interlocked.Exchange(ref _paused, 0) != 0) StatusChanged?.Invoke("ซิงก์สองทางทำงานต่อแล้ว", true);
        if (heartbeat.QuotaBytes > 0) CapacityChanged?.Invoke(heartbeat.QuotaBytes, heartbeat.UsedBytes);
        // Outboxes are drained before the manifest is read, so the manifest already reflects them.
        await DrainOutboxesAsync(token);
        var manifest = await _api.ManifestAsync(0, token);
        PostgresSyncManifest.AddSnapshotDeletions(manifest, _state);
        var compared = await ReconcileAsync(manifest, token);
        // Math.Max keeps the recorded revision from moving backwards.
        _state.LastRevision = Math.Max(_state.LastRevision, manifest.Revision);
        _saveState(_state);
        Publish();
        // Another mode is announced only once the local changes since the last pass were sent.
        if (compared && StorageModes.Normalize(heartbeat.StorageMode) != StorageModes.Sync)
            StorageModeChanged?.Invoke(StorageModes.Normalize(heartbeat.StorageMode));
    }

    /// <summary>
    /// Sends what the journals still hold, oldest first: renames, folders, then deletes.
    /// </summary>
    private async Task DrainOutboxesAsync(CancellationToken token)
    {
        _renames.EnsureDurable();
        // A move left pending, for example by a crash, goes first. Otherwise the next rename is
        // promoted. Moves are sent one at a time.
        while ((_moves.Pending ?? Promote()) is { } move)
        {
            Track(move.NewPath, "move", SyncQueuePhase.Syncing);
            var receipt = await _moves.SendAsync(_api, move, token);
            lock (_gate)
            {
                // A null Applied counts as applied; only an explicit false leaves the state tables
                // alone.
                if (receipt.Applied != false)
                    foreach (var entry in receipt.Entries ?? [])
                    {
                        var table = entry.IsDirectory ? _state.Directories : _state.Files;
                        table.Remove(entry.OldPath);
                        table[entry.NewPath] = entry.IsDirectory ? new SyncEntryState { Revision = entry.Revision } : Local(entry.NewPath, entry.Revision);
                    }
                // State is saved before the journals are completed. A crash in between resends the
                // same move rather than losing its result.
                _saveState(_state);
            }
            _moves.Complete(move);
            _renames.Complete(_renames.Pending!);
            Track(move.NewPath, receipt.Applied == false ? "preserved" : "move", SyncQueuePhase.Done);
        }
        foreach (var folder in _directories.Pending)
        {
            Track(folder.Path, "mkdir", SyncQueuePhase.Syncing);
            var created = await _directories.SendAsync(_api, folder, token);
            lock (_gate) { _state.Directories[created.Path] = new SyncEntryState { Revision = created.Revision }; _saveState(_state); }
            _directories.Complete(folder);
            Track(folder.Path, "mkdir", SyncQueuePhase.Done);
        }
        foreach (var delete in _deletions.Pending)
        {
            Track(delete.Path, "delete", SyncQueuePhase.Syncing);
            var reply = await _deletions.SendAsync(_api, delete, token);
            // A refused or queued delete stays in its outbox for the next pass, and the other
            // deletes still go.
            if (!reply.Ok || reply.Queued) { Track(delete.Path, "delete", SyncQueuePhase.Queued); continue; }
            lock (_gate)
            {
                // This removes the deleted path and everything beneath it from both tables.
                foreach (var table in new[] { _state.Files, _state.Directories })
                    foreach (var path in table.Keys.Where(path => CloudDeleteView.Within(path, delete.Path)).ToArray()) table.Remove(path);
                _saveState(_state);
            }
            _deletions.Complete(delete);
            Track(delete.Path, reply.Preserved == true ? "preserved" : "delete", SyncQueuePhase.Done);
        }
        _renameActivity.Update(_renames.Snapshot, _moves.Pending);
    }

    /// <summary>
    /// The oldest journaled rename becomes the one move in flight, with the snapshot of what the
    /// server had under its old path where the plane takes one (the legacy plane does not).
    /// </summary>
    private PendingSyncMove? Promote()
    {
        if (_renames.Pending is not { } rename) return null;
        string? snapshot = null;
        // The legacy plane moves without a snapshot.
        if (AgentConnection.IsPostgres(_credentials)) lock (_gate) snapshot = Snapshot(rename.OldPath);
        return _moves.Prepare(rename.OldPath, rename.NewPath, rename.Id, snapshot);
    }

    private string Snapshot(string root) => DeleteSnapshot.Compute(root,
        _state.Files.Select(item => (item.Key, item.Value.Revision, false))
            .Concat(_state.Directories.Select(item => (item.Key, item.Value.Revision, true))));

    /// <summary>
    /// Compares the folder with the server; false when it stopped after sending a rename, which
    /// leaves the rest to the next pass.
    /// </summary>
    private async Task<bool> ReconcileAsync(ManifestResponse manifest, CancellationToken token)
    {
        // ToDictionary throws if the manifest holds two paths that differ only in case.
        var remoteFiles = manifest.Files.ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);
        var remoteFolders = new HashSet<string>(manifest.Directories.Select(directory => directory.Path), StringComparer.OrdinalIgnoreCase);
        var (localFiles, localFolders) = Scan();

        // New folders reach the server before the files that go into them, renamed ones too.
        foreach (var folder in localFolders.Where(folder => !remoteFolders.Contains(folder) && !_state.Directories.ContainsKey(folder)).OrderBy(folder => folder.Length))
        {
            Track(folder, "mkdir", SyncQueuePhase.Queued);
            _directories.Prepare(folder);
        }
        // Folders are sent before any upload that needs them.
        await DrainOutboxesAsync(token);

        // A file that vanished while one with its size and time appeared is a rename.
        foreach (var (path, known) in _state.Files.ToArray())
        {
            // An entry recorded with Size -1 had no local file, so it cannot be the source of a
            // rename.
            if (localFiles.ContainsKey(path) || known.Size < 0) continue;
            // The first untracked file whose size and write ticks match exactly is taken.
            var moved = localFiles.FirstOrDefault(item => !_state.Files.ContainsKey(item.Key)
                && item.Value.Length == known.Size && item.Value.LastWriteTimeUtc.Ticks == known.WrittenUtcTicks).Key;
            if (moved is null || !remoteFiles.ContainsKey(path)) continue;
            _renames.Append(path, moved);
            Track(moved, "move", SyncQueuePhase.Queued);
            await DrainOutboxesAsync(token);
            // The scan is stale after a move, so the rest of the comparison waits for the next
            // pass.
            return false;
        }

        foreach (var folder in remoteFolders.Where(folder => !localFolders.Contains(folder)).OrderBy(folder => folder.Length))
        {
            if (_state.Directories.ContainsKey(folder))
            {
                if (_deletions.Pending.Any(item => CloudDeleteView.Within(folder, item.Path))) continue;
                // Deleted here: the server deletes what it has under it, if that is what was seen.
                Track(folder, "delete", SyncQueuePhase.Queued);
                _deletions.Prepare(folder, Snapshot(folder));
                continue;
            }
            // A server folder never seen here is created locally.
            Directory.CreateDirectory(Full(folder));
            lock (_gate) _state.Directories[folder] = new SyncEntryState { Revision = manifest.Directories.First(d => string.Equals(d.Path, folder, StringComparison.OrdinalIgnoreCase)).Revision };
            Track(folder, "receive-folder", SyncQueuePhase.Done);
        }

        // This is the case-insensitive union of all three sides. It is copied to an array because
        // the loop edits _state.Files.
        foreach (var path in localFiles.Keys.Concat(remoteFiles.Keys).Concat(_state.Files.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToArray())
        {
            token.ThrowIfCancellationRequested();
            localFiles.TryGetValue(path, out var local);
            remoteFiles.TryGetValue(path, out var remote);
            _state.Files.TryGetValue(path, out var known);
            // Changed here means untracked, or the size or write ticks differ from what was last
            // agreed.
            var changedHere = local is not null && (known is null || local.Length != known.Size || local.LastWriteTimeUtc.Ticks != known.WrittenUtcTicks);
            // The previous revision is the agreed one when both sides know the file. It is the
            // server's when only identical content exists there. Otherwise it is 0. Example: known
            // 5, remote 5 sends 5.
            if (local is not null && changedHere && (remote is null || known is null || remote.Revision == known.Revision || IsSame(local, remote)))
                await UploadAsync(path, local, remote is not null && known is not null ? known.Revision : remote is not null && IsSame(local, remote) ? remote.Revision : 0, token);
            else if (local is not null && changedHere)
            {
                // Both sides changed: the local copy goes up beside the server's (as a conflict
                // copy) and the server's comes down.
                await UploadAsync(path, local, known!.Revision, token);
                // The branch above sends both-unknown cases, so remote and known are set here and
                // their revisions differ.
                await DownloadAsync(remote!, token);
            }
            else if (remote is not null && (known is null || remote.Revision != known.Revision || local is null && known.Size < 0))
                await DownloadAsync(remote, token);
            else if (local is null && known is not null && remote is not null)
            {
                // What a folder delete sends already takes the files beneath it.
                if (_deletions.Pending.Any(item => CloudDeleteView.Within(path, item.Path))) continue;
                Track(path, "delete", SyncQueuePhase.Queued);
                _deletions.Prepare(path, Snapshot(path));
            }
            else if (local is not null && known is not null && remote is null)
            {
                // Deleted at the server and unchanged here: the local copy goes too.
                File.Delete(local.FullName);
                lock (_gate) _state.Files.Remove(path);
                Track(path, "receive-delete", SyncQueuePhase.Done);
            }
            else if (local is null && known is not null && remote is null)
                lock (_gate) _state.Files.Remove(path);
        }
        // Longest paths first, so children are removed before parents. A record is dropped only
        // once the folder is gone.
        foreach (var folder in _state.Directories.Keys.Where(folder => !remoteFolders.Contains(folder)).OrderByDescending(folder => folder.Length).ToArray())
        {
            // A folder deleted at the server goes here too once nothing is left in it.
            if (Directory.Exists(Full(folder)) && !Directory.EnumerateFileSystemEntries(Full(folder)).Any()) Directory.Delete(Full(folder));
            if (!Directory.Exists(Full(folder))) lock (_gate) _state.Directories.Remove(folder);
        }
        // This sends the deletes queued during this pass.
        await DrainOutboxesAsync(token);
        return true;
    }

    private async Task UploadAsync(string path, FileInfo local, long previousRevision, CancellationToken token)
    {
        Track(path, "upload", SyncQueuePhase.Syncing, 0, local.Length);
        // Every call uses a new upload id.
        var response = await _api.UploadAsync(local.FullName, path, previousRevision, token,
            (done, total) => Track(path, "upload", SyncQueuePhase.Syncing, done, total), Guid.NewGuid().ToString("N"));
        if (!response.Ok || response.File is null) throw new IOException(response.Error ?? "upload_failed");
        // The size and time recorded are re-read after the upload, so the next scan compares
        // against them.
        local.Refresh();
        lock (_gate)
        {
            // A server that kept the upload beside a newer file (a conflict copy) leaves this
            // path for the next pass to bring down.
            if (string.Equals(response.File.Path, path, StringComparison.OrdinalIgnoreCase))
                _state.Files[path] = new SyncEntryState { Revision = response.File.Revision, Size = local.Length, WrittenUtcTicks = local.LastWriteTimeUtc.Ticks };
            _saveState(_state);
        }
        Track(path, "upload", SyncQueuePhase.Done, response.File.Size, response.File.Size);
    }

    private async Task DownloadAsync(RemoteFile remote, CancellationToken token)
    {
        var target = Full(remote.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The legacy plane re-reads the file first, and the rest of this method uses that answer.
        if (_legacyControl is not null)
            remote = await DirectFileDownload.StatAsync(_legacyControl, _credentials.ServerBaseUrl.TrimEnd('/'), remote.Path, token);
        Track(remote.Path, "download", SyncQueuePhase.Syncing, 0, remote.Size);
        await DirectFileDownload.SaveAsync(remote, target, _api.ReadRangeAsync, token,
            (done, total) => Track(remote.Path, "download", SyncQueuePhase.Syncing, done, total));
        var local = new FileInfo(target);
        // The server's time is set, then re-read, so the recorded ticks match what the next Scan
        // sees and the file is not taken as changed here.
        if (remote.ModifiedUnixSeconds > 0) local.LastWriteTimeUtc = DateTimeOffset.FromUnixTimeSeconds(remote.ModifiedUnixSeconds).UtcDateTime;
        local.Refresh();
        lock (_gate)
        {
            _state.Files[remote.Path] = new SyncEntryState { Revision = remote.Revision, Size = local.Length, WrittenUtcTicks = local.LastWriteTimeUtc.Ticks };
            _saveState(_state);
        }
        Track(remote.Path, "download", SyncQueuePhase.Done, remote.Size, remote.Size);
    }

    private static bool IsSame(FileInfo local, RemoteFile remote)
    {
        // Different sizes are rejected without hashing.
        if (local.Length != remote.Size) return false;
        using var stream = local.OpenRead();
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(remote.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private SyncEntryState Local(string path, long revision)
    {
        var info = new FileInfo(Full(path));
        // A missing file records Size -1 and ticks 0. ReconcileAsync treats Size -1 specially.
        return new SyncEntryState { Revision = revision, Size = info.Exists ? info.Length : -1, WrittenUtcTicks = info.Exists ? info.LastWriteTimeUtc.Ticks : 0 };
    }

    /// <summary>
    /// The folder's files and folders by relative path, leaving out the engine's own work folder,
    /// Office owner files, unfinished downloads and the shell's desktop.ini.
    /// </summary>
    private (Dictionary<string, FileInfo> Files, HashSet<string> Folders) Scan()
    {
        var files = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pending = new Stack<DirectoryInfo>([new DirectoryInfo(_root)]);
        while (pending.Count > 0)
        {
            foreach (var entry in pending.Pop().EnumerateFileSystemInfos())
            {
                var relative = entry.FullName[(_root.Length + 1)..].Replace(Path.DirectorySeparatorChar, '/');
                // Reparse points are neither listed nor followed.
                if (relative.StartsWith(WorkFolder, StringComparison.OrdinalIgnoreCase) || (entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                if (entry is DirectoryInfo folder) { folders.Add(relative); pending.Push(folder); }
                else if (!SyncPathRules.IsOfficeOwnerFile(relative) && !entry.Name.StartsWith(".veltemex-download-", StringComparison.Ordinal)
                    && !(relative.IndexOf('/') < 0 && entry.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                    files[relative] = (FileInfo)entry;
            }
        }
        return (files, folders);
    }

    private string Full(string relative) => Path.Combine(_root, relative.Replace('/', Path.DirectorySeparatorChar));

    private void Track(string path, string kind, SyncQueuePhase phase, long done = 0, long total = 0)
    {
        lock (_gate)
            _queue[path] = new SyncQueueSnapshot
            {
                RelativePath = path, Kind = kind, Phase = phase, BytesTransferred = done, TotalBytes = total,
                UpdatedAt = DateTime.UtcNow, ExpireAtUtc = phase == SyncQueuePhase.Done ? DateTime.UtcNow.AddSeconds(8) : null
            };
        QueueSnapshotChanged?.Invoke();
    }

    private void Publish() => QueueSnapshotChanged?.Invoke();

    public IReadOnlyList<SyncQueueSnapshot> GetQueueSnapshot(int maxItems = 10) => GetQueueSnapshot(maxItems, out _);

    public IReadOnlyList<SyncQueueSnapshot> GetQueueSnapshot(int maxItems, out int total) =>
        TrayQueueProjector.Select(GetAllQueueSnapshots(), maxItems, out total);

    public IReadOnlyDictionary<string, SyncQueueSnapshot> GetAllQueueSnapshots()
    {
        var result = new Dictionary<string, SyncQueueSnapshot>(StringComparer.OrdinalIgnoreCase);
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            // Expired entries are filtered on read but stay in _queue until Track replaces them.
            foreach (var item in _queue.Values.Where(item => item.ExpireAtUtc is not { } expires || expires > now))
                result[item.RelativePath] = new SyncQueueSnapshot
                {
                    RelativePath = item.RelativePath, Kind = item.Kind, Phase = item.Phase, BytesTransferred = item.BytesTransferred,
                    TotalBytes = item.TotalBytes, UpdatedAt = item.UpdatedAt, ExpireAtUtc = item.ExpireAtUtc
                };
            _renameActivity.AddRoots(result);
            foreach (var path in _state.Files.Keys.Concat(_state.Directories.Keys)) _renameActivity.AddKnownPath(result, path);
        }
        return result;
    }

    public void Dispose()
    {
        _stop.Cancel();
        // This waits at most 10 seconds, and a faulted worker is ignored.
        try { _worker?.Wait(TimeSpan.FromSeconds(10)); } catch (AggregateException) { }
        _api.Dispose();
        _legacyControl?.Dispose();
    }
}
