using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace CylaVel.Tests;

public class UpdateTests
{
    /// <summary>
    /// Lowercase hex SHA-256 with the dashes from BitConverter removed, giving 64 characters. This
    /// is the form the commands and journal compare.
    /// </summary>
    static string Sha(byte[] bytes) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// An installation folder with an installed program and a prepared package beside it.
    /// </summary>
    static (string Installed, string Prepared, string Backup, byte[] Previous, byte[] Package) Install()
    {
        var root = TestEnvironment.NewFolder();
        var installed = Path.Combine(root, "CylaVel.exe");
        // Four installed bytes and five package bytes, so the two files differ in both content and
        // size.
        byte[] previous = [1, 2, 3, 4], package = [5, 6, 7, 8, 9];
        File.WriteAllBytes(installed, previous);
        var prepared = Path.Combine(root, ".client-update-0123456789abcdef.new");
        File.WriteAllBytes(prepared, package);
        Directory.CreateDirectory(Path.Combine(root, "UpdateBackups"));
        // A unique backup name inside UpdateBackups. The file itself is not written here; the
        // replacement step creates it.
        var backup = Path.Combine(root, "UpdateBackups", "20261214-100000-1.0.0.0-" + Guid.NewGuid().ToString("N") + ".exe");
        return (installed, prepared, backup, previous, package);
    }

    [Fact]
    public async Task APackageWithAnotherHashSizeOrVersionIsRefused()
    {
        var (_, prepared, _, _, package) = Install();
        var command = new ClientUpdateCommand { CommandId = "0123456789abcdef", TargetVersion = "2.0.0.0", Sha256 = Sha(package), Size = package.Length };
        using var cache = new VerifiedUpdatePackage();
        Assert.True(await cache.VerifyAsync(prepared, command, default));
        // Only the hash changes here, and only the size changes in the next step. Either mismatch
        // alone must make VerifyAsync return false.
        command.Sha256 = new string('0', 64);
        Assert.False(await cache.VerifyAsync(prepared, command, default));
        command.Sha256 = Sha(package);
        command.Size = package.Length + 1;
        Assert.False(await cache.VerifyAsync(prepared, command, default));
        Assert.False(AutomaticUpdate.IsNewer(new ClientUpdateCommand { TargetVersion = AppConfig.Version }));
        Assert.True(AutomaticUpdate.IsNewer(new ClientUpdateCommand { TargetVersion = "99.0.0.0" }));
    }

