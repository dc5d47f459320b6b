/*
 * Runs network work that claims namespace paths, and reclaims the local copy of an opened file
 * once it matches the server record. RunNamespaceTransportAsync records each claimed path in
 * _networkOperations under _stateGate and then releases _operationGate. It waits for the update
 * drain and transfer admission before sending. In its finally it takes _operationGate back before
 * clearing the markers, so a caller must hold that gate on entry and holds it again on return.
 * MaterializePlaceholderAsyncForOpenedFile checks and opens the file under the gate, hashes it
 * with the gate released, then takes the gate again to settle against the current remote revision.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Text.Json;
using System.Windows.Forms;
using DokanNet;
using DokanNetMirror;

namespace CylaVel;

sealed partial class CloudOnlyEngine : ISyncActivitySource, IDisposable, IMirrorHooks, IUpdateParticipant
{
    private async Task<T> RunNamespaceTransportAsync<T>(IEnumerable<string> paths, Func<Task<T>> send, bool foregroundRead = false, TransferWorkKind kind = TransferWorkKind.Upload, Action? admitted = null)
    {
        // Paths are normalized and de-duplicated without regard to case, so "a/b" and "A/B" claim
        // one entry; an empty set is rejected.
        var normalized = paths.Select(Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (normalized.Length == 0) throw new ArgumentException("A namespace operation must own at least one path", nameof(paths));
        // Foreground admission is accepted only for a download of exactly one path.
        if (foregroundRead && (kind != TransferWorkKind.Download || normalized.Length != 1)) throw new ArgumentException("Foreground admission is only for one open file's download", nameof(foregroundRead));
        // Continuations run asynchronously so that code waiting on this task does not run inline
        // inside the finally block below.
        var released = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_stateGate)
        {
            // Every path is checked before any is added, so a conflict leaves no partial claim
            // behind.
            if (normalized.Any(_networkOperations.ContainsKey)) throw new InvalidOperationException("A namespace transport already owns this exact path");
            foreach (var path in normalized) _networkOperations.Add(path, released);
        }
        Interlocked.Increment(ref _namespaceMutationEpoch);
        // The caller's _operationGate is released here so other operations can proceed while this
        // one waits on the network.
        _operationGate.Release();
        TransferAdmission.Lease? admission = null;
        try
        {
            // Foreground reads skip the update drain and use the dedicated open-file admission
            // instead.
            if (!foregroundRead) await _updateDrain.WaitAsync(_cancellation.Token);
            _pressure?.SampleIfDue();
            admission = foregroundRead
                ? await _transfers.EnterOpenFileReadAsync(normalized[0], _cancellation.Token)
                : await _transfers.EnterAsync(kind, normalized, _cancellation.Token);
            // Once admission has accepted this work, issuing the wire request
            // cannot be timed out or canceled. Shutdown drains sends and joins
            // cleanup before suspending updater writers; timing out here would
            // remove the marker and let a desktop mutation overlap an uploader
            // that is still moving its private temporary.
            admitted?.Invoke();
            return await send();
        }
        finally
        {
            admission?.Dispose();
            _pressure?.SampleIfDue();
            // The gate is retaken without cancellation so that the markers are always removed and
            // the caller always gets the gate back, even during shutdown.
            await _operationGate.WaitAsync(CancellationToken.None);
            lock (_stateGate) foreach (var path in normalized) _networkOperations.Remove(path);
            // Waiters are signalled only after the markers are gone.
            released.TrySetResult();
        }
    }

    public async Task MaterializePlaceholderAsyncForOpenedFile(string relative, CancellationToken cancellationToken = default)
    {
        FileStream? openStream = null;
        RemoteFile? remote = null;
        // The finally below releases _operationGate, which pairs with this wait.
        await WaitForBackgroundOperationAsync(cancellationToken);
        try
        {
            EnsureLocalMoveCheckpoint();
            lock (_stateGate) _remoteFiles.TryGetValue(relative, out remote);
            // Nothing is reclaimed when the path is unknown remotely, busy on the network, dirty
            // or open, pending delete, metadata, or queued for upload.
            if (remote is null || HasNetworkOperation(relative) || IsDirtyOrOpen(relative) || IsPendingDelete(relative) || IsMetadataPath(relative) || _uploads.Find(relative) is not null) return;
            var path = FullPath(relative);
            if (!File.Exists(path)) return;
            var attributes = CacheSparseWriter.Attributes(path);
            // A file that is already sparse or a reparse point has no local content to release.
            if ((attributes & (FileAttributes.SparseFile | FileAttributes.ReparsePoint)) != 0) return;
            // FileShare.None keeps the file exclusive while the gate is released for hashing.
            openStream = new FileStream(path, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.None, 128 * 1024, useAsync: false);
        }
        finally { _operationGate.Release(); }
        using (openStream)
        {
            var openHash = Convert.ToHexString(await SHA256.HashDataAsync(openStream!, cancellationToken));
            // If the size or hash differs, the local copy is kept and marked as unverified rather
            // than released.
            if (openStream!.Length != remote!.Size || !string.Equals(openHash, remote.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                lock (_stateGate) _unverifiedOnlineCache.Add(relative);
                StatusChanged?.Invoke("เก็บสำเนาในเครื่องไว้ก่อน เนื่องจากข้อมูลยังไม่ตรงกับรุ่นบนเซิร์ฟเวอร์", false);
            }
            else
            {
                await _operationGate.WaitAsync(cancellationToken);
                try
                {
                    if (!CanAccessDrive)
                    {
                        // While the drive cannot be accessed, a reclaim time ten seconds ahead is
                        // recorded and nothing is released.
                        _onlineReclaims[relative] = DateTime.UtcNow.AddSeconds(10);
                        return;
                    }
                    // These checks run again because the state may have changed during hashing.
                    if (HasNetworkOperation(relative) || IsDirtyOrOpen(relative) || IsPendingDelete(relative) || IsMetadataPath(relative) || _uploads.Find(relative) is not null) return;
                    lock (_stateGate)
                    {
                        // The open-file placeholder pin can remain active after
                        // an applied remote-only update.  Keep the low-level
                        // open handle outside _stateGate, and settle against the
                        // current revision inside the same short transaction that
                        // removes the pin and cache marker.
                        if (!_remoteFiles.TryGetValue(relative, out var currentRemote)
                            || currentRemote.Revision != remote.Revision
                            || currentRemote.Size != remote.Size
                            || currentRemote.Sha256 != remote.Sha256) return;
                        _materialized.Remove(relative);
                        _baseRevisions.Remove(relative);
                        _unverifiedOnlineCache.Remove(relative);
                    }
                    // The content is released through the same exclusive stream that was hashed,
                    // outside _stateGate.
                    SparsePlaceholder.ReleaseVerifiedContent(openStream);
                }
                finally { _operationGate.Release(); }
            }
        }
    }
}
