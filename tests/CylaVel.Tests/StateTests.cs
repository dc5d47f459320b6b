/*
 * Tests of persisted client state and wire formats. They cover saved credentials and the
 * disconnected flag, recovery of a control-plane bridge cut off during rollback, rejection of
 * repeated JSON names, heartbeat deserialization, delete-subtree fingerprints, and the origin and
 * page checks of the change transport. Most feed fixed data straight into the type and check the
 * values or the exception type.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Xunit;

namespace CylaVel.Tests;

public class SecretStoreTests
{
    [Fact]
    public void KeepsCredentialsAndDisconnectedFlagUntilCleared()
    {
        TestEnvironment.Isolate();
        // The store's folder must lie under the isolated test root, so no real user data is
        // touched.
        Assert.StartsWith(TestEnvironment.Root, SecretStore.DirectoryPath);
        SecretStore.SaveCredentials(new DeviceCredentials { DeviceId = "0123456789abcdef", DeviceName = "desk", Token = "secret-token", ServerBaseUrl = "http://127.0.0.1:5080", SyncPath = @"D:\CylaVel", ControlPlane = "legacy" });
        SecretStore.SetDisconnected(true);
        // The token must not appear as UTF-8 text anywhere in credentials.dat, although loading
        // returns it intact.
        Assert.DoesNotContain("secret-token", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(SecretStore.DirectoryPath, "credentials.dat"))));
        var loaded = SecretStore.LoadCredentials();
        Assert.Equal(("0123456789abcdef", "secret-token", "legacy"), (loaded!.DeviceId, loaded.Token, loaded.ControlPlane));
        Assert.True(SecretStore.IsDisconnected());
        // With credentials already saved, SaveInitialCredentials for a different device id throws
        // instead of replacing them.
        Assert.Throws<InvalidOperationException>(() => SecretStore.SaveInitialCredentials(new DeviceCredentials { DeviceId = "fedcba9876543210" }));
        // Clearing removes the credentials and also resets the disconnected flag.
        SecretStore.ClearCredentials();
        Assert.Null(SecretStore.LoadCredentials());
        Assert.False(SecretStore.IsDisconnected());
    }
}

public class ControlPlaneBridgeTests
{
    [Fact]
    public void ARollbackCutOffAfterTheLegacyCredentialsIsFinishedAtTheNextStart()
    {
        // Each run gets its own app data folder. The legacy cache state sits under
        // CloudOnly/<device id> and must survive the recovery.
        var appData = TestEnvironment.NewFolder();
        var legacy = new DeviceCredentials { DeviceId = "0123456789abcdef", DeviceName = "desk", Token = "token", ServerBaseUrl = "http://127.0.0.1:5080", SyncPath = @"D:\CylaVel", ControlPlane = "legacy" };
        var state = Path.Combine(appData, "CloudOnly", legacy.DeviceId);
        Directory.CreateDirectory(state);
        File.WriteAllText(Path.Combine(state, "cache-state.json"), "{\"SchemaVersion\":4}");
        // The transaction is taken through the credentials switch and the mount before rollback
        // begins.
        var transaction = ControlPlaneBridgeTransaction.Begin(legacy, new ControlPlaneBridgePreflight.Result(true, "ready", state, new string('d', 64), 1), appData);
        transaction.MarkCredentialsSwitched();
        transaction.MarkMounted();
        // saved captures the credentials handed to the writer just before it throws.
        DeviceCredentials? saved = null;
        // The program stops right after the legacy credentials are written.
        Assert.Throws<IOException>(() => transaction.RollbackToLegacy(legacy, null!, written => { saved = written; throw new IOException("cut off"); }));
        // Recovery from those captured legacy credentials must report LegacyRestored and leave
        // cache-state.json in place.
        Assert.Equal(ControlPlaneBridgeRecovery.LegacyRestored, ControlPlaneBridgeTransaction.Recover(saved!, appData));
        Assert.True(File.Exists(Path.Combine(state, "cache-state.json")));
    }
}

public class SyncStateStorageTests
{
    [Theory]
    [InlineData("{\"a\":1,\"a\":2}")]
    [InlineData("{\"a\":{\"b\":[{\"c\":1,\"c\":1}]}}")]
    [InlineData("[[{\"x\":true,\"x\":false}]]")]
    public void RefusesRepeatedNamesAtAnyDepth(string json)
    {
        // The three cases repeat a name at the top level, inside an array nested in an object, and
        // inside nested arrays. JsonDocument.Parse accepts duplicates, so the check itself must
        // walk every object and array.
        using var document = JsonDocument.Parse(json);
        Assert.Throws<JsonException>(() => SyncStateStorage.RejectDuplicateProperties(document.RootElement));
    }

    [Fact]
    public void AcceptsSameNameInSiblingObjects()
    {
        using var document = JsonDocument.Parse("{\"a\":{\"x\":1},\"b\":{\"x\":1}}");
        // The same name in two separate objects is allowed, so uniqueness is checked per object.
        // Returning without an exception is the assertion.
        SyncStateStorage.RejectDuplicateProperties(document.RootElement);
    }
}

public class WireTypeTests
{
    [Fact]
    public void HeartbeatReachesEveryFieldTheClientReads()
    {
        // The payload sets every field the client reads under its snake_case wire name. Each
        // assertion checks that the name maps onto the matching property.
        const string json = """
            {"ok":true,"status":"active","error":null,"revision":7,"storage_mode":"cloud_only","mode_selection_required":true,
             "supported_storage_modes":["cloud_only","sync"],"quota_bytes":1000,"used_bytes":10,"online_read_protocol":1,
             "direct_upload_protocol":1,"direct_read_window_protocol":1,"direct_read_window_bytes":8388608,
             "object_endpoint":"http://127.0.0.1:5080/","object_bucket":"drive-data",
             "client_update":{"command_id":"0123456789abcdef","target_version":"2.0.0.0","sha256":"ab","size":5,"download_url":"/api/v2/client_update.php?command_id=0123456789abcdef"}}
            """;
        var heartbeat = JsonSerializer.Deserialize<HeartbeatResponse>(json)!;
        Assert.True(heartbeat.Ok && heartbeat.ModeSelectionRequired);
        Assert.Equal(("active", 7L, "cloud_only", 1000L, 10L), (heartbeat.Status, heartbeat.Revision, heartbeat.StorageMode, heartbeat.QuotaBytes, heartbeat.UsedBytes));
        Assert.Equal(new[] { "cloud_only", "sync" }, heartbeat.SupportedStorageModes);
        Assert.Equal((1, 1, 1, 8388608), (heartbeat.OnlineReadProtocol, heartbeat.DirectUploadProtocol, heartbeat.DirectReadWindowProtocol, heartbeat.DirectReadWindowBytes));
        Assert.Equal(("http://127.0.0.1:5080/", "drive-data"), (heartbeat.ObjectEndpoint, heartbeat.ObjectBucket));
        Assert.Equal(("0123456789abcdef", "2.0.0.0", 5L), (heartbeat.ClientUpdate!.CommandId, heartbeat.ClientUpdate.TargetVersion, heartbeat.ClientUpdate.Size));
    }
}

public class DeleteSnapshotTests
{
    [Fact]
    public void SameSubtreeInAnyOrderGivesOneFingerprintAndSiblingsStayOut()
    {
        // Subtree "a" takes "a" and "a/x.txt" but not "ab/y.txt", which only shares the prefix. So
        // the second list, holding the same two entries in another order, gives the same
        // fingerprint. Changing the x.txt number from 2 to 3 gives a different one.
        var a = DeleteSnapshot.Compute("a", [("a", 1, true), ("a/x.txt", 2, false), ("ab/y.txt", 3, false)]);
        var b = DeleteSnapshot.Compute("a", [("a/x.txt", 2, false), ("a", 1, true)]);
        Assert.Equal(a, b);
        Assert.True(DeleteSnapshot.IsValid(a));
        Assert.NotEqual(a, DeleteSnapshot.Compute("a", [("a", 1, true), ("a/x.txt", 3, false)]));
        // Two paths that differ only in case are refused as a collision, and a negative number is
        // refused as well.
        Assert.Throws<InvalidDataException>(() => DeleteSnapshot.Compute("a", [("a/x", 1, false), ("A/X", 1, false)]));
        Assert.Throws<InvalidDataException>(() => DeleteSnapshot.Compute("a", [("a/x", -1, false)]));
    }
}

public class PostgresChangeTransportTests
{
    /// <summary>
    /// Page builds a response body with through, more, cursor and events. File builds one file
    /// event whose entry repeats the event revision and carries a 64-character hash.
    /// </summary>
    static byte[] Page(long through, bool more, long cursorRevision, long cursorEvent, params string[] events) => Encoding.UTF8.GetBytes(
        $"{{\"ok\":true,\"through\":{through},\"more\":{(more ? "true" : "false")},\"cursor\":{{\"revision\":{cursorRevision},\"event_id\":{cursorEvent}}},\"events\":[{string.Join(",", events)}]}}");

    static string File(long id, long revision, string path) =>
        $"{{\"id\":{id},\"revision\":{revision},\"type\":\"file\",\"entry\":{{\"path\":\"{path}\",\"revision\":{revision},\"size\":1,\"sha256\":\"{new string('a', 64)}\"}}}}";

    [Fact]
    public void OriginMustBeBareHttpsOrLoopbackHttp()
    {
        // Accepted: an https origin with no path, which comes back with a trailing slash, and a
        // loopback http origin. Refused: plain http to another host, an origin with user info, and
        // one with a path.
        Assert.Equal("https://drive-service.example/", PostgresChangeTransport.ValidateOrigin("https://drive-service.example").ToString());
        PostgresChangeTransport.ValidateOrigin("http://127.0.0.1:5080/");
        Assert.Throws<InvalidDataException>(() => PostgresChangeTransport.ValidateOrigin("http://drive-service.example/"));
        Assert.Throws<InvalidDataException>(() => PostgresChangeTransport.ValidateOrigin("https://user@drive-service.example/"));
        Assert.Throws<InvalidDataException>(() => PostgresChangeTransport.ValidateOrigin("https://drive-service.example/api"));
    }

    [Fact]
    public void AcceptsOrderedPageAndRefusesGapsDuplicatesAndUnsafePaths()
    {
        // Events (id 1, rev 2) and (id 2, rev 3) are read from Beginning with a limit of 10. The
        // page cursor (3, 2) equals the last event's revision and id, so the page is accepted in
        // order.
        var page = PostgresChangeTransport.Parse(Page(3, false, 3, 2, File(1, 2, "a.txt"), File(2, 3, "b/c.txt")), ChangeCursor.Beginning, null, 10);
        Assert.Equal(new ChangeCursor(3, 2), page.Cursor);
        Assert.Equal(new[] { "a.txt", "b/c.txt" }, page.Events.Select(e => e.Path));
        // The page cursor skips past its last event.
        Assert.Throws<InvalidDataException>(() => PostgresChangeTransport.Parse(Page(3, false, 3, 5, File(1, 2, "a.txt")), ChangeCursor.Beginning, null, 10));
        // Events out of order.
        Assert.Throws<InvalidDataException>(() => PostgresChangeTransport.Parse(Page(3, false, 2, 1, File(2, 3, "a.txt"), File(1, 2, "b.txt")), ChangeCursor.Beginning, null, 10));
        // A repeated key.
        Assert.Throws<InvalidDataException>(() => PostgresChangeTransport.Parse(Encoding.UTF8.GetBytes("{\"ok\":true,\"ok\":true}"), ChangeCursor.Beginning, null, 10));
        // "more" on a page that is not full.
        Assert.Throws<InvalidDataException>(() => PostgresChangeTransport.Parse(Page(3, true, 2, 1, File(1, 2, "a.txt")), ChangeCursor.Beginning, null, 10));
        // "../a.txt" would leave the sync root, so the whole page is refused.
        Assert.Throws<InvalidDataException>(() => PostgresChangeTransport.Parse(Page(3, false, 2, 1, File(1, 2, "../a.txt")), ChangeCursor.Beginning, null, 10));
    }
}
