/*
 * Adjusts three transfer concurrency limits (deletes, data, large) from periodic resource samples,
 * delete timings and transport errors, and picks the most urgent sync queue entries to show.
 * TransferPressure keeps all mutable state behind one lock. SampleIfDue probes at most once per 5
 * seconds, cuts limits at once under pressure, and raises them a step only after three healthy
 * samples in a row outside a hold window. RecordSuccess and RecordFailure feed fast-delete counts
 * and 30-second holds into that same state. TrayQueueProjector uses a bounded heap so it never
 * sorts the whole queue.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace CylaVel;

/// <summary>
/// A null field means that value was not measured; CpuBusy only counts when it lies between 0 and
/// 1.
/// </summary>
internal readonly record struct TransferResourceSample(
    double? CpuBusy,
    long? AvailableMemory,
    long? TotalMemory,
    long? CacheFree);

/// <summary>
/// Samples counts the sampling passes that got past the 5-second throttle, including passes where
/// the probe failed.
/// </summary>
internal readonly record struct TransferPressureState(
    int Deletes,
    int Data,
    int Large,
    string Reason,
    int Samples);

internal sealed class TransferPressure
{
    private const long MiB = 1024L * 1024L;
    public TransferPressure(
        TransferAdmission admission,
        ITransferResourceProbe probe,
        Func<TimeSpan>? clock = null)
    {
        _admission = admission;
        _probe = probe;
        var start = Stopwatch.GetTimestamp();
        // The default clock is the time elapsed since construction; all windows below compare
        // values from this one clock.
        _clock = clock ?? (() => Stopwatch.GetElapsedTime(start));
    }

    public TransferPressureState State
    {
        get
        {
            lock (_gate) return _state;
        }
    }

    public void SampleIfDue()
    {
        lock (_gate)
        {
            var now = _clock();
            // Throttle: a call within 5 seconds of the last sample does nothing and does not count
            // as a sample.
            if (_lastSample is { } previous && now - previous < TimeSpan.FromSeconds(5)) return;
            // A gap of more than 30 seconds resets the streak counters, so old samples never
            // combine with new ones.
            if (_lastSample is { } elapsed && now - elapsed > TimeSpan.FromSeconds(30))
            {
                _healthySamples = 0;
                _busySamples = 0;
                _fastDeletes = 0;
            }
            _lastSample = now;
            _state = _state with { Samples = _state.Samples + 1 };
            if (_lastFastDelete is { } lastFast && now - lastFast > TimeSpan.FromSeconds(30)) _fastDeletes = 0;
            TransferResourceSample sample;
            try
            {
                sample = _probe.Read();
            }
            catch (Exception)
            {
                _healthySamples = 0;
                _busySamples = 0;
                _fastDeletes = 0;
                // A failed probe keeps the current limits and only clears the streaks.
                _state = _state with { Reason = "measurement_unavailable" };
                return;
            }
            // Memory counts as measured only when total is positive and 0 <= available <= total.
            // Unmeasured values never cause pressure and never count as healthy.
            var measured = sample.TotalMemory is > 0L && sample.AvailableMemory is >= 0L
                           && sample.AvailableMemory.Value <= sample.TotalMemory.Value;
            var cacheMeasured = sample.CacheFree is >= 0L;
            var cpuMeasured = sample.CpuBusy is >= 0d and <= 1d;
            // Critical means below 512 MiB or below 5% of total. With 16 GiB total, 5% is about
            // 819 MiB, so 700 MiB available is critical.
            var memoryPressure = measured && (sample.AvailableMemory!.Value < 512L * MiB
                || sample.AvailableMemory.Value < sample.TotalMemory!.Value * 0.05);
            var cachePressure = cacheMeasured && sample.CacheFree!.Value < 256L * MiB;
            var strongMemoryPressure = measured && (sample.AvailableMemory!.Value < 1024L * MiB
                || sample.AvailableMemory.Value < sample.TotalMemory!.Value * 0.10);
            var strongCachePressure = cacheMeasured && sample.CacheFree!.Value < 1024L * MiB;
            // The counter is capped at 2, so CPU pressure needs two busy samples in a row, and any
            // calmer or unmeasured sample resets it.
            _busySamples = cpuMeasured && sample.CpuBusy!.Value >= 0.9 ? Math.Min(2, _busySamples + 1) : 0;
            if (memoryPressure || cachePressure)
            {
                // Reduce only lowers limits, so a cap of 2/1/1 cannot raise a lower current value.
                Reduce(2, 1, 1, memoryPressure ? "memory_critical" : "cache_critical");
                return;
            }
            if (strongMemoryPressure || strongCachePressure || _busySamples >= 2)
            {
                // Strong cache pressure on its own keeps up to 4 deletes; any memory or CPU cause
                // caps deletes at 2.
                Reduce(strongCachePressure && !strongMemoryPressure && _busySamples < 2 ? 4 : 2, 2, 1,
                    strongMemoryPressure ? "memory_pressure"
                    : strongCachePressure ? "cache_pressure" : "cpu_pressure");
                return;
            }
            // During a hold set by a slow delete or a transport error, limits may stay or fall but
            // never grow.
            if (now < _holdUntil)
            {
                _healthySamples = 0;
                return;
            }
            var healthy = measured && cacheMeasured && cpuMeasured
                && sample.CpuBusy!.Value < 0.7
                && sample.AvailableMemory!.Value >= 1536L * MiB
                && sample.AvailableMemory.Value >= sample.TotalMemory!.Value * 0.15
                && sample.CacheFree!.Value >= 2L * 1024L * MiB;
            if (!healthy)
            {
                _healthySamples = 0;
                _state = _state with { Reason = "holding_limits" };
                return;
            }
            _healthySamples++;
            // Growth needs three healthy samples in a row, so at least about 15 seconds between
            // steps.
            if (_healthySamples < 3) return;
            _healthySamples = 0;
            var deletes = Math.Min(4, _state.Deletes + 1);
            // Deletes go past 4, up to 8, only when at least 8 recent fast deletes meet at least 8
            // deletes waiting. That fast-delete count then starts again.
            if (_state.Deletes >= 4)
            {
                deletes = _state.Deletes;
                if (_fastDeletes >= 8 && _admission.WaitingDeletes >= 8)
                {
                    deletes = Math.Min(8, deletes + 1);
                    _fastDeletes = 0;
                }
            }
            var data = Math.Min(4, _state.Data + 1);
            // Data grows by one up to 4. Large becomes 2 once data reaches 3, for example when it
            // steps from 2 to 3.
            Apply(deletes, data, data >= 3 ? 2 : 1, "healthy");
        }
    }

    public void RecordSuccess(TransferWorkKind kind, TimeSpan elapsed)
    {
        if (kind != TransferWorkKind.Delete) return;
        lock (_gate)
        {
            // A delete taking 0 to 1 second counts as fast. A count older than 30 seconds restarts
            // first, and the count is capped at 64.
            if (elapsed >= TimeSpan.Zero && elapsed <= TimeSpan.FromSeconds(1))
            {
                var now = _clock();
                if (_lastFastDelete is { } last && now - last > TimeSpan.FromSeconds(30)) _fastDeletes = 0;
                _lastFastDelete = now;
                _fastDeletes = Math.Min(64, _fastDeletes + 1);
                return;
            }
            _fastDeletes = 0;
            // Deletes taking between 1 and 2 seconds only clear the fast count. Deletes taking 2
            // seconds or more also start a hold.
            if (elapsed >= TimeSpan.FromSeconds(2))
            {
                _holdUntil = _clock() + TimeSpan.FromSeconds(30);
                _healthySamples = 0;
                // This removes any delete burst above 4 but leaves the data and large limits as
                // they are.
                Apply(Math.Min(4, _state.Deletes), _state.Data, _state.Large, "slow_delete");
            }
        }
    }

    public void RecordFailure(Exception error)
    {
        // Only HTTP 429, 502, 503 and 504 count as transport pressure; every other error is
        // ignored.
        if (error is not HttpRequestException
            {
                StatusCode: (System.Net.HttpStatusCode)429 or System.Net.HttpStatusCode.BadGateway
                    or System.Net.HttpStatusCode.ServiceUnavailable or System.Net.HttpStatusCode.GatewayTimeout
            }) return;
        lock (_gate)
        {
            _holdUntil = _clock() + TimeSpan.FromSeconds(30);
            Reduce(2, 2, 1, "transport_pressure");
        }
    }

    private void Reduce(int deletes, int data, int large, string reason)
    {
        _healthySamples = 0;
        _fastDeletes = 0;
        Apply(Math.Min(_state.Deletes, deletes), Math.Min(_state.Data, data), Math.Min(_state.Large, large), reason);
    }

    private void Apply(int deletes, int data, int large, string reason)
    {
        // SetLimits is called only when a limit actually changes, but the reason is always
        // updated.
        if (_state.Deletes != deletes || _state.Data != data || _state.Large != large)
            _admission.SetLimits(deletes, data, large);
        _state = new TransferPressureState(deletes, data, large, reason, _state.Samples);
    }

    private readonly TransferAdmission _admission;
    private readonly ITransferResourceProbe _probe;
    private readonly Func<TimeSpan> _clock;
    private readonly object _gate = new();
    /// <summary>
    /// The starting limits are 4 deletes, 4 data and 2 large.
    /// </summary>
    private TransferPressureState _state = new(4, 4, 2, "initial", 0);
    private TimeSpan? _lastSample;
    private TimeSpan? _lastFastDelete;
    /// <summary>
    /// The default of zero means no hold is active at start.
    /// </summary>
    private TimeSpan _holdUntil;
    private int _busySamples;
    private int _healthySamples;
    private int _fastDeletes;
}

internal static class TrayQueueProjector
{
    public static IReadOnlyList<SyncQueueSnapshot> Select(
        IReadOnlyDictionary<string, SyncQueueSnapshot> snapshots, int limit, out int total)
        => Select(snapshots.Values, limit, out total);

    /// <summary>
    /// Returns up to limit entries, most urgent first. total counts the unexpired entries that are
    /// not Done, or all unexpired entries if every one is Done.
    /// </summary>
    public static IReadOnlyList<SyncQueueSnapshot> Select(
        IEnumerable<SyncQueueSnapshot> snapshots, int limit, out int total)
    {
        var now = DateTime.UtcNow;
        var candidates = Math.Max(0, limit);
        // The heap root is the least urgent kept entry, so EnqueueDequeue drops the weakest of the
        // kept entries plus the new one.
        var bounded = new PriorityQueue<SyncQueueSnapshot, Rank>(WorstFirst);
        var all = 0;
        var pending = 0;
        var sequence = 0L;
        foreach (var snapshot in snapshots)
        {
            // Expired entries are neither counted nor shown.
            if (snapshot.ExpireAtUtc is { } expireAt && expireAt <= now) continue;
            all++;
            if (snapshot.Phase != SyncQueuePhase.Done) pending++;
            // With a limit of zero or less, entries are still counted but never ranked.
            if (candidates == 0) continue;
            var rank = new Rank(Priority(snapshot.Phase), snapshot.UpdatedAt.Ticks, snapshot.RelativePath, sequence++);
            if (bounded.Count < candidates) bounded.Enqueue(snapshot, rank);
            else bounded.EnqueueDequeue(snapshot, rank);
        }
        total = pending > 0 ? pending : all;
        var worst = new SyncQueueSnapshot[bounded.Count];
        // Dequeuing goes from least to most urgent, so filling the array from the end puts the
        // most urgent entry at index 0.
        for (var index = worst.Length - 1; index >= 0; index--) worst[index] = bounded.Dequeue();
        return worst;
    }

    /// <summary>
    /// A lower number means more urgent; Done and any other phase share 3.
    /// </summary>
    private static int Priority(SyncQueuePhase phase) => phase switch
    {
        SyncQueuePhase.Syncing => 0,
        SyncQueuePhase.Queued => 1,
        SyncQueuePhase.Failed => 2,
        _ => 3,
    };

    private static readonly IComparer<Rank> WorstFirst = Comparer<Rank>.Create((a, b) =>
    {
        // The order runs from the least urgent to the most: higher phase first, then older update,
        // then path in reverse order ignoring case, then later sequence.
        var order = b.Phase.CompareTo(a.Phase);
        if (order != 0) return order;
        order = a.UpdatedTicks.CompareTo(b.UpdatedTicks);
        if (order != 0) return order;
        order = StringComparer.OrdinalIgnoreCase.Compare(b.Path, a.Path);
        return order != 0 ? order : b.Sequence.CompareTo(a.Sequence);
    });

    /// <summary>
    /// Sequence breaks ties between otherwise equal entries by the order they arrived in.
    /// </summary>
    private readonly record struct Rank(int Phase, long UpdatedTicks, string Path, long Sequence);
}
