/*
 * Tests the drive end to end: MountAsync enrolls a device with the shared ServerStandIn fixture,
 * asks for the control-plane bridge, switches the credentials to "postgres", starts a
 * CloudOnlyEngine and wraps its cache folder in a Mirror. The tests call that Mirror, or the
 * jdrive helper process, in the order the Dokan driver would. Uploads, moves and deletes reach the
 * server asynchronously, so each test then polls the server's state text with UntilServer until
 * the change appears. The DriveMount tests use DriveMount through its type name and dispose it in
 * a finally, so a failed assertion still takes the mount down.
 */
using System.IO;
using System.Text;
using DokanNet;
using DokanNetMirror;
using Xunit;
using FileAccess = DokanNet.FileAccess;

namespace CylaVel.Tests;

/// <summary>
/// The drive's file-system class with the cloud-only engine and the server stand-in, called as
/// the Dokan driver calls it.
/// </summary>
public class DriveTests(ServerStandIn server) : IClassFixture<ServerStandIn>
{
    /// <summary>
    /// Returns only once the engine reports CanAccessDrive. The Mirror gets a capacity callback
    /// fixed at (1000, 600), which the read test sees as 1000 total and 600 free.
    /// </summary>
    async Task<(CloudOnlyEngine Engine, Mirror Drive)> MountAsync(string name)
    {
        var credentials = await TransportTests.EnrollLegacyAsync(server, name);
        using (var api = new ApiClient(server.Origin, credentials.Token)) await api.RequestControlPlaneBridgeAsync(default);
        // Set after the bridge request succeeds, so the engine built next uses the postgres
        // control plane.
        credentials.ControlPlane = "postgres";
        var engine = new CloudOnlyEngine(credentials);
        engine.Start();
        // Polls every 100 ms and throws once waited passes 30000, which is after about 301 delays.
        for (var waited = 0; !engine.CanAccessDrive; waited += 100)
        {
            if (waited > 30000) throw new TimeoutException("drive not available");
            await Task.Delay(100);
        }
        return (engine, new Mirror(engine.CachePath, engine, new MountTransitionGate(), () => (1000, 600), "CylaVel"));
    }

    /// <summary>
    /// CreateNew makes the open fail if the file already exists, which turns a leftover from
    /// another test into an assertion failure. Cleanup and then CloseFile end the handle in the
    /// driver's order, and the upload test below waits for the upload only after that close.
    /// </summary>
    static void Write(Mirror drive, string name, string text)
    {
        var info = new MockDokanFileInfo();
        Assert.Equal(NtStatus.Success, drive.CreateFile(name, FileAccess.GenericWrite, FileShare.None, FileMode.CreateNew, FileOptions.None, FileAttributes.Normal, info));
        Assert.Equal(NtStatus.Success, drive.WriteFile(name, Encoding.UTF8.GetBytes(text), out _, 0, info));
        drive.Cleanup(name, info);
        drive.CloseFile(name, info);
    }

    /// <summary>
    /// Matches on the raw state text. Server paths use forward slashes with no leading separator,
    /// so "\letters\hello.txt" on the drive is looked for as "letters/hello.txt".
    /// </summary>
    async Task UntilServer(Func<string, bool> condition, string what)
    {
        for (var waited = 0; !condition(await server.StateAsync()); waited += 200)
        {
            if (waited > 30000) throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(200);
        }
    }

