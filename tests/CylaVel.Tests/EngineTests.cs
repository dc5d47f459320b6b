/*
 * Drives CloudOnlyEngine directly through its IMirrorHooks, in the order the drive would call
 * OpenFile, OpenDataFile, FileChanged, FileClosed, PerformMove, PerformDelete and
 * PerformDirectoryCreate. Each hook is handed a callback that does the real file operation in the
 * engine's cache folder. StartAsync enrolls, bridges and starts an engine. Until polls a local
 * condition and UntilServer polls the server's state text. Admin calls on the server (put, delete,
 * pause, resume, mode) make remote changes or pause the device, which lets a test order its local
 * edits against remote ones.
 */
using System.IO;
using System.Text;
using DokanNetMirror;
using Xunit;

namespace CylaVel.Tests;

/// <summary>
/// The cloud-only engine driven through the IMirrorHooks calls the drive makes, against the
/// server stand-in.
/// </summary>
public class EngineTests(ServerStandIn server) : IClassFixture<ServerStandIn>
{
    /// <summary>
    /// Binds an engine to its cache folder. Disposing the Device disposes the engine, so each
    /// test's using statement stops the engine it started.
    /// </summary>
    sealed class Device(CloudOnlyEngine engine) : IDisposable
    {
        public CloudOnlyEngine Engine { get; } = engine;
        public IMirrorHooks Hooks => Engine;
        /// <summary>
        /// Maps a slash-separated relative path into the cache folder with the platform separator;
        /// on Windows "projects/plan.txt" becomes CachePath\projects\plan.txt.
        /// </summary>
        public string Full(string relative) => Path.Combine(Engine.CachePath, relative.Replace('/', Path.DirectorySeparatorChar));
        public void Dispose() => Engine.Dispose();
    }

    /// <summary>
    /// Unlike MountAsync in DriveTests, this does not wait for CanAccessDrive, so tests that need
    /// the drive wait for it themselves.
    /// </summary>
    async Task<Device> StartAsync(string name)
    {
        var legacy = await TransportTests.EnrollLegacyAsync(server, name);
        using (var api = new ApiClient(server.Origin, legacy.Token)) await api.RequestControlPlaneBridgeAsync(default);
        legacy.ControlPlane = "postgres";
        var engine = new CloudOnlyEngine(legacy);
        engine.Start();
        return new Device(engine);
    }

    /// <summary>
    /// Checks every 100 ms and throws once waited passes seconds × 1000, which is 30000 by default.
    /// </summary>
    static async Task Until(Func<bool> condition, string what, int seconds = 30)
    {
        for (var waited = 0; !condition(); waited += 100)
        {
            if (waited > seconds * 1000) throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(100);
        }
    }

