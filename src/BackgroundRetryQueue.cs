/*
 * Runs asynchronous attempts with a bounded number in flight, and requeues each one for as long as
 * its attempt returns a delay. Enqueue adds a job to a queue ordered by due tick and then by
 * insertion order. One pump loop hands due jobs to StartAsync while the queue is not paused and is
 * under the limit. A job with an admission callback waits for it outside the limit and comes back
 * as Prepared; AttemptAsync then runs it, calls its release callback, and completes or requeues
 * it. _gate guards all shared state, and each change that may let work start ends with Signal.
 */
using System.Threading;

namespace CylaVel
{
    internal sealed class BackgroundRetryQueue
    {
        private readonly object _gate = new();
        /// <summary>
        /// Tuples compare Due first, so the earliest due job is at the head; Order comes from the
        /// increasing _order and keeps jobs with equal due ticks in arrival order.
        /// </summary>
        private readonly PriorityQueue<Job, (long Due, long Order)> _pending = new();
        /// <summary>
        /// Jobs whose admission task is still running; they hold no concurrency slot but still
        /// count as waiting.
        /// </summary>
        private readonly HashSet<Job> _admitting = new();
        /// <summary>
        /// The count is capped at one, so several Signal calls made before the pump waits collapse
        /// into a single wake-up.
        /// </summary>
        private readonly SemaphoreSlim _wake = new(0, 1);
        private readonly CancellationToken _token;
        private readonly int _limit;
        private readonly Task _pump;
        private long _order;
        private int _active;
        private bool _paused;

        public BackgroundRetryQueue(int concurrency, CancellationToken token)
        {
            if (concurrency < 1) throw new ArgumentOutOfRangeException(nameof(concurrency));
            _limit = concurrency;
            _token = token;
            _pump = Task.Run(PumpAsync);
        }

        public int ActiveCount
        {
            get { lock (_gate) return _active; }
        }

        public int WaitingCount
        {
            get { lock (_gate) return _pending.Count + _admitting.Count; }
        }

        internal int AdmissionWaitingCount
        {
            get { lock (_gate) return _admitting.Count; }
        }

        /// <summary>
        /// The pump catches cancellation of its own token, so this task completes normally after
        /// the queued jobs are cancelled.
        /// </summary>
        public Task Completion => _pump;

        public void Pause()
        {
            Job[] parked;
            lock (_gate)
            {
                _paused = true;
                // Only queued jobs that still hold an admission are released. They become
                // unprepared, so after Resume they are admitted again, and Releasing keeps the
                // pump from starting them until the callback returns.
                parked = _pending.UnorderedItems.Select(static item => item.Element)
                    .Where(static job => job.Prepared && !job.Releasing).ToArray();
                foreach (var job in parked)
                {
                    job.Prepared = false;
                    job.Releasing = true;
                }
            }
            // Release callbacks run after the lock is left, so no user code executes while _gate
            // is held.
            foreach (var job in parked) ReleasePausedAdmission(job);
            Signal();
        }

        public void Resume()
        {
            lock (_gate) _paused = false;
            Signal();
        }

        public Task Enqueue(Func<Task<TimeSpan?>> attempt, Func<Task>? admission = null, Action? releaseAdmission = null)
        {
            ArgumentNullException.ThrowIfNull(attempt);
            Job job;
            Task completion;
            lock (_gate)
            {
                if (_token.IsCancellationRequested) return Task.FromCanceled(_token);
                job = new(attempt, admission, releaseAdmission);
                _pending.Enqueue(job, (Environment.TickCount64, ++_order));
                Signal();
                completion = job.Completion.Task;
            }
            return completion;
        }

        private void Signal()
        {
            // Release throws when the count is already one; a wake-up is then already pending, so
            // the exception is ignored.
            try { _wake.Release(); } catch (SemaphoreFullException) { }
        }