    [Fact]
    public async Task CreateWriteAndCloseUploadsAndMoveAndDeleteReachTheServer()
    {
        var (engine, drive) = await MountAsync("drive-write");
        using var running = engine;
        var folder = new MockDokanFileInfo { IsDirectory = true };
        // A folder is made through CreateFile with the Directory attribute and an info marked
        // IsDirectory, then closed like any handle.
        Assert.Equal(NtStatus.Success, drive.CreateFile("\\letters", FileAccess.GenericRead, FileShare.ReadWrite, FileMode.CreateNew, FileOptions.None, FileAttributes.Directory, folder));
        drive.Cleanup("\\letters", folder);
        drive.CloseFile("\\letters", folder);
        Write(drive, "\\letters\\hello.txt", "hello drive");
        await UntilServer(state => state.Contains("\"path\":\"letters/hello.txt\""), "the upload");

        Assert.Equal(NtStatus.Success, drive.MoveFile("\\letters\\hello.txt", "\\letters\\greeting.txt", false, new MockDokanFileInfo()));
        // Checks both sides of the rename: the new path is present and "hello.txt" appears
        // nowhere.
        await UntilServer(state => state.Contains("\"path\":\"letters/greeting.txt\"") && !state.Contains("hello.txt"), "the move");

        var delete = new MockDokanFileInfo();
        // The delete follows the driver's sequence: open with Delete access, DeleteFile approves
        // it, DeletePending is set on the same info, and Cleanup and CloseFile end the handle.
        Assert.Equal(NtStatus.Success, drive.CreateFile("\\letters\\greeting.txt", FileAccess.Delete, FileShare.None, FileMode.Open, FileOptions.None, FileAttributes.Normal, delete));
        Assert.Equal(NtStatus.Success, drive.DeleteFile("\\letters\\greeting.txt", delete));
        delete.DeletePending = true;
        drive.Cleanup("\\letters\\greeting.txt", delete);
        drive.CloseFile("\\letters\\greeting.txt", delete);
        await UntilServer(state => !state.Contains("greeting.txt"), "the delete");
        // The folder stays but lists no entries once its only file is gone.
        Assert.Equal(NtStatus.Success, drive.FindFiles("\\letters", out var listed, new MockDokanFileInfo { IsDirectory = true }));
        Assert.Empty(listed);
    }

    [Fact]
    public async Task OpenAndReadReturnTheServersBytesAndFreeSpaceIsTheQuota()
    {
        // The file is put on the server before mounting, so it reaches the drive through the
        // engine's listing.
        await server.AdminAsync("put?path=drive-read.txt", new StringContent("bytes from the cloud"));
        var (engine, drive) = await MountAsync("drive-read");
        using var running = engine;
        // Waits for the entry to appear in the cache folder before listing, because the listing is
        // asynchronous.
        for (var waited = 0; !File.Exists(Path.Combine(engine.CachePath, "drive-read.txt")); waited += 100)
        {
            if (waited > 30000) throw new TimeoutException("listing");
            await Task.Delay(100);
        }
        Assert.Equal(NtStatus.Success, drive.FindFiles("\\", out var listed, new MockDokanFileInfo { IsDirectory = true }));
        // Length 20 is the byte count of "bytes from the cloud", reported before any read.
        Assert.Contains(listed, entry => entry.FileName == "drive-read.txt" && entry.Length == 20);
        var info = new MockDokanFileInfo();
        Assert.Equal(NtStatus.Success, drive.CreateFile("\\drive-read.txt", FileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Normal, info));
        // The 64-byte buffer is larger than the file, so one ReadFile returns all of it with read
        // = 20.
        var buffer = new byte[64];
        Assert.Equal(NtStatus.Success, drive.ReadFile("\\drive-read.txt", buffer, out var read, 0, info));
        Assert.Equal("bytes from the cloud", Encoding.UTF8.GetString(buffer, 0, read));
        drive.Cleanup("\\drive-read.txt", info);
        drive.CloseFile("\\drive-read.txt", info);
        Assert.Equal(NtStatus.Success, drive.GetDiskFreeSpace(out var free, out var total, out _, new MockDokanFileInfo()));
        // Comes from MountAsync's (1000, 600) callback: 600 free out of 1000 total.
        Assert.Equal((600L, 1000L), (free, total));
    }

