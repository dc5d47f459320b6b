/*
 * Defines four named states, starting at None with value zero.
 */
namespace CylaVel;

internal enum ControlPlaneBridgeRecovery
{
    None,
    LegacyRestored,
    PostgresConfirmationPending,
    Blocked,
}