        private async Task PumpAsync()
        {
            try
            {
                while (true)
                {
                    _token.ThrowIfCancellationRequested();
                    var ready = new List<Job>();
                    var wait = Timeout.InfiniteTimeSpan;
                    lock (_gate)
                    {
                        var now = Environment.TickCount64;
                        var idle = new List<(Job Job, (long, long) Order)>();
                        // The loop stops at the first job that is not yet due, because every job
                        // behind the head is due no earlier.
                        while (!_paused && _active < _limit && _pending.TryPeek(out var job, out var order))
                        {
                            var due = order.Due - now;
                            if (due > 0)
                            {
                                // Sleeps until the head becomes due: with the head due at tick
                                // 1500 and now at 1000, the wait is 500 ms.
                                wait = TimeSpan.FromMilliseconds(Math.Min(due, int.MaxValue));
                                break;
                            }
                            _pending.Dequeue();
                            // A job whose release callback is still running is set aside; it goes
                            // back only after the loop, because putting it back now would make
                            // TryPeek return it again without end.
                            if (job.Releasing) idle.Add((job, order));
                            else
                            {
                                _active++;
                                ready.Add(job);
                            }
                        }
                        foreach (var item in idle) _pending.Enqueue(item.Job, item.Order);
                    }
                    foreach (var job in ready)
                        _ = Task.Run(() => StartAsync(job));
                    // With the limit full or the queue paused the wait is unbounded, and only
                    // Signal or cancellation ends it.
                    await _wake.WaitAsync(wait, _token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (_token.IsCancellationRequested) { }
            finally
            {
                var released = new List<Job>();
                lock (_gate)
                {
                    while (_pending.TryDequeue(out var job, out _))
                    {
                        job.Completion.TrySetCanceled(_token);
                        // Only a Prepared job still holds an admission. One never admitted, or whose
                        // attempt already released it, is not released here; one still Releasing
                        // is already running its release callback.
                        if (job.Prepared && !job.Releasing) released.Add(job);
                    }
                    // AdmissionReady sees the cancelled token later and calls the release callback
                    // for these jobs.
                    foreach (var job in _admitting)
                        job.Completion.TrySetCanceled(_token);
                }
                foreach (var job in released) job.ReleaseAdmission?.Invoke();
            }
        }

        private Task StartAsync(Job job)
        {
            // A Prepared job was admitted on an earlier pass and takes its slot straight into the
            // attempt.
            if (job.Admission is null || job.Prepared) return AttemptAsync(job);
            Task readiness;
            try
            {
                _token.ThrowIfCancellationRequested();
                readiness = job.Admission();
            }
            catch (Exception ex)
            {
                // A throwing admission call becomes a faulted task, so a single continuation
                // handles every outcome.
                readiness = Task.FromException(ex);
            }
            lock (_gate)
            {
                // The slot is given back while admission is pending, so slow admissions do not
                // hold up jobs that are ready; the Signal below lets the pump fill the slot.
                _active--;
                _admitting.Add(job);
            }
            _ = readiness.ContinueWith(result => AdmissionReady(job, result),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            Signal();
            return Task.CompletedTask;
        }

        private void AdmissionReady(Job job, Task result)
        {
            var exception = result.Exception;
            var release = false;
            lock (_gate)
            {
                _admitting.Remove(job);
                // Cancellation of the queue takes precedence over the admission's own outcome;
                // each failure sets the job's completion and does not requeue it.
                if (_token.IsCancellationRequested)
                {
                    job.Completion.TrySetCanceled(_token);
                    release = true;
                }
                else if (result.IsCanceled)
                {
                    job.Completion.TrySetCanceled();
                    release = true;
                }
                else if (exception is not null)
                {
                    job.Completion.TrySetException(exception.InnerExceptions);
                    release = true;
                }
                else
                {
                    // After a successful admission the job is requeued as due now with a fresh
                    // order. If the queue is paused, the job stays unprepared and is marked
                    // Releasing, so it is admitted again after Resume.
                    job.Prepared = !_paused;
                    if (_paused)
                    {
                        job.Releasing = true;
                        release = true;
                    }
                    _pending.Enqueue(job, (Environment.TickCount64, ++_order));
                }
            }
            if (release) ReleasePausedAdmission(job);
            Signal();
        }

        private void ReleasePausedAdmission(Job job)
        {
            // Releasing is cleared only after the callback returns; the Signal then lets the pump
            // start the job if it is due.
            job.ReleaseAdmission?.Invoke();
            lock (_gate) job.Releasing = false;
            Signal();
        }

        private async Task AttemptAsync(Job job)
        {
            TimeSpan? delay = null;
            Exception? failure = null;
            try
            {
                _token.ThrowIfCancellationRequested();
                bool paused;
                lock (_gate) paused = _paused;
                // While the queue is paused, the attempt is skipped and the job is requeued as due
                // now, where it waits until Resume.
                if (paused)
                    delay = TimeSpan.Zero;
                else
                    delay = await job.Attempt().ConfigureAwait(false);
                // A negative delay or one beyond int.MaxValue milliseconds becomes a failure
                // through the catch below.
                if (delay is { } value && (value < TimeSpan.Zero || value.TotalMilliseconds > int.MaxValue))
                    throw new ArgumentOutOfRangeException(nameof(delay), "Invalid retry delay");
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            job.ReleaseAdmission?.Invoke();
            lock (_gate)
            {
                // With Prepared cleared, a requeued job goes through admission again before its
                // next attempt.
                job.Prepared = false;
                _active--;
                // Cancellation comes before failure. A delay requeues the job at now plus the
                // delay rounded up, so 1.2 ms becomes 2 ticks, and a null delay completes the job.
                if (_token.IsCancellationRequested)
                    job.Completion.TrySetCanceled(_token);
                else if (failure is not null)
                    job.Completion.TrySetException(failure);
                else if (delay is { } due)
                    _pending.Enqueue(job, (Environment.TickCount64 + (long)Math.Ceiling(due.TotalMilliseconds), ++_order));
                else
                    job.Completion.TrySetResult();
            }
            Signal();
        }

        private sealed class Job
        {
            public Job(Func<Task<TimeSpan?>> attempt, Func<Task>? admission, Action? releaseAdmission)
            {
                Attempt = attempt;
                Admission = admission;
                ReleaseAdmission = releaseAdmission;
                // Continuations run asynchronously, so setting a result while _gate is held runs
                // no caller code inside the lock.
                Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            public Func<Task<TimeSpan?>> Attempt { get; }
            public Func<Task>? Admission { get; }
            public Action? ReleaseAdmission { get; }
            public TaskCompletionSource Completion { get; }
            /// <summary>
            /// Set once admission succeeds, and cleared when an attempt ends or the queue pauses.
            /// </summary>
            public bool Prepared;
            /// <summary>
            /// True while a release callback is running; during that time the pump leaves the job
            /// queued.
            /// </summary>
            public bool Releasing;
        }
    }
}