    /// <summary>
    /// Runs the jdrive executable beside the test assembly with each argument quoted. Output is
    /// read to the end before WaitForExit, so a full pipe cannot stall the child. A nonzero exit
    /// fails the test and shows the output.
    /// </summary>
    static string JDrive(params string[] arguments)
    {
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jdrive"), string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true };
        using var process = System.Diagnostics.Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output);
        return output;
    }

    [Fact]
    public async Task DriveMountMountsJThroughTheDriverStandIn()
    {
        var (engine, _) = await MountAsync("drive-mount");
        using var running = engine;
        try
        {
            Assert.True(DriveMount.EnsureMounted(out var error, null, engine.CachePath, engine), error);
            Assert.True(DriveMount.IsMounted && DriveMount.ProbeAccessible());
            // The second value is subtracted from the first: 5000 - 1000 gives free 4000, which df
            // must print.
            DriveMount.UpdateQuota(5000, 1000);
            Assert.Contains("total 5000 free 4000", JDrive("df"));
            var local = Path.Combine(TestEnvironment.NewFolder(), "plan.txt");
            File.WriteAllText(local, "through the driver");
            // Copies a local file into the drive root through the mounted drive.
            JDrive("put", local, "/plan.txt");
            await UntilServer(state => state.Contains("\"path\":\"plan.txt\""), "the upload");
            Assert.Contains("plan.txt", JDrive("ls", "/"));
            var copy = Path.Combine(TestEnvironment.NewFolder(), "copy.txt");
            JDrive("get", "/plan.txt", copy);
            Assert.Equal("through the driver", File.ReadAllText(copy));
            JDrive("mkdir", "/folder");
            // Moves into the folder just made, which the server shows as "folder/plan.txt".
            JDrive("mv", "/plan.txt", "/folder/plan.txt");
            await UntilServer(state => state.Contains("\"path\":\"folder/plan.txt\""), "the move");
            JDrive("rm", "/folder/plan.txt");
            // After rm nothing named plan.txt remains, but the folder does, and the ls after
            // remounting checks for it.
            await UntilServer(state => !state.Contains("plan.txt"), "the delete");
            // Taken down as the window does while the drive is unavailable, then mounted again.
            Assert.True(DriveMount.TryBeginTransition());
            DriveMount.Dispose();
            // Remounts over the same cache path and engine as before the transition.
            Assert.True(DriveMount.EnsureMounted(out error, null, engine.CachePath, engine), error);
            Assert.Contains("folder", JDrive("ls", "/"));
        }
        finally { DriveMount.Dispose(); }
        // Checked after the finally, so IsMounted must be false once Dispose has run.
        Assert.False(DriveMount.IsMounted);
    }

    [Fact]
    public async Task TheSyncFolderMountsAsAPlainMirror()
    {
        var credentials = await TransportTests.EnrollLegacyAsync(server, "drive-sync");
        // Sets the device to sync mode on the server before the SyncEngine is built.
        await server.AdminAsync("mode?device=drive-sync&mode=sync");
        credentials.SyncPath = Path.Combine(TestEnvironment.NewFolder(), "CylaVel");
        var state = new SyncState();
        // The SyncState lives in a local variable, and the engine reads and replaces it through
        // the two lambdas.
        using var engine = new SyncEngine(credentials, AgentConnection.CreateApi(credentials), TestEnvironment.NewFolder(), () => state, saved => state = saved);
        try
        {
            // As the window mounts it: the sync engine brings no hooks.
            Assert.True(DriveMount.EnsureMounted(out var error, null, credentials.SyncPath, null), error);
            var local = Path.Combine(TestEnvironment.NewFolder(), "notes.txt");
            File.WriteAllText(local, "in the sync folder");
            JDrive("put", local, "/notes.txt");
            // PassAsync runs one sync pass and is awaited, so the server state is checked once
            // with no polling.
            await engine.PassAsync(default);
            Assert.Contains("\"path\":\"notes.txt\"", await server.StateAsync());
        }
        finally { DriveMount.Dispose(); }
    }
}
