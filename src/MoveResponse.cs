/*
 * Holds the JSON reply of a move request: its result and revision, an optional expected snapshot,
 * optional preserved and applied flags, and one MovedEntry per moved path with its old and new
 * path and revisions.
 */
using System.Text.Json.Serialization;

namespace CylaVel;

sealed class MoveResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("revision")]
    public long Revision { get; set; }

    [JsonPropertyName("expected_snapshot")]
    public string? ExpectedSnapshot { get; set; }

    /// <summary>
    /// Nullable, so a field absent from the JSON stays null instead of reading as false.
    /// </summary>
    [JsonPropertyName("preserved")]
    public bool? Preserved { get; set; }

    [JsonPropertyName("applied")]
    public bool? Applied { get; set; }

    [JsonPropertyName("entries")]
    public List<MovedEntry>? Entries { get; set; }
}

sealed class MovedEntry
{
    [JsonPropertyName("previous_revision")]
    public long PreviousRevision { get; set; }

    [JsonPropertyName("revision")]
    public long Revision { get; set; }

    [JsonPropertyName("is_directory")]
    public bool IsDirectory { get; set; }

    [JsonPropertyName("old_path")]
    public string OldPath { get; set; } = "";

    [JsonPropertyName("new_path")]
    public string NewPath { get; set; } = "";
}
