/*
 * Drains queued metadata mutations (directory creations and moves) one at a time, sends each to
 * the remote API and commits the result locally. Each loop iteration's finally releases
 * _operationGate, so the wait at its start must leave that gate held. OutsideNamespaceGateAsync
 * gives up the same gate around a network call and retakes it afterwards, registering the path in
 * _networkOperations meanwhile.
 */
using DokanNet;
using DokanNetMirror;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace CylaVel;

internal sealed partial class CloudOnlyEngine : ISyncActivitySource, IDisposable, IMirrorHooks, IUpdateParticipant
{
    private async Task DrainMetadataAsync()
    {
        while (true)
        {
            await WaitForBackgroundOperationAsync(_cancellation.Token);
            MetadataMutation? item = null;
            try
            {
                EnsureLocalMoveCheckpoint();
                lock (_stateGate)
                {
                    // The head item is only read here, not dequeued.
                    item = _metadata.FirstOrDefault();
                    if (item is null)
                    {
                        // The break still passes through the finally, so the gate is released on
                        // exit.
                        Interlocked.Exchange(ref _metadataScheduled, 0);
                        break;
                    }
                }
                // A mkdir involves just its own path; any other kind is treated as a move and
                // needs OldPath set.
                string[] paths = item.Kind == "mkdir" ? [item.Path] : [item.OldPath!, item.Path];
                // Any involved path with a network call in flight defers the item by throwing.
                if (paths.Any(HasNetworkOperation)) throw new MetadataPendingException();
                MoveResponse? move = null;
                UpdateQueue(item.Path, item.Kind, SyncQueuePhase.Queued);
                if (item.Kind == "mkdir")
                {
                    var created = await OutsideNamespaceGateWithAdmissionAsync(paths, TransferWorkKind.Namespace, () => UpdateQueue(item.Path, item.Kind, SyncQueuePhase.Syncing), () => _api.CreateDirectoryAsync(item.Path, _cancellation.Token, item.Id));
                    if (created.Error == "device_not_active") throw new DevicePausedException();
                    // Success also requires the server to report exactly the requested path.
                    if (!created.Ok || created.Directory?.Path != item.Path) throw new IOException(created.Error ?? "mkdir_failed");
                    CommitMetadata(item, created, null);
                }
                else
                {
                    await SettleUploadsBeforeMoveAsync(item);
                    if (item.UseSourceSnapshot && item.ExpectedSnapshot is null)
                    {
                        // The snapshot is computed once and persisted, so a later retry sends the
                        // same expected snapshot.
                        lock (_stateGate) item.ExpectedSnapshot = ComputeMoveSourceSnapshot();
                        SaveState();
                    }
                    move = await OutsideNamespaceGateWithAdmissionAsync(paths, TransferWorkKind.Namespace, () => UpdateQueue(item.Path, item.Kind, SyncQueuePhase.Syncing), () => item.ExpectedSnapshot is null
                        ? _api.MoveWithReceiptAsync(item.OldPath!, item.Path, item.Replace, _cancellation.Token, item.Id)
                        : _api.MoveWithSnapshotAsync(item.OldPath!, item.Path, item.Replace, item.Id, item.ExpectedSnapshot, _cancellation.Token));
                    CommitMetadata(item, null, move);
                }
                // A move that reports Applied == false is shown as preserved; a mkdir has no move,
                // so it keeps its kind.
                UpdateQueue(item.Path, move?.Applied == false ? "preserved" : item.Kind, SyncQueuePhase.Done, true);
                Interlocked.Exchange(ref _lastRevision, 0);
            }
            finally { _operationGate.Release(); }
        }
    }
    private async Task<T> OutsideNamespaceGateAsync<T>(string path, Func<Task<T>> send)
    {
        // Continuations run asynchronously so waiters don't resume inline inside the finally
        // below.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_stateGate) _networkOperations.Add(path, completion);
        Interlocked.Increment(ref _namespaceMutationEpoch);
        _operationGate.Release();
        try
        {
            return await send();
        }
        finally
        {
            // The gate is retaken without a cancellation token, so cleanup always finishes and the
            // caller gets the gate back held.
            await _operationGate.WaitAsync(CancellationToken.None);
            lock (_stateGate) _networkOperations.Remove(path);
            completion.TrySetResult();
        }
    }
}
