/*
 * Tests of the Windows shell side of the client: the overlay state file, retry of a failed tray
 * refresh, selection kept in the drive browser, refusal to install over a running copy, auto-start
 * registration, and overlay handler registration. Private static methods are reached by
 * reflection, and most tests call TestEnvironment.Isolate first.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Xunit;

namespace CylaVel.Tests;

public class ShellTests
{
    [Fact]
    public void OverlayStateListsEachLivePathWithItsPhase()
    {
        TestEnvironment.Isolate();
        // Two live entries and one Done entry whose expiry lies one second in the past. Only the
        // live ones should appear in the published Paths object, keyed by relative path with the
        // phase name as the value.
        var snapshots = new Dictionary<string, SyncQueueSnapshot>
        {
            ["docs/a.txt"] = new() { RelativePath = "docs/a.txt", Phase = SyncQueuePhase.Syncing },
            ["docs/b.txt"] = new() { RelativePath = "docs/b.txt", Phase = SyncQueuePhase.Failed },
            ["old.txt"] = new() { RelativePath = "old.txt", Phase = SyncQueuePhase.Done, ExpireAtUtc = DateTime.UtcNow.AddSeconds(-1) }
        };
        Assert.True(ShellOverlayState.Publish(snapshots));
        using var document = JsonDocument.Parse(File.ReadAllText(ShellOverlayState.StatePath));
        var paths = document.RootElement.GetProperty("Paths");
        Assert.Equal(("Syncing", "Failed"), (paths.GetProperty("docs/a.txt").GetString(), paths.GetProperty("docs/b.txt").GetString()));
        Assert.False(paths.TryGetProperty("old.txt", out _));
        // RefreshTheme rewrites the same state file and must add a Theme property to it.
        ShellOverlayState.RefreshTheme();
        Assert.Contains("\"Theme\"", File.ReadAllText(ShellOverlayState.StatePath));
    }

    [Fact]
    public void ARefreshOfTheTrayThatThrowsIsTriedAgain()
    {
        TestEnvironment.Isolate();
        var calls = 0;
        // The invoker runs each action at once, and the refresh throws on its first call only. The
        // pump must absorb that exception and run the refresh again, bringing calls to 2.
        using var pump = new ActivityRefreshPump(action => action(), () => { if (++calls == 1) throw new IOException("busy"); }, 10);
        pump.Request();
        // Pumps window messages and sleeps in 10 ms steps, giving up after 5000 ms so a missing
        // retry fails the assertion instead of hanging the run.
        for (var waited = 0; calls < 2 && waited < 5000; waited += 10) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.Equal(2, calls);
    }

    [Fact]
    public void TheDriveBrowserKeepsTheSelectionWhileItemsSync()
    {
        var root = TestEnvironment.NewFolder();
        File.WriteAllText(Path.Combine(root, "a.txt"), "a");
        File.WriteAllText(Path.Combine(root, "b.txt"), "b");
        var states = new Dictionary<string, SyncQueueSnapshot> { ["b.txt"] = new() { RelativePath = "b.txt", Phase = SyncQueuePhase.Syncing } };
        using var browser = new SyncDriveBrowser(root, () => states, root);
        browser.Show();
        browser.RefreshStatus();
        var list = browser.Controls.OfType<ListView>().Single();
        // a.txt is selected between two status refreshes while b.txt is syncing. After the second
        // refresh exactly that one item must still be selected.
        list.Items[0].Selected = true;
        browser.RefreshStatus();
        Assert.Equal("a.txt", Assert.Single(list.SelectedItems.Cast<ListViewItem>()).Text);
    }

    [Fact]
    public void InstallIsRefusedWhileTheInstalledCopyRuns()
    {
        TestEnvironment.Isolate();
        var installed = InstallerBootstrap.InstalledExecutable;
        Directory.CreateDirectory(Path.GetDirectoryName(installed)!);
        // Any program at the installed path stands for the running installed copy.
        File.Copy(Directory.GetFiles("/usr/lib/mono/4.5", "csharp.exe").Single(), installed, true);
        using var running = Process.Start(new ProcessStartInfo("mono", "\"" + installed + "\"") { UseShellExecute = false, RedirectStandardInput = true })!;
        try
        {
            // The one-second pause gives the copied program time to start before the stop attempt.
            Thread.Sleep(1000);
            // StopInstalledInstance is private, so it is invoked by reflection. Its IOException
            // arrives wrapped in TargetInvocationException and is unwrapped, then its message is
            // checked for the expected text.
            var stop = typeof(InstallerBootstrap).GetMethod("StopInstalledInstance", BindingFlags.NonPublic | BindingFlags.Static)!;
            var refused = Assert.IsType<IOException>(Assert.Throws<TargetInvocationException>(() => stop.Invoke(null, [installed])).InnerException);
            Assert.Contains("Veltemex รุ่นเดิมยังทำงานอยู่", refused.Message);
        }
        finally { running.Kill(); }
    }

    [Fact]
    public void TheRunValueIsNotWrittenForACopyOutsideTheInstallFolder()
    {
        TestEnvironment.Isolate();
        // ConfigureAutoStart runs from the test output folder, not the install folder, so no
        // CylaVel value may appear under the current user's Run key.
        typeof(MainForm).GetMethod("ConfigureAutoStart", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, []);
        using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        Assert.Null(run?.GetValue("CylaVel"));
    }

    [Fact]
    public void TheShellExtensionIsRegisteredOnlyFromTheInstalledManifest()
    {
        TestEnvironment.Isolate();
        // Registering from the prepared manifest returns 0 and writes the overlay identifier key,
        // whose default value must be the expected class id.
        var files = ShellIntegration.PrepareFiles();
        Assert.Equal(0, ShellIntegration.RegisterElevated(files.Manifest));
        using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\   CylaVelDone"))
            Assert.Equal("{6B1A1F3C-4E2D-4C1B-9F0A-2D3C4B5A6E73}", key?.GetValue(""));
        var elsewhere = Path.Combine(TestEnvironment.NewFolder(), "overlay.json");
        File.Copy(files.Manifest, elsewhere);
        // A byte-identical copy of the manifest in another folder returns 2, so registration
        // depends on where the manifest lives, not only on its content.
        Assert.Equal(2, ShellIntegration.RegisterElevated(elsewhere));
    }
}
