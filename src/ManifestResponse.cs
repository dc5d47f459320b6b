/*
 * Defines the JSON shape of a manifest reply (revision, files, directories and tombstones) and a
 * helper that reduces any storage-mode string to one of two constants.
 */
using System.Text.Json.Serialization;

namespace CylaVel;
static class StorageModes
{
    public const string Sync = "sync";
    public const string CloudOnly = "cloud_only";

    /// <summary>
    /// Only a case-insensitive match of cloud_only yields CloudOnly; null, empty or any other text
    /// falls back to Sync.
    /// </summary>
    public static string Normalize(string? value) =>
        string.Equals(value, CloudOnly, StringComparison.OrdinalIgnoreCase) ? CloudOnly : Sync;
}

sealed class ManifestResponse
{
    [JsonIgnore]
    public bool CompleteNamespace { get; set; }

    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("revision")]
    public long Revision { get; set; }

    [JsonPropertyName("files")]
    public List<RemoteFile> Files { get; set; } = [];

    [JsonPropertyName("directories")]
    public List<RemoteDirectory> Directories { get; set; } = [];

    [JsonPropertyName("tombstones")]
    public List<RemoteTombstone> Tombstones { get; set; } = [];
}
