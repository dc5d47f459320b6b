/*
 * Exposes update heartbeats plus members to pause, check readiness, prepare with cancellation, and
 * resume afterwards.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CylaVel;

internal interface IUpdateParticipant
{
    event Action<HeartbeatResponse> UpdateHeartbeat;
    void RequestUpdatePause();
    bool CanPrepareUpdate { get; }
    Task<bool> PrepareUpdateAsync(CancellationToken token);
    void ResumeAfterUpdate();
}
