using System.Text.Json;

namespace CylaVel;

/// <summary>
/// Durable receive buffer between the change feed and DurableNamespaceIndex. A page is journaled
/// in change-inbox/changes.json before it is applied, so a crash after receiving never loses or
/// reorders it; pages are applied strictly in the order they were received.
/// </summary>
internal sealed class DurableChangeInbox : IDisposable
{
    private sealed record State(int Schema, string Device, string Origin, ChangeCursor Cursor, long? Through,
        long CompletedThrough, List<ChangePage> Pending);

    private readonly string _path;
    private readonly FileStream _lease;
    private readonly object _gate = new();
    private State _state;

    public DurableChangeInbox(string directory, string device, string origin)
    {
        if (string.IsNullOrWhiteSpace(device)) throw new InvalidDataException("Missing inbox binding");
        var root = Path.GetFullPath(directory);
        using (LocalPreservationStore.PinOwnedParents(Path.GetDirectoryName(root)!))
        {
            LocalPreservationStore.CheckOwnedPath(root);
            Directory.CreateDirectory(root);
        }
        _lease = new(Path.Combine(root, "owner.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        _path = Path.Combine(root, "changes.json");
        origin = PostgresChangeTransport.ValidateOrigin(origin).AbsoluteUri;
        try
        {
            if (!File.Exists(_path))
            {
                _state = new(1, device, origin, ChangeCursor.Beginning, null, 0, []);
                Save(_state);
                return;
            }
            var raw = File.ReadAllBytes(_path);
            using (var document = JsonDocument.Parse(raw)) SyncStateStorage.RejectDuplicateProperties(document.RootElement);
            _state = JsonSerializer.Deserialize<State>(raw) ?? throw new InvalidDataException("Empty change inbox");
            if (_state.Schema != 1 || _state.Device != device || !ServerOrigin.AreEquivalent(_state.Origin, origin) || _state.Pending is null)
                throw new InvalidDataException("Change inbox belongs to another connection");
            PostgresChangeTransport.ValidateCursor(_state.Cursor);
        }
        catch
        {
            _lease.Dispose();
            throw;
        }
    }

    public ChangeCursor Cursor { get { lock (_gate) return _state.Cursor; } }
    public long CompletedThrough { get { lock (_gate) return _state.CompletedThrough; } }
    /// <summary>
    /// The revision of a window still being received, or null when the last page closed it.
    /// </summary>
    public long? Through { get { lock (_gate) return _state.Through; } }
    public bool HasPending { get { lock (_gate) return _state.Pending.Count != 0; } }

    /// <summary>
    /// Fetches the page after the received cursor, checks it continues that cursor and window, and
    /// journals it before returning.
    /// </summary>
    public async Task<ChangePage> ReceiveAsync(Func<ChangeCursor, long?, int, CancellationToken, Task<ChangePage>> fetch, int limit, CancellationToken cancellationToken)
    {
        ChangeCursor cursor; long? through;
        lock (_gate) { cursor = _state.Cursor; through = _state.Through; }
        var page = await fetch(cursor, through, limit, cancellationToken);
        lock (_gate)
        {
            if (_state.Cursor != cursor || _state.Through != through) throw new InvalidDataException("Change inbox moved during receive");
            PostgresChangeTransport.Validate(page, cursor, through, limit);
            if (page.Through < _state.CompletedThrough) throw new InvalidDataException("Change window moved backwards");
            var next = _state with
            {
                Cursor = page.Cursor, Through = page.More ? page.Through : null,
                CompletedThrough = page.More ? _state.CompletedThrough : page.Through,
                Pending = [.. _state.Pending, page]
            };
            Save(next);
            _state = next;
        }
        return page;
    }

    /// <summary>
    /// Hands pending pages to apply in order; a page leaves the inbox only when apply accepts it.
    /// </summary>
    public async Task ApplyPendingAsync(Func<ChangePage, CancellationToken, Task<bool>> apply, CancellationToken cancellationToken)
    {
        while (true)
        {
            ChangePage page;
            lock (_gate)
            {
                if (_state.Pending.Count == 0) return;
                page = _state.Pending[0];
            }
            if (!await apply(page, cancellationToken)) return;
            lock (_gate)
            {
                var next = _state with { Pending = _state.Pending.Skip(1).ToList() };
                Save(next);
                _state = next;
            }
        }
    }

    /// <summary>
    /// After a namespace rebase the feed resumes at the plan's cursor with its window complete;
    /// pages received before it are superseded.
    /// </summary>
    public void ResetAfterRebase(NamespaceRebasePlan plan)
    {
        PostgresChangeTransport.ValidateCursor(plan.ResumeCursor);
        lock (_gate)
        {
            var next = _state with { Cursor = plan.ResumeCursor, Through = null, CompletedThrough = plan.Through, Pending = [] };
            Save(next);
            _state = next;
        }
    }

    private void Save(State state) => SecretStore.WriteAtomic(_path, JsonSerializer.SerializeToUtf8Bytes(state));

    public void Dispose() => _lease.Dispose();
}
