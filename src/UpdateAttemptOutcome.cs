namespace CylaVel;

/// <summary>
/// Outcome of one launch attempt. Only Launched may authorize process
/// termination, and only Failed may terminate the helper/UI shell.
/// </summary>
internal enum UpdateAttemptOutcome
{
    /// <summary>
    /// Deferred means nothing was launched, so the running client must continue.
    /// </summary>
    Deferred,
    Failed,
    Cancelled,
    Launched,
    Superseded,
    NotNewer,
    /// <summary>
    /// Ready is the Deferred outcome seen by the caller: the package is verified and kept.
    /// </summary>
    Ready = Deferred
}
