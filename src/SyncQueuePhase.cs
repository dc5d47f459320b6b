/*
 * Waiting and Uploaded are aliases that share the values of Queued and Done.
 */
namespace CylaVel;

internal enum SyncQueuePhase { Queued, Syncing, Done, Failed, Indexed, Waiting = Queued, Uploaded = Done }
