/*
 * Coordinates file opens against a freeze. Each open is bracketed by TryEnterOpen and EndOpen,
 * which registers its handle until Close removes it. A freeze succeeds only when nothing is
 * opening and no handle remains, and it refuses new opens until Resume.
 */
namespace CylaVel;

sealed class MountTransitionGate
{
    private readonly object _gate = new();
    /// <summary>
    /// Reference equality keeps two distinct handle objects separate even if they compare equal.
    /// </summary>
    private readonly HashSet<object> _handles =
        new(ReferenceEqualityComparer.Instance);
    private int _opening;
    private bool _frozen;

    public bool CanFreeze
    {
        get
        {
            lock (_gate)
                return _opening == 0 && _handles.Count == 0;
        }
    }

    public bool TryEnterOpen()
    {
        lock (_gate)
        {
            if (_frozen)
                return false;
            _opening++;
            return true;
        }
    }

    public void EndOpen(object? context)
    {
        lock (_gate)
        {
            if (context is not null)
                _handles.Add(context);
            // The count drops even when context is null, so a failed open still releases its
            // in-flight slot.
            _opening--;
        }
    }

    public void Close(object? context)
    {
        if (context is null)
            return;
        lock (_gate)
            _handles.Remove(context);
    }

    public bool TryFreeze()
    {
        lock (_gate)
        {
            if (_opening != 0 || _handles.Count != 0)
                return false;
            _frozen = true;
            return true;
        }
    }

    public void Resume()
    {
        lock (_gate) _frozen = false;
    }
}
