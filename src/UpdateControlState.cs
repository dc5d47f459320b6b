using System.Text.Json;

namespace CylaVel;

/// <summary>
/// The part of a heartbeat the update workflow reads: whether the device is active, whether the
/// server offers only the control channel, and the update it assigns.
/// </summary>
internal sealed class UpdateControlState
{
    public bool Ok { get; set; }
    public string? Status { get; set; }
    /// <summary>
    /// The server answers the update channel while the drive itself is not active yet.
    /// </summary>
    public bool ControlOnly { get; set; }
    public ClientUpdateCommand? ClientUpdate { get; set; }

    public static UpdateControlState FromHeartbeat(HeartbeatResponse heartbeat) =>
        new() { Ok = heartbeat.Ok, Status = heartbeat.Status, ClientUpdate = heartbeat.ClientUpdate };

    /// <summary>
    /// ok and status are required; a client_update that is present and not null must be a whole
    /// command object.
    /// </summary>
    public static UpdateControlState ParsePostgres(JsonElement root)
    {
        var state = new UpdateControlState
        {
            Ok = root.GetProperty("ok").GetBoolean(),
            Status = root.GetProperty("status").GetString(),
            ControlOnly = root.TryGetProperty("control_only_protocol", out var controlOnly) && controlOnly.GetInt32() == 1
        };
        if (root.TryGetProperty("client_update", out var update) && update.ValueKind != JsonValueKind.Null)
            state.ClientUpdate = update.Deserialize<ClientUpdateCommand>() ?? throw new InvalidDataException("Invalid client update");
        return state;
    }
}

/// <summary>
/// Keeps every heartbeat of a connection bound to the drive its credentials name.
/// </summary>
internal sealed class PostgresDriveBinding(string driveId)
{
    /// <summary>
    /// The lenient pass refuses only a drive_id that names another drive; the strict pass, run
    /// once the drive is eligible, also requires the field.
    /// </summary>
    public void Validate(JsonElement heartbeatRoot, bool strict)
    {
        if (!heartbeatRoot.TryGetProperty("drive_id", out var value) || value.ValueKind == JsonValueKind.Null)
        {
            if (strict) throw new InvalidDataException("Heartbeat does not name its drive");
            return;
        }
        var drive = value.GetString() ?? "";
        if (!Guid.TryParseExact(drive, "D", out _) || (driveId.Length != 0 && drive != driveId))
            throw new InvalidDataException("Heartbeat belongs to another drive");
    }
}

internal static class PostgresUploadControl
{
    /// <summary>
    /// The v2 upload control (begin, inspect, parts, complete).
    /// </summary>
    public const string Route = "/api/v2/upload.php";
}

internal static class TransferIntegrity
{
    /// <summary>
    /// Throws unless the local file has exactly the remote generation's size and SHA-256.
    /// </summary>
    public static async Task VerifyAsync(string localPath, RemoteFile expected, CancellationToken cancellationToken)
    {
        using var stream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        if (stream.Length != expected.Size) throw new IOException("Downloaded file size differs from the cloud copy");
        var digest = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken));
        if (!digest.Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Downloaded file checksum differs from the cloud copy");
    }
}
