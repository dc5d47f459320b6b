namespace CylaVel;

/// <summary>
/// The saved identity of this device: who it is, where its server is and how it connects.
/// </summary>
sealed class DeviceCredentials
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string Token { get; set; } = "";
    public string ServerBaseUrl { get; set; } = "";
    public string SyncPath { get; set; } = "";
    /// <summary>
    /// "legacy" or "postgres"; AgentConnection refuses anything else.
    /// </summary>
    public string ControlPlane { get; set; } = "";
    public string DriveId { get; set; } = "";
}
