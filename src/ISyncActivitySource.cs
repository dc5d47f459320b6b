using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CylaVel;

/// <summary>
/// Supplies sync telemetry to the UI without the UI observing engine locks or
/// mutable queue instances.
/// </summary>
internal interface ISyncActivitySource : IDisposable
{
    /// <summary>
    /// Carries a status text and a flag; handlers may run off the UI thread.
    /// </summary>
    event Action<string, bool> StatusChanged;
    event Action<long, long> CapacityChanged;
    event Action? QueueSnapshotChanged;
    event Action<string>? StorageModeChanged;
    bool IsSyncPaused { get; }
    bool CanSwitchStorageMode { get; }
    Task<bool> PrepareForStorageModeSwitchAsync(System.Threading.CancellationToken cancellationToken);
    void Start();
    /// <summary>
    /// Returns at most maxItems entries; the overload with total also reports the full queue count
    /// so the UI can show how many were left out.
    /// </summary>
    IReadOnlyList<SyncQueueSnapshot> GetQueueSnapshot(int maxItems = 10);
    IReadOnlyList<SyncQueueSnapshot> GetQueueSnapshot(int maxItems, out int total);
    IReadOnlyDictionary<string, SyncQueueSnapshot> GetAllQueueSnapshots();
}
