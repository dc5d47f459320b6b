/*
 * Turns the server's heartbeat reply, and any client update assigned in it, into mutable classes
 * that System.Text.Json fills by the snake_case names given in JsonPropertyName; a field the reply
 * leaves out keeps its default, so numbers read 0, flags read false and the strings initialised
 * here read "" rather than null.
 */
using System.Text.Json.Serialization;

namespace CylaVel;

sealed class HeartbeatResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("revision")]
    public long Revision { get; set; }

    [JsonPropertyName("storage_mode")]
    public string StorageMode { get; set; } = "";

    [JsonPropertyName("mode_selection_required")]
    public bool ModeSelectionRequired { get; set; }

    /// <summary>
    /// Null when the reply leaves the list out; InitialDriveModePolicy.SelectDefault accepts this
    /// array, picks cloud-only before sync, and throws on null or on neither mode.
    /// </summary>
    [JsonPropertyName("supported_storage_modes")]
    public string[]? SupportedStorageModes { get; set; }

    /// <summary>
    /// A missing quota reads 0, and DriveMount.UpdateQuota ignores any quota of zero or below,
    /// keeping the capacity it last stored.
    /// </summary>
    [JsonPropertyName("quota_bytes")]
    public long QuotaBytes { get; set; }

    [JsonPropertyName("used_bytes")]
    public long UsedBytes { get; set; }

    /// <summary>
    /// Each protocol number reads 0 when the reply omits it.
    /// </summary>
    [JsonPropertyName("online_read_protocol")]
    public int OnlineReadProtocol { get; set; }

    [JsonPropertyName("direct_upload_protocol")]
    public int DirectUploadProtocol { get; set; }

    [JsonPropertyName("direct_read_window_protocol")]
    public int DirectReadWindowProtocol { get; set; }

    [JsonPropertyName("direct_read_window_bytes")]
    public int DirectReadWindowBytes { get; set; }

    [JsonPropertyName("object_endpoint")]
    public string ObjectEndpoint { get; set; } = "";

    [JsonPropertyName("object_bucket")]
    public string ObjectBucket { get; set; } = "";

    /// <summary>
    /// Null when no update is assigned to this device.
    /// </summary>
    [JsonPropertyName("client_update")]
    public ClientUpdateCommand? ClientUpdate { get; set; }
}

/// <summary>
/// A client update the server assigns; AutomaticUpdate.Validate checks every field before use.
/// </summary>
sealed class ClientUpdateCommand
{
    [JsonPropertyName("command_id")]
    public string CommandId { get; set; } = "";

    [JsonPropertyName("target_version")]
    public string TargetVersion { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    /// <summary>
    /// Sizes are long, so an update larger than int.MaxValue bytes still deserializes.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; set; } = "";
}
