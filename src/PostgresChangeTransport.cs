/*
 * Fetches one bounded page of ordered changes from a control origin over HTTP and turns the JSON
 * body into a ChangePage or a namespace rebase signal, rejecting anything malformed. FetchAsync
 * checks the cursor and origin, builds the query, refuses redirects and oversize bodies, then
 * hands the buffered bytes to Parse. Parse and ParseRebasePage read the JSON, convert expected
 * parsing exceptions into InvalidDataException, and run Validate or ValidateRebasePage. These
 * check ordering, windows and cursors, and share ValidateNamespaceEntry and ValidatePath for each
 * entry. When history has expired, Parse throws ChangeHistoryExpiredException carrying a rebase
 * plan whose floor lies strictly after the requested cursor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CylaVel;

internal static class PostgresChangeTransport {
    /// <summary>
    /// Upper bound of 4,194,304 bytes on a change or rebase body, enforced both while streaming and
    /// again in the parsers.
    /// </summary>
    internal const int MaximumResponseBytes = 4 * 1024 * 1024;
    public static async Task<ChangePage> FetchAsync(
        HttpClient control, string origin, ChangeCursor cursor,
        long? through, int limit, CancellationToken cancellationToken) {
        ValidateCursor(cursor);
        // Limit must be 1 to 1,000, and an explicit through may not precede the cursor revision,
        // e.g. revision 50 with through 40 fails before any request is sent.
        if (limit is < 1 or > 1_000 || (through.HasValue
            && through.Value < cursor.Revision)) {
            throw new InvalidDataException("Invalid change request");
        }
        var base_ = ValidateOrigin(origin);
        // For revision 5, event 12 and limit 100 this yields
        // /api/v2/changes.php?revision=5&event_id=12&limit=100, and &through=N is appended only
        // when through has a value.
        Uri uri = new(base_, $"/api/v2/changes.php?revision={cursor.Revision}"
            + $"&event_id={cursor.EventId}&limit={limit}"
            + (through.HasValue ? $"&through={through.Value}" : ""));
        using HttpRequestMessage request = new(HttpMethod.Get, uri);
        using HttpResponseMessage response = await control.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // If the handler followed a redirect, the final request URI no longer matches the one
        // built here, so the page is refused.
        if (response.RequestMessage?.RequestUri != uri) {
            throw new InvalidDataException("Change response redirected");
        }
        response.EnsureSuccessStatusCode();
        // A declared length lets oversize pages fail early, but a missing or understated header is
        // still caught by the streaming loop below.
        if (response.Content.Headers.ContentLength
            > MaximumResponseBytes) {
            throw new InvalidDataException("Change page too large");
        }
        using Stream input = await response.Content.ReadAsStreamAsync(
            cancellationToken);
        using MemoryStream output = new();
        byte[] buffer = new byte[16 * 1024];
        while (true) {
            int read = await input.ReadAsync(buffer, cancellationToken);
            if (read == 0) break;
            // The check runs before writing, so the buffer never holds more than
            // MaximumResponseBytes; a body of exactly 4 MiB passes and one byte more fails.
            if (output.Length + read > MaximumResponseBytes) {
                throw new InvalidDataException("Change page too large");
            }
            output.Write(buffer, 0, read);
        }
        return Parse(output.ToArray(), cursor, through, limit);
    }

    internal static Uri ValidateOrigin(string origin) {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out Uri? uri)
            || uri.UserInfo.Length != 0 || uri.AbsolutePath != "/"
            || uri.Query.Length != 0 || uri.Fragment.Length != 0
            || (uri.Scheme != "https" && (uri.Scheme != "http"
            || !uri.IsLoopback))) {
            throw new InvalidDataException("Invalid control origin");
        }
        return uri;
    }

    internal static ChangePage Parse(byte[] body,
        ChangeCursor requested, long? through, int limit) {
        try {
            // Repeats the size cap so callers passing bytes directly get the same limit as
            // FetchAsync.
            if (body.Length > MaximumResponseBytes) {
                throw new InvalidDataException("Change page too large");
            }
            using JsonDocument document = JsonDocument.Parse(body);
            SyncStateStorage.RejectDuplicateProperties(document.RootElement);
            JsonElement root = document.RootElement;
            if (!root.GetProperty("ok").GetBoolean()) {
                throw new InvalidDataException("Change page failed");
            }
            if (root.TryGetProperty("rebase_required",
                out JsonElement required) && required.GetBoolean()) {
                NamespaceRebasePlan plan = ParseRebasePlan(root.GetProperty("rebase"));
                // The floor must lie strictly after the requested cursor; an equal or earlier
                // floor is reported as invalid data rather than as expired history.
                if (plan.Floor.CompareTo(requested) <= 0) {
                    throw new InvalidDataException(
                        "Rebase floor does not follow requested cursor");
                }
                throw new ChangeHistoryExpiredException(plan);
            }
            JsonElement cursor = root.GetProperty("cursor");
            ChangeCursor next = new(cursor.GetProperty("revision")
                .GetInt64(), cursor.GetProperty("event_id").GetInt64());
            var events = root.GetProperty("events").EnumerateArray()
                .Select(item => new OrderedChange(
                    item.GetProperty("id").GetInt64(),
                    item.GetProperty("revision").GetInt64(),
                    item.GetProperty("type").GetString()!,
                    item.GetProperty("entry").Clone())).ToArray();
            var page = new ChangePage(root.GetProperty("through").GetInt64(),
                root.GetProperty("more").GetBoolean(), next, events);
            Validate(page, requested, through, limit);
            return page;
        } catch (Exception exception) when (
            exception is JsonException or KeyNotFoundException
            or InvalidOperationException or FormatException
            or OverflowException or ArgumentException) {
            throw new InvalidDataException("Invalid ordered change response",
                exception);
        }
    }

    internal static NamespaceRebasePage ParseRebasePage(byte[] body,
        string requestedId, long after, int limit) {
        try {
            if (body.Length > MaximumResponseBytes) {
                throw new InvalidDataException(
                    "Namespace rebase page too large");
            }
            using JsonDocument document = JsonDocument.Parse(body);
            SyncStateStorage.RejectDuplicateProperties(document.RootElement);
            JsonElement root = document.RootElement;
            if (!root.GetProperty("ok").GetBoolean()) {
                throw new InvalidDataException(
                    "Namespace rebase page failed");
            }
            NamespaceRebasePlan plan = ParseRebasePlan(
                root.GetProperty("rebase"));
            if (!string.Equals(plan.Id, requestedId,
                StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException(
                    "Namespace rebase identity changed");
            }
            long cursor = root.GetProperty("cursor").GetInt64();
            var entries = root.GetProperty("entries").EnumerateArray()
                .Select(item => new NamespaceRebaseEntry(
                    item.GetProperty("ordinal").GetInt64(),
                    item.GetProperty("type").GetString()!,
                    item.GetProperty("entry").Clone())).ToArray();
            var page = new NamespaceRebasePage(plan, cursor,
                root.GetProperty("more").GetBoolean(), entries);
            ValidateRebasePage(page, after, limit);
            return page;
        } catch (ChangeHistoryExpiredException) {
            throw;
        } catch (Exception exception) when (
            exception is JsonException or KeyNotFoundException
            or InvalidOperationException or FormatException
            or OverflowException or ArgumentException) {
            throw new InvalidDataException(
                "Invalid namespace rebase response", exception);
        }
    }

    internal static NamespaceRebasePlan ParseRebasePlan(
        JsonElement node) {
        // Requires the hyphenated "D" GUID form and stores it lower-cased, which is why the
        // identity check in ParseRebasePage compares ignoring case.
        string raw = node.GetProperty("id").GetString() ?? "";
        if (!Guid.TryParseExact(raw, "D", out _)) {
            throw new InvalidDataException("Invalid namespace rebase id");
        }
        JsonElement floor = node.GetProperty("floor");
        JsonElement resume = node.GetProperty("resume_cursor");
        var plan = new NamespaceRebasePlan(
            raw.ToLowerInvariant(),
            node.GetProperty("through").GetInt64(),
            node.GetProperty("entry_count").GetInt64(),
            new ChangeCursor(floor.GetProperty("revision").GetInt64(),
                floor.GetProperty("event_id").GetInt64()),
            new ChangeCursor(resume.GetProperty("revision").GetInt64(),
                resume.GetProperty("event_id").GetInt64()),
            DateTimeOffset.Parse(
                node.GetProperty("expires_at").GetString()!,
                null, System.Globalization.DateTimeStyles.RoundtripKind));
        ValidateCursor(plan.Floor);
        ValidateCursor(plan.ResumeCursor);
        // The resume cursor must not precede the floor, its revision may not exceed Through, and
        // expiry must be stated in UTC, so an offset of +02:00 is rejected.
        if (plan.Through < 0 || plan.EntryCount < 0
            || plan.ResumeCursor.CompareTo(plan.Floor) < 0
            || plan.ResumeCursor.Revision > plan.Through
            || plan.ExpiresAt.Offset != TimeSpan.Zero) {
            throw new InvalidDataException("Invalid namespace rebase plan");
        }
        return plan;
    }

    internal static void ValidateRebasePage(NamespaceRebasePage page,
        long after, int limit) {
        // Cursor counts entries consumed and must stay within 0..EntryCount; a page marked More
        // must be exactly limit entries long.
        if (after < 0 || limit is < 1 or > 1_000
            || page.Cursor < after || page.Cursor > page.Plan.EntryCount
            || page.Entries == null || page.Entries.Length > limit
            || (page.More && page.Entries.Length != limit)) {
            throw new InvalidDataException(
                "Inconsistent namespace rebase window");
        }
        long expected = after;
        foreach (NamespaceRebaseEntry item in page.Entries) {
            // Ordinals must run consecutively from after + 1, e.g. after 200 with limit 100
            // expects ordinals 201 through 300.
            if (item == null || item.Ordinal != ++expected
                || item.Entry.ValueKind != JsonValueKind.Object
                || item.Revision <= 0
                || item.Revision > page.Plan.Through) {
                throw new InvalidDataException(
                    "Invalid namespace rebase entry");
            }
            ValidateNamespaceEntry(item.Type, item.Entry, item.Path,
                item.Revision);
            // Checked after the shared entry validation, so a tombstone is first validated and
            // then still rejected, since a snapshot only lists live entries.
            if (item.Type == "tombstone") {
                throw new InvalidDataException(
                    "Rebase snapshot cannot contain tombstones");
            }
        }
        // Continuing the example, the cursor must be 300; with More it must also be below
        // EntryCount, and without More it must equal EntryCount exactly.
        if (page.Cursor != expected
            || (page.More && page.Cursor >= page.Plan.EntryCount)
            || (!page.More && page.Cursor != page.Plan.EntryCount)) {
            throw new InvalidDataException(
                "Namespace rebase cursor skips entries");
        }
    }

    internal static void ValidateCursor(ChangeCursor cursor) {
        // Revision 0 is allowed only as the starting cursor (0, 0); any event id alongside
        // revision 0 is refused.
        if (cursor == null || cursor.Revision < 0
            || cursor.EventId < 0
            || (cursor.Revision == 0 && cursor.EventId != 0)) {
            throw new InvalidDataException("Invalid change cursor");
        }
    }

    internal static void Validate(ChangePage page,
        ChangeCursor requested, long? through, int limit) {
        ValidateCursor(requested);
        ValidateCursor(page.Cursor);
        // If the caller fixed a through, the server must echo the same value; otherwise Through
        // may not fall below the requested revision.
        if (limit is < 1 or > 1_000
            || page.Through < requested.Revision
            || (through.HasValue && page.Through != through.Value)
            || page.Events == null || page.Events.Length > limit
            || (page.More && page.Events.Length != limit)) {
            throw new InvalidDataException("Inconsistent change window");
        }
        // Each event cursor must compare strictly greater than the previous one, starting from the
        // requested cursor, so duplicates and reordering fail.
        var expected = requested;
        foreach (OrderedChange item in page.Events) {
            if (item == null || item.Id <= 0 || item.Revision <= 0
                || item.Revision > page.Through
                || item.Cursor.CompareTo(expected) <= 0
                || item.Entry.ValueKind != JsonValueKind.Object) {
                throw new InvalidDataException("Unordered change entry");
            }
            ValidateNamespaceEntry(item.Type, item.Entry, item.Path,
                item.Revision);
            expected = item.Cursor;
        }
        // An empty page must return the requested cursor unchanged, and a non-empty page must end
        // on its last event cursor.
        if (page.Cursor != expected) {
            throw new InvalidDataException("Cursor skips change entries");
        }
    }

    private static void ValidateNamespaceEntry(string type,
        JsonElement entry, string path, long revision) {
        ValidatePath(path);
        // Missing or non-integer revision throws KeyNotFoundException, InvalidOperationException
        // or FormatException, which the parsers' filtered catch turns into InvalidDataException.
        if (entry.GetProperty("revision").GetInt64() != revision) {
            throw new InvalidDataException("Change revision differs from entry");
        }
        switch (type) {
            case "file":
                string? sha256 = entry.GetProperty("sha256").GetString();
                long size = entry.GetProperty("size").GetInt64();
                // A file needs a non-negative size and a 64-character hexadecimal sha256 string;
                // either case of hex digit is accepted.
                if (size < 0 || sha256 == null || sha256.Length != 64
                    || sha256.Any(static c => !Uri.IsHexDigit(c))) {
                    throw new InvalidDataException("Invalid file identity");
                }
                if (entry.TryGetProperty("mtime", out JsonElement mtime)) {
                    // The result is discarded; the call only makes out-of-range seconds throw
                    // ArgumentOutOfRangeException, which the parsers' filtered catch converts.
                    DateTimeOffset.FromUnixTimeSeconds(mtime.GetInt64());
                }
                break;
            case "tombstone":
                // Read only to require that is_directory is present and boolean.
                entry.GetProperty("is_directory").GetBoolean();
                break;
            case "directory":
                break;
            default:
                // An unrecognised type fails the page instead of being skipped, so no change is
                // silently lost.
                throw new InvalidDataException(
                    "Unknown change type cannot be skipped");
        }
    }

    private static void ValidatePath(string path) {
        // Paths must be relative and forward-slash separated: "a/b.txt" passes, while "a//b",
        // "/a", "a/../b", "dir./x" and anything with a backslash fail. Invalid characters follow
        // the current platform's file-name rules.
        if (string.IsNullOrWhiteSpace(path) || path.Length > 32_760
            || path.Contains('\\') || Path.IsPathRooted(path)
            || path.Split('/').Any(part => part is "" or "." or ".."
                || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || part.EndsWith(' ') || part.EndsWith('.'))) {
            throw new InvalidDataException("Unsafe change path");
        }
    }
}
