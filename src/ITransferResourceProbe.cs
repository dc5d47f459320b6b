namespace CylaVel;

/// <summary>
/// Reads the shell-owned resource boundary used for Resource Governor samples.
/// There is intentionally no default probe: a mounted client supplies the
/// mounted-volume reading, while desktop sync supplies ordinary sync-folder
/// usage. Query the drive containing synced.db, not a parent volume root.
/// Free space remains the final filesystem hard stop.
/// </summary>
internal interface ITransferResourceProbe
{
    /// <summary>
    /// Each call returns a fresh sample, and callers must not cache it across transfers.
    /// </summary>
    TransferResourceSample Read();
}
