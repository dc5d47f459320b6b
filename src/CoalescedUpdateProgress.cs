namespace CylaVel;

/// <summary>
/// Forwards rising transfer percentages from a single background sender.
/// While a send is in flight only the latest pending percentage is kept;
/// lower or repeated values and values reported after completion are dropped.
/// </summary>
sealed class CoalescedUpdateProgress : IAsyncDisposable
{
    private readonly object _gate = new();
    private readonly Func<int, CancellationToken, Task> _send;
    private readonly CancellationTokenSource _stop;
    private int _highest = -1;
    private int? _pending;
    private Task? _worker;
    private bool _closed;

    internal CoalescedUpdateProgress(Func<int, CancellationToken, Task> send, CancellationToken token)
    {
        _send = send;
        _stop = CancellationTokenSource.CreateLinkedTokenSource(token);
    }

    internal void Report(int percent)
    {
        if (percent is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(percent));
        lock (_gate)
        {
            // Values are dropped after close or cancellation, and when they are not higher than
            // one already accepted.
            if (_closed || percent <= _highest || _stop.IsCancellationRequested) return;
            _highest = percent;
            _pending = percent;
            // At most one worker runs at a time, and it is started only when a value is waiting.
            _worker ??= Task.Run(DrainAsync);
        }
    }

    private async Task DrainAsync()
    {
        while (true)
        {
            int percent;
            lock (_gate)
            {
                if (_pending is null || _stop.IsCancellationRequested)
                {
                    // The worker is cleared under the same lock as the empty check, so a later
                    // Report starts a new worker instead of leaving its value unsent.
                    _pending = null;
                    _worker = null;
                    break;
                }
                percent = _pending.Value;
                _pending = null;
            }
            try
            {
                // Sends never overlap. Values that arrive meanwhile overwrite _pending, so only
                // the latest is sent.
                await _send(percent, _stop.Token).ConfigureAwait(false);
            }
            catch
            {
                // Progress is presentation, not a namespace mutation or transfer outcome.
            }
        }
    }

    /// <summary>
    /// No values are accepted after this. The returned task finishes once the worker has sent what
    /// was pending.
    /// </summary>
    internal Task CompleteAsync()
    {
        lock (_gate)
        {
            _closed = true;
            return _worker ?? Task.CompletedTask;
        }
    }

    public async ValueTask DisposeAsync()
    {
        var worker = CompleteAsync();
        // Cancelling after closing stops the in-flight send and drops any pending value instead of
        // waiting for it.
        _stop.Cancel();
        try { await worker.ConfigureAwait(false); }
        finally { _stop.Dispose(); }
    }
}
