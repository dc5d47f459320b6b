namespace CylaVel;

/// <summary>
/// Admits transfers by kind (deletes, data, large uploads each with their own limit) and by path:
/// two transfers whose paths overlap never run at once. Pause holds new background admissions
/// while an update drains; foreground reads of an open file are not held by it.
/// </summary>
internal sealed class TransferAdmission
{
    private readonly object _gate = new();
    private readonly List<Lease> _active = [];
    /// <summary>
    /// Starting limits: 4 deletes, 4 data transfers and 2 large uploads at once.
    /// </summary>
    private int _deletes = 4, _data = 4, _large = 2;
    private int _waitingDeletes;
    private bool _paused;

    internal sealed class Lease : IDisposable
    {
        private readonly TransferAdmission _owner;
        internal readonly string[] Paths;
        internal Lease(TransferAdmission owner, TransferWorkKind kind, string[] paths) { _owner = owner; Kind = kind; Paths = paths; }
        public TransferWorkKind Kind { get; }
        private int _released;
        public void Dispose()
        {
            // A second Dispose does nothing, so a lease is removed once.
            if (Interlocked.Exchange(ref _released, 1) != 0) return;
            lock (_owner._gate) { _owner._active.Remove(this); Monitor.PulseAll(_owner._gate); }
        }
    }

    public int WaitingDeletes { get { lock (_gate) return _waitingDeletes; } }

    /// <summary>
    /// Paused and nothing left running.
    /// </summary>
    public bool IsDrained { get { lock (_gate) return _paused && _active.Count == 0; } }

    public void SetLimits(int deletes, int data, int large)
    {
        // Every limit is at least 1, so no kind can be starved completely.
        lock (_gate) { _deletes = Math.Max(1, deletes); _data = Math.Max(1, data); _large = Math.Max(1, large); Monitor.PulseAll(_gate); }
    }

    /// <summary>
    /// Pausing only blocks new admissions, so nothing needs waking.
    /// </summary>
    public void Pause() { lock (_gate) _paused = true; }
    public void Resume() { lock (_gate) { _paused = false; Monitor.PulseAll(_gate); } }

    public Task<Lease> EnterAsync(TransferWorkKind kind, IReadOnlyList<string> paths, CancellationToken cancellationToken) =>
        Task.Run(() => Enter(kind, paths.ToArray(), false, cancellationToken), cancellationToken);

    public Task<Lease> EnterOpenFileReadAsync(string path, CancellationToken cancellationToken) =>
        Task.Run(() => Enter(TransferWorkKind.Foreground, [path], true, cancellationToken), cancellationToken);

    private Lease Enter(TransferWorkKind kind, string[] paths, bool foreground, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Deletes are counted while they wait, until they are admitted or cancelled.
            if (kind == TransferWorkKind.Delete) _waitingDeletes++;
            try
            {
                while (!CanEnter(kind, paths, foreground))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The 100 ms timeout lets cancellation be seen even when no lease is released.
                    Monitor.Wait(_gate, 100);
                }
                var lease = new Lease(this, kind, paths);
                _active.Add(lease);
                return lease;
            }
            finally { if (kind == TransferWorkKind.Delete) _waitingDeletes--; }
        }
    }

    private bool CanEnter(TransferWorkKind kind, string[] paths, bool foreground)
    {
        // Overlap is checked before the foreground test, so even a foreground read waits for a
        // transfer on its path.
        if (_active.Any(lease => lease.Paths.Any(owned => paths.Any(path => Overlaps(owned, path))))) return false;
        if (foreground) return true;
        if (_paused) return false;
        int Running(Func<TransferWorkKind, bool> inClass) => _active.Count(lease => inClass(lease.Kind));
        return kind switch
        {
            TransferWorkKind.Delete => Running(k => k == TransferWorkKind.Delete) < _deletes,
            TransferWorkKind.LargeUpload => Running(k => k == TransferWorkKind.LargeUpload) < _large,
            TransferWorkKind.Namespace or TransferWorkKind.Metadata or TransferWorkKind.Foreground => true,
            _ => Running(k => k is not (TransferWorkKind.Delete or TransferWorkKind.LargeUpload or TransferWorkKind.Namespace
                or TransferWorkKind.Metadata or TransferWorkKind.Foreground)) < _data
        };
    }

    /// <summary>
    /// Overlap holds both ways: either path inside the other.
    /// </summary>
    private static bool Overlaps(string a, string b) => CloudDeleteView.Within(a, b) || CloudDeleteView.Within(b, a);
}

/// <summary>
/// The update-drain latch of an engine: once requested, background work stops at its next
/// checkpoint and waits until the update is resumed or abandoned.
/// </summary>
internal sealed class UpdateDrain
{
    private readonly object _gate = new();
    private TaskCompletionSource<bool>? _resumed;

    public bool Requested { get { lock (_gate) return _resumed is not null; } }

    /// <summary>
    /// A repeated request keeps the existing latch. Resume's caller does not run continuations
    /// inline.
    /// </summary>
    public void Request() { lock (_gate) _resumed ??= new(TaskCreationOptions.RunContinuationsAsynchronously); }

    public void Resume()
    {
        TaskCompletionSource<bool>? resumed;
        // The latch is swapped under the lock and completed outside it.
        lock (_gate) { resumed = _resumed; _resumed = null; }
        resumed?.TrySetResult(true);
    }

    public void Checkpoint()
    {
        if (Requested) throw new UpdateDrainRequestedException();
    }

    public Task WaitAsync(CancellationToken cancellationToken)
    {
        Task? waiting;
        lock (_gate) waiting = _resumed?.Task;
        // When no drain is requested, the wait completes at once.
        return waiting is null ? Task.CompletedTask : waiting.WaitAsync(cancellationToken);
    }
}

internal sealed class UpdateDrainRequestedException() : IOException("Update drain requested");
