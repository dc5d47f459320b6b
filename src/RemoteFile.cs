using System.Text.Json.Serialization;

namespace CylaVel;

/// <summary>
/// One server generation of a file, as manifests, change events and upload receipts carry it.
/// </summary>
sealed class RemoteFile
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("revision")]
    public long Revision { get; set; }

    /// <summary>
    /// Zero when the server sends no time.
    /// </summary>
    [JsonPropertyName("mtime")]
    public long ModifiedUnixSeconds { get; set; }

    public RemoteFile Copy() => (RemoteFile)MemberwiseClone();
}

sealed class RemoteDirectory
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("revision")]
    public long Revision { get; set; }
}

sealed class RemoteTombstone
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("revision")]
    public long Revision { get; set; }

    [JsonPropertyName("is_directory")]
    public bool IsDirectory { get; set; }
}
