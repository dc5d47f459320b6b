/*
 * Integration tests that run SyncEngine one pass at a time against a server process in sync
 * storage mode, shared by the whole class. Each test enrolls its own device, gives it a fresh
 * folder and runs a first pass. It then changes files locally or through admin routes, runs more
 * passes, and searches the server state JSON for paths. Folder keeps the engine, credentials,
 * journal folder and saved state together, so an engine can be disposed and reopened on the same
 * state.
 */
using System.IO;
using Xunit;

namespace CylaVel.Tests;

/// <summary>
/// Starts the server with "--storage-mode sync" instead of the default "--bridge".
/// </summary>
public sealed class SyncServer() : ServerStandIn("--storage-mode", "sync");

/// <summary>
/// The two-way sync folder against the server stand-in, one pass at a time.
/// </summary>
public class SyncEngineTests(SyncServer server) : IClassFixture<SyncServer>
{
    sealed class Folder : IDisposable
    {
        /// <summary>
        /// Engine is replaced when a test reopens the folder on the same state and journal.
        /// </summary>
        public required SyncEngine Engine;
        public required string Root;
        public required DeviceCredentials Credentials;
        public string Journal = TestEnvironment.NewFolder();
        /// <summary>
        /// State is the saved sync state. While FailSave is set, the save delegate throws and State
        /// keeps its old value.
        /// </summary>
        public SyncState State = new();
        public bool FailSave;
        /// <summary>The engine over this folder and its journals, as the program starts it.</summary>
        public SyncEngine Open() => new(Credentials, AgentConnection.CreateApi(Credentials), Journal, () => State,
            saved => State = FailSave ? throw new IOException("state not saved") : saved);
        /// <summary>
        /// Turns a forward-slash relative path into a full path under the sync root.
        /// </summary>
        public string Full(string relative) => Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));
        public Task PassAsync() => Engine.PassAsync(default);
        public void Dispose() => Engine.Dispose();
    }

    /// <summary>
    /// Enrolls through TransportTests.EnrollLegacyAsync and points the sync path at a new CylaVel
    /// folder.
    /// </summary>
    async Task<Folder> StartAsync(string name)
    {
        var credentials = await TransportTests.EnrollLegacyAsync(server, name);
        credentials.SyncPath = Path.Combine(TestEnvironment.NewFolder(), "CylaVel");
        var state = new SyncState();
        // Engine starts as null! only because Open reads the other fields of the same object.
        var folder = new Folder { Engine = null!, Root = credentials.SyncPath, Credentials = credentials, State = state };
        folder.Engine = folder.Open();
        // The first pass sets the root up before the test makes its changes.
        await folder.PassAsync();
        return folder;
    }

    [Fact]
    public async Task LocalFilesFoldersRenamesAndDeletesReachTheServer()
    {
        using var folder = await StartAsync("sync-up");
        Directory.CreateDirectory(folder.Full("reports"));
        File.WriteAllText(folder.Full("reports/q1.txt"), "first quarter");
        await folder.PassAsync();
        var state = await server.StateAsync();
        // Checks search the server state text for a "path" entry.
        Assert.Contains("\"path\":\"reports\"", state);
        Assert.Contains("\"path\":\"reports/q1.txt\"", state);

        File.Move(folder.Full("reports/q1.txt"), folder.Full("reports/quarter1.txt"));
        await folder.PassAsync();
        state = await server.StateAsync();
        Assert.Contains("\"path\":\"reports/quarter1.txt\"", state);
        Assert.DoesNotContain("reports/q1.txt", state);

        File.Delete(folder.Full("reports/quarter1.txt"));
        await folder.PassAsync();
        Assert.DoesNotContain("quarter1.txt", await server.StateAsync());
        // Once every local change has reached the server, the engine allows a storage mode switch.
        Assert.True(folder.Engine.CanSwitchStorageMode);
    }

    [Fact]
    public async Task ARenameCutOffAfterTheServerTookItIsFinishedAtTheNextStart()
    {
        using var folder = await StartAsync("sync-rename-cut");
        File.WriteAllText(folder.Full("draft.txt"), "draft");
        await folder.PassAsync();
        File.Move(folder.Full("draft.txt"), folder.Full("final.txt"));
        // With saves failing, the pass that carries the rename throws. The reopened engine runs on
        // the unchanged old state and must finish the rename: final.txt is present and draft.txt
        // is gone.
        folder.FailSave = true;
        await Assert.ThrowsAsync<IOException>(folder.PassAsync);
        folder.Engine.Dispose();
        folder.FailSave = false;
        folder.Engine = folder.Open();
        await folder.PassAsync();
        var state = await server.StateAsync();
        Assert.Contains("\"path\":\"final.txt\"", state);
        Assert.DoesNotContain("draft.txt", state);
        Assert.True(folder.Engine.CanSwitchStorageMode);
    }

    [Fact]
    public async Task AFolderRenameMovesItsFilesAndSyncGoesOn()
    {
        using var folder = await StartAsync("sync-rename-folder");
        Directory.CreateDirectory(folder.Full("proj/sub"));
        File.WriteAllText(folder.Full("proj/sub/note.txt"), "in the folder");
        await folder.PassAsync();
        // Two passes follow the folder rename. The file must then sit under sub2, and no
        // "proj/sub" path entry may remain.
        Directory.Move(folder.Full("proj/sub"), folder.Full("proj/sub2"));
        await folder.PassAsync();
        await folder.PassAsync();
        var state = await server.StateAsync();
        Assert.Contains("\"path\":\"proj/sub2/note.txt\"", state);
        Assert.DoesNotContain("\"path\":\"proj/sub\"", state);
        Assert.True(folder.Engine.CanSwitchStorageMode);
    }

    [Fact]
    public async Task ADeletedFolderStaysDeleted()
    {
        using var folder = await StartAsync("sync-delete-folder");
        Directory.CreateDirectory(folder.Full("deldir"));
        File.WriteAllText(folder.Full("deldir/a.txt"), "first");
        File.WriteAllText(folder.Full("deldir/b.txt"), "second");
        await folder.PassAsync();
        // After a local recursive delete and two passes, the folder must not come back locally and
        // no deldir path may remain on the server.
        Directory.Delete(folder.Full("deldir"), true);
        await folder.PassAsync();
        await folder.PassAsync();
        Assert.False(Directory.Exists(folder.Full("deldir")));
        Assert.DoesNotContain("deldir", await server.StateAsync());
    }

    [Fact]
    public async Task ServerFilesFoldersAndDeletesArriveInTheFolder()
    {
        using var folder = await StartAsync("sync-down");
        // A folder and a file created through admin routes arrive in one pass with the file text
        // intact.
        await server.AdminAsync("mkdir?path=inbox");
        await server.AdminAsync("put?path=inbox/memo.txt", new StringContent("from the office"));
        await folder.PassAsync();
        Assert.Equal("from the office", File.ReadAllText(folder.Full("inbox/memo.txt")));

        // Deleting the folder on the server removes both the file and the folder locally. A
        // "receive-delete" row must show up in the queue snapshots.
        await server.AdminAsync("delete?path=inbox");
        await folder.PassAsync();
        Assert.False(File.Exists(folder.Full("inbox/memo.txt")));
        Assert.False(Directory.Exists(folder.Full("inbox")));
        Assert.Contains(folder.Engine.GetAllQueueSnapshots().Values, row => row.Kind == "receive-delete");
    }

    [Fact]
    public async Task AFolderOfAnotherDeviceIsRefused()
    {
        using var folder = await StartAsync("sync-guard");
        var other = await TransportTests.EnrollLegacyAsync(server, "sync-guard-other");
        // Points the second device at the first device's folder while the state still names the
        // first device.
        other.SyncPath = folder.Root;
        // The state of this folder names the first device; a second device may not take it over.
        Assert.Throws<SyncRootUnavailableException>(() => new SyncRootGuard(other, folder.State, _ => { }));
    }

    [Fact]
    public async Task LocalChangesReachTheServerBeforeAnotherModeIsAnnounced()
    {
        using var folder = await StartAsync("sync-late-switch");
        File.WriteAllText(folder.Full("alpha.txt"), "synced");
        await folder.PassAsync();
        File.Delete(folder.Full("alpha.txt"));
        File.WriteAllText(folder.Full("r3new.txt"), "made just before the switch");
        // The mode change is set on the server while a local delete and a new file are not yet
        // sent. The handler reads server state at the moment of the announcement. The assertions
        // then show both changes had reached the server before cloud_only was raised.
        await server.AdminAsync("mode?device=" + folder.Credentials.DeviceId + "&mode=cloud_only");
        string? announced = null;
        Task<string>? atSwitch = null;
        folder.Engine.StorageModeChanged += mode => (announced, atSwitch) = (mode, server.StateAsync());
        await folder.PassAsync();
        Assert.Equal("cloud_only", announced);
        var state = await atSwitch!;
        Assert.DoesNotContain("alpha.txt", state);
        Assert.Contains("\"path\":\"r3new.txt\"", state);
    }

    [Fact]
    public async Task TheModeSwitchStopsTheWorkerAndTheCleanupCountsTheOldCopies()
    {
        using var folder = await StartAsync("sync-switch");
        File.WriteAllText(folder.Full("same.txt"), "on the server");
        File.WriteAllText(folder.Full("edited.txt"), "original");
        await folder.PassAsync();
        // The worker is started so the switch preparation has a running worker to stop.
        // Preparation must return true and leave it stopped.
        folder.Engine.Start();
        Assert.True(await folder.Engine.PrepareForStorageModeSwitchAsync(default));
        Assert.True(folder.Engine.WorkerStopped);
        // An edit of the old copy after the switch has not reached the server, so it stays.
        File.WriteAllText(folder.Full("edited.txt"), "changed after the switch");

        using var api = new ApiClient(server.Origin, folder.Credentials.Token);
        // After the switch, same.txt still matches the server copy and is deleted, while
        // edited.txt differs and is kept. That gives one deleted, one retained, and no retry.
        var cleanup = new LegacySyncCleanup(folder.Credentials, api, () => folder.State, saved => folder.State = saved, TestEnvironment.NewFolder(), false);
        var result = await cleanup.RunAsync(default);
        Assert.Equal((1, 1, false), (result.Deleted, result.Retained, result.Retry));
        Assert.False(File.Exists(folder.Full("same.txt")));
        Assert.True(File.Exists(folder.Full("edited.txt")));
    }
}
