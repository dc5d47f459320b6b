/*
 * Integration tests for the client's transports, run against one ServerStandIn fixture that xUnit
 * shares across every test in the class. Each test enrolls its own device under a distinct name
 * with the shared code. Some tests stay on the legacy ApiClient; others move the device to
 * PostgresAgentApi through the bridge and a first heartbeat. They then check uploads and
 * read-backs, the checks on move and delete receipts, the checks on change pages, and the upload
 * outbox. Files and folders come from TestEnvironment, so nothing on disk is shared between tests;
 * only the server's state is.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace CylaVel.Tests;

public class TransportTests(ServerStandIn server) : IClassFixture<ServerStandIn>
{
    /// <summary>
    /// Every device in these tests enrolls with this one code, so enrollment itself is never what
    /// separates one test from another; the device name does.
    /// </summary>
    internal const string LegacyCode = "VELTEMEX-1A2B-3C4D";

    /// <summary>
    /// Also called from UpdateTests. The credentials copy the control plane and drive id from the
    /// enrollment answer, and the answer's error text becomes the assertion message when enrollment
    /// fails.
    /// </summary>
    internal static async Task<DeviceCredentials> EnrollLegacyAsync(ServerStandIn server, string name)
    {
        using var api = new ApiClient(server.Origin);
        var enrolled = await api.EnrollAsync(LegacyCode, name, default);
        Assert.True(enrolled.Ok, enrolled.Error);
        // SyncPath is a fixed Windows-style path; nothing here reads or creates it.
        return new DeviceCredentials
        {
            DeviceId = enrolled.DeviceId, DeviceName = name, Token = enrolled.DeviceToken, ServerBaseUrl = server.Origin,
            SyncPath = @"D:\CylaVel", ControlPlane = enrolled.ControlPlane!, DriveId = enrolled.DriveId
        };
    }

    /// <summary>
    /// A legacy device moved to the v2 plane through the bridge the server offers, as the
    /// program does, with an eligible heartbeat already taken.
    /// </summary>
    internal static async Task<PostgresAgentApi> PostgresAsync(ServerStandIn server, string name)
    {
        // The bridge request must succeed before PostgresAgentApi is built with the same token and
        // drive id. The heartbeat that follows is the one the summary calls eligible.
        var legacy = await EnrollLegacyAsync(server, name);
        using (var api = new ApiClient(server.Origin, legacy.Token))
            Assert.NotNull(await api.RequestControlPlaneBridgeAsync(default));
        var postgres = new PostgresAgentApi(server.Origin, legacy.Token, legacy.DriveId);
        await postgres.HeartbeatAsync(default);
        return postgres;
    }

    /// <summary>
    /// Each payload gets a fresh folder, so two calls never overwrite each other's payload.bin.
    /// </summary>
    static string TempFile(byte[] content)
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), "payload.bin");
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// Seeding with the size makes the bytes repeatable: two calls with the same size return the
    /// same content.
    /// </summary>
    static byte[] Random(int size)
    {
        var bytes = new byte[size];
        new Random(size).NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// A new 32-character hex id on every call, so no upload, move or delete repeats an earlier
    /// operation id.
    /// </summary>
    static string Operation() => Guid.NewGuid().ToString("N");

    [Fact]
    public async Task HeartbeatOnEachPlane()
    {
        var legacy = await EnrollLegacyAsync(server, "heartbeat-legacy");
        using var api = new ApiClient(server.Origin, legacy.Token);
        var heartbeat = await api.HeartbeatAsync(default);
        Assert.True(heartbeat.Ok);
        // 10737418240 is 10 × 1024³ bytes, the 10 GiB quota this server reports for a new legacy
        // device.
        Assert.Equal(("active", "cloud_only", 10737418240L), (heartbeat.Status, heartbeat.StorageMode, heartbeat.QuotaBytes));

        using var postgres = await PostgresAsync(server, "heartbeat-v2");
        var v2 = await postgres.HeartbeatAsync(default);
        Assert.Equal((true, 1, 1), (v2.Ok, v2.OnlineReadProtocol, v2.DirectUploadProtocol));
        // The server's state dump must carry the version this build sends, which shows the v2
        // heartbeat reported AppConfig.Version.
        Assert.Contains("\"client_version\":\"" + AppConfig.Version + "\"", await server.StateAsync());
    }

    [Fact]
    public async Task UploadIsVerifiedByTheStoreAndReadsBackByteForByte()
    {
        using var postgres = await PostgresAsync(server, "upload-v2");
        // 600 KiB of content, read back once whole and once as a 1000-byte window at offset 262144
        // (256 KiB).
        var content = Random(600 * 1024);
        var upload = await postgres.UploadAsync(TempFile(content), "upload-v2.bin", 0, default, null, Operation());
        Assert.True(upload.Ok, upload.Error);
        var hydrated = Path.Combine(TestEnvironment.NewFolder(), "hydrated.bin");
        await postgres.DownloadVersionAsync(upload.File!, hydrated, default);
        Assert.Equal(content, File.ReadAllBytes(hydrated));
        Assert.Equal(content.AsSpan(262144, 1000).ToArray(), await postgres.ReadRangeAsync(upload.File!, 262144, 1000, default));

        // Legacy plane: a 17 MiB file goes up in two parts and comes back through read windows.
        var legacy = await EnrollLegacyAsync(server, "upload-legacy");
        using var api = new ApiClient(server.Origin, legacy.Token);
        await api.HeartbeatAsync(default);
        // 17 MiB is just over 16 MiB. The range read below starts at 16 MiB, so it covers bytes in
        // the last MiB of the file.
        var large = Random(17 * 1024 * 1024);
        var parts = await api.UploadAsync(TempFile(large), "large.bin", 0, default, null, Operation());
        Assert.True(parts.Ok, parts.Error);
        Assert.Equal(large.Length, parts.File!.Size);
        Assert.Equal(large.AsSpan(16 * 1024 * 1024, 262144).ToArray(), await api.ReadRangeAsync(parts.File, 16 * 1024 * 1024, 262144, default));
        // A paused device's upload ends with the server's error code, which the engines read as a pause.
        await server.AdminAsync("pause?device=upload-legacy");
        // After the admin call pauses this device, the upload's Error must be exactly
        // device_not_active and not a generic failure.
        Assert.Equal("device_not_active", (await api.UploadAsync(TempFile(Random(10)), "paused.bin", 0, default, null, Operation())).Error);
    }

    [Fact]
    public async Task DeleteAndMoveReceiptsAreChecked()
    {
        using var postgres = await PostgresAsync(server, "namespace-v2");
        var folder = await postgres.CreateDirectoryAsync("receipts", default, Operation());
        Assert.True(folder.Created);
        var file = (await postgres.UploadAsync(TempFile(Random(10)), "receipts/a.txt", 0, default, null, Operation())).File!;
        // The snapshot lists the folder and its child with the revisions the server returned and
        // whether each is a directory. The move below and the first delete are both checked
        // against it.
        var snapshot = DeleteSnapshot.Compute("receipts", [("receipts", folder.Directory!.Revision, true), ("receipts/a.txt", file.Revision, false)]);

        var move = await postgres.MoveWithSnapshotAsync("receipts", "moved", false, Operation(), snapshot, default);
        Assert.True(move.Applied);
        Assert.Equal(new[] { "moved", "moved/a.txt" }, move.Entries!.Select(e => e.NewPath).OrderBy(p => p));
        // A receipt that moves the child elsewhere is refused.
        var wrong = "{\"ok\":true,\"revision\":9,\"expected_snapshot\":null,\"applied\":true,\"preserved\":false,\"entries\":[{\"previous_revision\":1,\"revision\":9,\"is_directory\":false,\"old_path\":\"x/a\",\"new_path\":\"z/a\"}]}";
        // The request moves x to y, but the entry moves x/a to z/a. Parsing must throw even though
        // ok and applied are true.
        Assert.Throws<InvalidDataException>(() => ApiClient.ParseMoveResponse(wrong, "x", "y", null));

        // A new snapshot is built from the paths and revisions the move receipt reports. The
        // pre-move snapshot becomes stale.
        var moved = DeleteSnapshot.Compute("moved", move.Entries!.Select(e => (e.NewPath, e.Revision, e.IsDirectory)));
        // A delete with the stale snapshot is not applied and the entries are preserved. Only the
        // delete with the current snapshot goes through.
        var stale = await postgres.QueueDeleteAsync("moved", default, Operation(), snapshot);
        Assert.Equal((false, true), (stale.Applied, stale.Preserved));
        var deleted = await postgres.QueueDeleteAsync("moved", default, Operation(), moved);
        Assert.Equal((true, false), (deleted.Applied, deleted.Preserved));
        // Repeating the same delete after it applied is answered with the message already_absent.
        var absent = await postgres.QueueDeleteAsync("moved", default, Operation(), moved);
        Assert.Equal("already_absent", absent.Message);
        // A receipt that does not say whether the delete was queued is refused.
        Assert.Throws<InvalidDataException>(() => ApiClient.ParseDeleteResponse("{\"ok\":true}"));
    }

    [Fact]
    public async Task ChangePagesFromTheServerAreCheckedForGapsAndRepeatedKeys()
    {
        var legacy = await EnrollLegacyAsync(server, "changes-v2");
        using (var api = new ApiClient(server.Origin, legacy.Token)) await api.RequestControlPlaneBridgeAsync(default);
        using var postgres = new PostgresAgentApi(server.Origin, legacy.Token, legacy.DriveId);
        await postgres.HeartbeatAsync(default);
        await postgres.CreateDirectoryAsync("changes", default, Operation());
        // Reading from the beginning must include the event for the folder made just above.
        var page = await postgres.FetchAsync(ChangeCursor.Beginning, null, 1000, default);
        Assert.Contains(page.Events, e => e.Path == "changes");

        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", legacy.Token);
        var raw = await http.GetStringAsync(server.Origin + "/api/v2/changes.php?revision=0&event_id=0&limit=1000");
        var last = page.Events[^1];
        // Raises the cursor's event_id by 5 over the last event's id. The page then claims to end
        // past events it does not contain, and Parse must report that gap. The NotEqual check
        // confirms the cursor text was actually found and changed.
        var gap = raw.Replace($"\"cursor\":{{\"revision\":{last.Revision},\"event_id\":{last.Id}}}", $"\"cursor\":{{\"revision\":{last.Revision},\"event_id\":{last.Id + 5}}}");
        Assert.NotEqual(raw, gap);
        Assert.Throws<InvalidDataException>(() => PostgresChangeTransport.Parse(Encoding.UTF8.GetBytes(gap), ChangeCursor.Beginning, null, 1000));
        // Puts an extra ok member ahead of the page's own members, so the object repeats a key,
        // and Parse must refuse it.
        var repeated = "{\"ok\":true," + raw.Substring(1);
        Assert.Throws<InvalidDataException>(() => PostgresChangeTransport.Parse(Encoding.UTF8.GetBytes(repeated), ChangeCursor.Beginning, null, 1000));
    }

    [Fact]
    public async Task TheUploadOutboxKeepsAPreparedUploadAndRefusesAReceiptForOtherBytes()
    {
        using var postgres = await PostgresAsync(server, "outbox-v2");
        var folder = TestEnvironment.NewFolder();
        var source = TempFile(Encoding.UTF8.GetBytes("prepared bytes"));
        // Preparing copies the source into the outbox folder. Editing the source afterwards must
        // not change what gets sent.
        var prepared = await new UploadOutbox(folder).PrepareAsync(source, "outbox.txt", 0, default);
        File.WriteAllText(source, "edited after prepare");
        // A new outbox over the same folder still holds the intent and its own copy of the bytes.
        var outbox = new UploadOutbox(folder);
        var pending = Assert.Single(outbox.PendingPaths);
        var reloaded = outbox.Find(pending)!;
        // 14 is the byte length of "prepared bytes". The reloaded entry keeps the prepared size,
        // not the size of the edited text.
        Assert.Equal((prepared.Id, 14L), (reloaded.Id, reloaded.Size));
        Assert.Equal(14, (await outbox.SendAsync(postgres, reloaded, default)).File!.Size);
        // Complete removes the entry from disk, so a fresh outbox over the folder finds nothing
        // pending.
        outbox.Complete(reloaded);
        Assert.Empty(new UploadOutbox(folder).PendingPaths);

        var changed = await outbox.PrepareAsync(source, "outbox-2.txt", 0, default);
        // The payload is stored as the entry id plus .payload. Rewriting it makes the stored bytes
        // differ from what was prepared.
        File.WriteAllText(Path.Combine(folder, changed.Id + ".payload"), "tampered payload");
        // The send fails with IOException, and the entry for outbox-2.txt stays pending instead of
        // being dropped.
        await Assert.ThrowsAsync<IOException>(() => outbox.SendAsync(postgres, changed, default));
        Assert.NotNull(outbox.Find("outbox-2.txt"));
    }
}