    [Fact]
    public async Task AnAttemptAfterAFailedVerificationVerifiesTheRightPackage()
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "CylaVel.exe");
        byte[] package = [5, 6, 7, 8, 9];
        File.WriteAllBytes(file, package);
        using var server = new ServerStandIn("--update-version", "99.0.0.0", "--update-file", file);
        var credentials = await TransportTests.EnrollLegacyAsync(server, "update-retry");
        using var api = AgentConnection.CreateApi(credentials);
        var command = (await api.HeartbeatAsync(default)).ClientUpdate!;
        // The window keeps one cache for the whole run and hands it to every attempt.
        using var cache = new VerifiedUpdatePackage();
        var scope = new UpdateExecutionScope(TestEnvironment.NewFolder());
        Task<UpdateAttemptOutcome> AttemptAsync() => AutomaticUpdate.DownloadAndLaunchAsync(credentials, command, null, default,
            _ => Task.FromResult(false), () => false, () => { }, null, cache, scope);
        // Zeroing the served file after the command was issued makes the first download fail its
        // check.
        File.WriteAllBytes(file, [0, 0, 0, 0, 0]);
        Assert.Equal(UpdateAttemptOutcome.Failed, await AttemptAsync());
        // With the right bytes back, the second attempt uses the same cache and scope. It must end
        // Deferred, not Failed again.
        File.WriteAllBytes(file, package);
        Assert.Equal(UpdateAttemptOutcome.Deferred, await AttemptAsync());
    }

    [Fact]
    public void AFaultBeforeCommitPutsThePreviousProgramBack()
    {
        var (installed, prepared, backup, previous, package) = Install();
        UpdateApplyJournal? journal = null;
        // The start callback throws before any commit. The replacement must put the previous
        // program back, report its journal through the callback, and then rethrow.
        Assert.Throws<IOException>(() => UpdatePackageReplacement.ReplaceAndStart(prepared, installed, backup, Sha(package),
            () => throw new IOException("the new program did not start"), created => journal = created, "0123456789abcdef", "2.0.0.0", "postgres"));
        Assert.Equal(previous, File.ReadAllBytes(installed));
        Assert.Equal("rolled_back", journal!.Phase);
        // The backup holds the previous program's bytes, checked by hash.
        Assert.Equal(Sha(previous), UpdatePackageReplacement.HashOf(backup));
    }

    [Fact]
    public void ColdStartRecoversAnUpdateInterruptedBeforeActivation()
    {
        var (installed, prepared, backup, previous, package) = Install();
        // The process ends while the new program starts: the journal stays open at backup_published.
        var crashed = new Thread(() =>
        {
            try
            {
                // UpdateStartupUncertainException is caught inside the thread, so Join returns
                // normally and the files are left as the interrupted run left them.
                UpdatePackageReplacement.ReplaceAndStart(prepared, installed, backup, Sha(package),
                    () => throw new UpdateStartupUncertainException("crash"), _ => { }, "0123456789abcdef", "2.0.0.0", "postgres");
            }
            catch (UpdateStartupUncertainException) { }
        });
        crashed.Start();
        crashed.Join();
        // The package is already in place when the start is interrupted, so recovery has a
        // replaced program to undo.
        Assert.Equal(package, File.ReadAllBytes(installed));
        // From the folder alone, Select picks recover and names the package hash and target
        // version the journal recorded.
        var selected = StartupRecoveryCoordinator.Select(installed);
        Assert.Equal(("recover", Sha(package), "2.0.0.0"), (selected.Action, selected.TargetHash, selected.TargetVersion));
        // Recovery runs under a permit scoped to this installation, and the permit is disposed
        // right after.
        using (var permit = UpdateRecoveryPermit.Isolated(installed))
            Assert.Equal("restored_previous_image", StartupRecoveryCoordinator.ExecuteSelected(selected, permit));
        Assert.Equal(previous, File.ReadAllBytes(installed));
        // Once the previous image is restored, a second Select finds nothing left to recover.
        Assert.Equal("continue", StartupRecoveryCoordinator.Select(installed).Action);
    }

    [Fact]
    public async Task TheStartupHandshakeCommitsOnlyTheRightProgramWithTheRightToken()
    {
        // The identity the entering side reports must equal the hash and size passed to
        // VerifyAndCommitAsync.
        var identity = new RuntimeFingerprint(new string('a', 64), 42);
        using (var handshake = new UpdateStartupHandshake())
        {
            var committed = false;
            // Verification starts first and is awaited only after EnterAsync has connected on the
            // handshake's pipe name.
            var verify = handshake.VerifyAndCommitAsync(Process.GetCurrentProcess(), "0123456789abcdef", "2.0.0.0", identity.Sha256, identity.Size,
                TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(10), () => committed = true);
            Assert.True(await UpdateStartupHandshake.EnterAsync(handshake.PipeName, () => Task.FromResult(identity), TimeSpan.FromSeconds(20)));
            await verify;
            Assert.True(committed);
        }
        using (var handshake = new UpdateStartupHandshake())
        {
            // Keeps the pipe name up to and including its last dot and replaces the rest with 32
            // f's. This gives a name with the same prefix but a different token.
            var wrongToken = handshake.PipeName[..(handshake.PipeName.LastIndexOf('.') + 1)] + new string('f', 32);
            var verify = handshake.VerifyAndCommitAsync(Process.GetCurrentProcess(), "0123456789abcdef", "2.0.0.0", identity.Sha256, identity.Size,
                TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5), () => throw new InvalidOperationException("must not commit"));
            // EnterAsync with the wrong token returns false. The waiting side then fails with
            // IOException without calling the commit callback, which would throw.
            Assert.False(await UpdateStartupHandshake.EnterAsync(wrongToken, () => Task.FromResult(identity), TimeSpan.FromSeconds(5)));
            await Assert.ThrowsAsync<IOException>(() => verify);
        }
    }
}