    async Task UntilServer(Func<string, bool> condition, string what)
    {
        var state = "";
        // Keeps the last state fetched so that the timeout message shows what the server held.
        for (var waited = 0; !condition(state = await server.StateAsync()); waited += 200)
        {
            if (waited > 30000) throw new TimeoutException("Timed out waiting for " + what + ": " + state);
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// Writes through a fresh handle. With created true the file must not exist yet, and with false
    /// it must.
    /// </summary>
    static void Write(Device device, string relative, string text, bool created = true) =>
        Write(device, relative, text, Open(device, relative, created), created);

    /// <summary>
    /// The hook is given the opener and returns the stream it yields. FileShare.Read lets readers
    /// in while this handle writes.
    /// </summary>
    static FileStream Open(Device device, string relative, bool created) =>
        device.Hooks.OpenFile(relative, device.Full(relative), !created, created, true,
            () => new FileStream(device.Full(relative), created ? FileMode.CreateNew : FileMode.Open, FileAccess.ReadWrite, FileShare.Read));

    /// <summary>
    /// Writes through a handle the drive opened, then closes it as the drive would.
    /// </summary>
    static void Write(Device device, string relative, string text, FileStream stream, bool created)
    {
        // Truncates first, so a shorter text leaves no old bytes behind; writing 3 bytes over a
        // 10-byte file leaves 3.
        stream.SetLength(0);
        var bytes = Encoding.UTF8.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
        // The stream is disposed before the hooks run, so the new bytes are on disk when the
        // engine is told about them.
        stream.Dispose();
        // Only an existing file is reported as changed; a new file is reported by its close alone.
        if (!created) device.Hooks.FileChanged(relative, device.Full(relative));
        device.Hooks.FileClosed(relative, device.Full(relative));
    }

    /// <summary>
    /// Reads through the stream OpenDataFile returns for a read-only open, then reports the close
    /// as the drive does.
    /// </summary>
    static string ReadOnline(Device device, string relative)
    {
        using var stream = device.Hooks.OpenDataFile(relative, device.Full(relative), true, false, false,
            () => new FileStream(device.Full(relative), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        using var reader = new StreamReader(stream);
        var text = reader.ReadToEnd();
        device.Hooks.FileClosed(relative, device.Full(relative));
        return text;
    }

    [Fact]
    public async Task ListsTheDriveAndServesOnlineReadsAndHydration()
    {
        await server.AdminAsync("mkdir?path=shared");
        await server.AdminAsync("put?path=shared/report.txt", new StringContent("quarterly numbers"));
        using var device = await StartAsync("engine-list");
        long? quota = null;
        // Records the total the engine reports through CapacityChanged, which is checked after the
        // first read.
        device.Engine.CapacityChanged += (total, _) => quota = total;
        await Until(() => File.Exists(device.Full("shared/report.txt")), "the placeholder");
        // 17 is the byte count of "quarterly numbers", already the placeholder's length before
        // anything is read.
        Assert.Equal(17, new FileInfo(device.Full("shared/report.txt")).Length);
        Assert.Equal("quarterly numbers", ReadOnline(device, "shared/report.txt"));
        await Until(() => quota is not null, "capacity");
        // 10737418240 is 10 × 1024³ bytes.
        Assert.Equal(10737418240L, quota);

        // A writable open hydrates the file into the cache first.
        using (var stream = device.Hooks.OpenFile("shared/report.txt", device.Full("shared/report.txt"), true, false, true,
            () => new FileStream(device.Full("shared/report.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.Read)))
            Assert.Equal("quarterly numbers", new StreamReader(stream).ReadToEnd());
        // Reported after the using block has disposed the stream, as the drive closes a handle.
        device.Hooks.FileClosed("shared/report.txt", device.Full("shared/report.txt"));
    }

    [Fact]
    public async Task UploadsAfterTheLastCloseAndSendsFoldersRenamesAndDeletes()
    {
        using var device = await StartAsync("engine-write");
        // Waits for both conditions, so the work below is not queued while sync is paused or the
        // drive is unavailable.
        await Until(() => !device.Engine.IsSyncPaused && device.Engine.CanAccessDrive, "availability");
        // The folder is sent to the server too, as the "projects" path checked below shows.
        device.Hooks.PerformDirectoryCreate("projects", device.Full("projects"), () => Directory.CreateDirectory(device.Full("projects")));
        Write(device, "projects/plan.txt", "first draft");
        await UntilServer(state => state.Contains("\"path\":\"projects/plan.txt\""), "the upload");
        Assert.Contains("\"path\":\"projects\"", await server.StateAsync());
        // The queue keeps a row for the file whose Kind is either "create" or "upload".
        Assert.Contains(device.Engine.GetAllQueueSnapshots().Values, row => row.RelativePath == "projects/plan.txt" && row.Kind is "create" or "upload");

        device.Hooks.PerformMove("projects/plan.txt", "projects/final.txt", false, false,
            () => File.Move(device.Full("projects/plan.txt"), device.Full("projects/final.txt")));
        // The rename must add the new path and remove the old one.
        await UntilServer(state => state.Contains("\"path\":\"projects/final.txt\"") && !state.Contains("projects/plan.txt"), "the rename");

        device.Hooks.PerformDelete("projects/final.txt", false, () => File.Delete(device.Full("projects/final.txt")));
        await UntilServer(state => !state.Contains("projects/final.txt"), "the delete");
    }

    [Fact]
    public async Task RemoteChangesArriveAndLocalEditsSurviveARemoteDelete()
    {
        using var device = await StartAsync("engine-remote");
        await server.AdminAsync("put?path=notes.txt", new StringContent("v1"));
        await Until(() => File.Exists(device.Full("notes.txt")), "the remote file");
        // The handle is opened before the pause, so the edit goes through a handle taken while the
        // file still exists on the server.
        var handle = Open(device, "notes.txt", false);
        await server.AdminAsync("pause?device=engine-remote");
        await Until(() => device.Engine.IsSyncPaused, "the pause");
        Write(device, "notes.txt", "local edit", handle, false);
        // The remote delete lands while the device is paused and holds an unsent edit.
        await server.AdminAsync("delete?path=notes.txt");
        await server.AdminAsync("resume?device=engine-remote");
        // The edit reaches the server again, and the drive shows the file the server now has.
        await UntilServer(state => state.Contains("\"size\":10"), "the local edit");
        await Until(() => File.Exists(device.Full("notes.txt")) && new FileInfo(device.Full("notes.txt")).Length == 10, "the drive entry");
    }

    [Fact]
    public async Task ARemoteChangeKeepsARecoveryCopyOnlyOfLocalBytes()
    {
        using var device = await StartAsync("engine-preserve");
        await Until(() => device.Engine.CanAccessDrive, "availability");
        // Placeholders that were never read hold nothing of this device's to keep.
        await server.AdminAsync("put?path=unread.txt", new StringContent("never read"));
        await server.AdminAsync("put?path=shared.txt", new StringContent("v1"));
        await Until(() => File.Exists(device.Full("unread.txt")) && File.Exists(device.Full("shared.txt")), "the placeholders");
        await server.AdminAsync("delete?path=unread.txt");
        await server.AdminAsync("put?path=shared.txt", new StringContent("version 2"));
        // "version 2" is 9 bytes, so a length of 9 shows the placeholder took the new remote size.
        await Until(() => !File.Exists(device.Full("unread.txt")) && new FileInfo(device.Full("shared.txt")).Length == 9, "the remote changes");
        // Neither remote change leaves a recovery copy, since neither file was ever read or
        // written here.
        Assert.Empty(device.Engine.GetLocalRecoveryCopies());

        // Local bytes that another device's file overtakes before they are sent are kept.
        await server.AdminAsync("pause?device=engine-preserve");
        await Until(() => device.Engine.IsSyncPaused, "the pause");
        Write(device, "unsent.txt", "my unsent file");
        // The other device's file arrives under the same path while the local write is held by the
        // pause.
        await server.AdminAsync("put?path=unsent.txt", new StringContent("theirs"));
        await server.AdminAsync("resume?device=engine-preserve");
        await Until(() => device.Engine.GetLocalRecoveryCopies().Length > 0, "the recovery copy");
        // The recovery copy holds this device's bytes, not the server's "theirs".
        Assert.Equal("my unsent file", File.ReadAllText(device.Engine.GetLocalRecoveryCopies()[0].Path));
    }

    [Fact]
    public async Task APausedDeviceHoldsWorkAndResumes()
    {
        using var device = await StartAsync("engine-pause");
        await Until(() => device.Engine.CanAccessDrive, "availability");
        await server.AdminAsync("pause?device=engine-pause");
        await Until(() => device.Engine.IsSyncPaused, "the pause");
        Write(device, "held.txt", "waiting");
        // A fixed 2.5 s wait gives a held upload time to leak if the pause did not hold it.
        await Task.Delay(2500);
        Assert.DoesNotContain("held.txt", await server.StateAsync());
        await server.AdminAsync("resume?device=engine-pause");
        await UntilServer(state => state.Contains("\"path\":\"held.txt\""), "the held upload");
    }

    [Fact]
    public async Task ARefusedMoveKeepsTheLocalData()
    {
        using var device = await StartAsync("engine-refused");
        await Until(() => device.Engine.CanAccessDrive, "availability");
        Write(device, "mine.txt", "keep me");
        await UntilServer(state => state.Contains("\"path\":\"mine.txt\""), "the upload");
        // While the device is paused it edits and renames the file, and another device changes
        // the file before the rename reaches the server.
        var handle = Open(device, "mine.txt", false);
        await server.AdminAsync("pause?device=engine-refused");
        await Until(() => device.Engine.IsSyncPaused, "the pause");
        Write(device, "mine.txt", "my local edit", handle, false);
        // The rename is queued while paused, behind the edit to mine.txt.
        device.Hooks.PerformMove("mine.txt", "renamed.txt", false, false, () => File.Move(device.Full("mine.txt"), device.Full("renamed.txt")));
        await server.AdminAsync("put?path=mine.txt", new StringContent("changed elsewhere"));
        await server.AdminAsync("resume?device=engine-refused");
        // The server keeps the other device's file, and the local edit still reaches it.
        await UntilServer(state => state.Contains("\"size\":13"), "the local edit");
        // mine.txt still has a revision entry, holding the other device's file.
        Assert.Contains("\"path\":\"mine.txt\",\"revision\"", await server.StateAsync());
    }

    [Fact]
    public async Task FilesDeletedWhileInSyncModeLeaveTheDriveOnTheSwitchBack()
    {
        var credentials = await TransportTests.EnrollLegacyAsync(server, "engine-modes");
        // The engine comes from AgentConnection.CreateEngine for CloudOnly mode, not from
        // StartAsync, so no bridge is requested.
        using (var device = new Device((CloudOnlyEngine)AgentConnection.CreateEngine(credentials, StorageModes.CloudOnly)))
        {
            string? announced = null;
            // Subscribed before Start, so a mode announced while the engine starts is not lost.
            device.Engine.StorageModeChanged += mode => announced = mode;
            device.Engine.Start();
            await Until(() => device.Engine.CanAccessDrive, "availability");
            Write(device, "switched.txt", "sent before the switch");
            await UntilServer(state => state.Contains("\"path\":\"switched.txt\""), "the upload");
            await server.AdminAsync("mode?device=engine-modes&mode=sync");
            await Until(() => announced == "sync", "the mode change");
            // Drained for the switch. The block then disposes the engine before the file is
            // deleted on the server.
            Assert.True(await device.Engine.PrepareForStorageModeSwitchAsync(default));
        }
        // The delete happens while no engine is running for this device.
        await server.AdminAsync("delete?path=switched.txt");
        await server.AdminAsync("mode?device=engine-modes&mode=cloud_only");
        using var back = new Device((CloudOnlyEngine)AgentConnection.CreateEngine(credentials, StorageModes.CloudOnly));
        back.Engine.Start();
        // A new engine on the same credentials must remove the file from the drive after switching
        // back.
        await Until(() => !File.Exists(back.Full("switched.txt")), "the delete on the drive");
    }

    [Fact]
    public async Task AServerModeChangeDrainsTheEngineForTheSwitch()
    {
        using var device = await StartAsync("engine-switch");
        string? announced = null;
        device.Engine.StorageModeChanged += mode => announced = mode;
        await Until(() => device.Engine.CanAccessDrive, "availability");
        await server.AdminAsync("mode?device=engine-switch&mode=sync");
        await Until(() => announced == "sync", "the mode change");
        // The window checks the engine again after draining it, as it does here.
        Assert.True(await device.Engine.PrepareForStorageModeSwitchAsync(default) && device.Engine.CanSwitchStorageMode);
    }
}
