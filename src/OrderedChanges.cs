using System.Buffers.Binary;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;

namespace CylaVel;

/// <summary>Metadata-service position in the ordered change log.</summary>
sealed record ChangeCursor(
	[property: System.Text.Json.Serialization.JsonPropertyName("revision")] long Revision,
	[property: System.Text.Json.Serialization.JsonPropertyName("event_id")] long EventId)
{
	/// <summary>
	/// Revision 0 with event id 0 orders at or before any cursor with non-negative parts.
	/// </summary>
	public static readonly ChangeCursor Beginning = new(0, 0);

	/// <summary>
	/// Orders by Revision first and uses EventId only to break ties, so (5, 900) sorts before (6,
	/// 1). The record does not declare IComparable, so sorting APIs will not find this method on
	/// their own.
	/// </summary>
	public int CompareTo(ChangeCursor other)
	{
		if (Revision != other.Revision) return Revision.CompareTo(other.Revision);
		return EventId.CompareTo(other.EventId);
	}
}

/// <summary>Ordered change-feed entry returned by the metadata service.</summary>
sealed record OrderedChange(
	long Id,
	long Revision,
	string Type,
	JsonElement Entry)
{
	/// <summary>
	/// Derived from Revision and Id, so it is left out of JSON to avoid storing the position twice.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public ChangeCursor Cursor => new(Revision, Id);

	/// <summary>
	/// Throws when the entry has no "path" property or is not an object. The null-forgiving
	/// operator hides a JSON null.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public string Path => Entry.GetProperty("path").GetString()!;
}

/// <summary>A cursor page. `Through` is a complete applied prefix, even when `More` is true.</summary>
sealed record ChangePage(long Through, bool More, ChangeCursor Cursor, OrderedChange[] Events);

/// <summary>Durable token for fetching a consistent compacted namespace base after history expiry.</summary>
sealed record NamespaceRebasePlan(
	string Id,
	long Through,
	long EntryCount,
	ChangeCursor Floor,
	ChangeCursor ResumeCursor,
	DateTimeOffset ExpiresAt);

/// <summary>A deterministic namespace entry in a rebase snapshot. It has no cursor id—it is not the change log.</summary>
sealed record NamespaceRebaseEntry(long Ordinal, string Type, JsonElement Entry)
{
	[System.Text.Json.Serialization.JsonIgnore]
	public string Path => Entry.GetProperty("path").GetString()!;

	/// <summary>
	/// Throws when "revision" is missing or does not fit in a long.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public long Revision => Entry.GetProperty("revision").GetInt64();
}

/// <summary>A bounded page from a sticky rebase snapshot. It carries no new-truth cursor.</summary>
sealed record NamespaceRebasePage(NamespaceRebasePlan Plan, long Cursor, bool More, NamespaceRebaseEntry[] Entries);

/// <summary>Ordered history cannot provide a complete prefix; complete namespace rebase is required.</summary>
sealed class ChangeHistoryExpiredException(NamespaceRebasePlan plan) : IOException("Ordered change history requires a namespace rebase")
{
	public NamespaceRebasePlan Plan { get; } = plan;
}
