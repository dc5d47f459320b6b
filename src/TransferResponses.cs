using System.Text.Json.Serialization;

namespace CylaVel;

sealed class UploadResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("file")]
    public RemoteFile? File { get; set; }
}

sealed class DeleteResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("queued")]
    public bool Queued { get; set; }

    [JsonPropertyName("operation_id")]
    public string? OperationId { get; set; }

    [JsonPropertyName("expected_snapshot")]
    public string? ExpectedSnapshot { get; set; }

    /// <summary>
    /// Nullable so an absent field can be told apart from an explicit false.
    /// </summary>
    [JsonPropertyName("applied")]
    public bool? Applied { get; set; }

    [JsonPropertyName("preserved")]
    public bool? Preserved { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

sealed class DirectoryResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("created")]
    public bool? Created { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("directory")]
    public RemoteDirectory? Directory { get; set; }
}

/// <summary>
/// Result of a legacy enrolment with a setup code.
/// </summary>
sealed class EnrollResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = "";

    [JsonPropertyName("device_token")]
    public string DeviceToken { get; set; } = "";

    [JsonPropertyName("drive_id")]
    public string DriveId { get; set; } = "";

    [JsonPropertyName("control_plane")]
    public string? ControlPlane { get; set; }
}

/// <summary>
/// Result of signing a saved device in again: a new token for the same device id.
/// </summary>
sealed class ReconnectResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("device_token")]
    public string DeviceToken { get; set; } = "";

    [JsonPropertyName("control_plane")]
    public string? ControlPlane { get; set; }
}
