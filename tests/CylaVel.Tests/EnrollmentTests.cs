/*
 * Tests team enrollment against the shared server. The route probe picks a control plane from the
 * code. PendingTeamSetupStore journals a setup in a folder, so TeamSetupRecovery.ResumeAsync can
 * finish it from a fresh store instance, as a restarted process would. A rejected code can be
 * corrected for the same request. InitialDriveModePolicy picks the first drive mode from those
 * offered.
 */
using System.IO;
using Xunit;

namespace CylaVel.Tests;

public class EnrollmentTests(ServerStandIn server) : IClassFixture<ServerStandIn>
{
    /// <summary>
    /// The probe resolves this code to Postgres, while "13579" resolves to Legacy.
    /// </summary>
    const string TeamCode = "246810";

    static string SyncPath() => LocalSyncPath.Drive(@"D:\CylaVel");

    [Fact]
    public async Task TheRouteProbeSendsTeamCodesToTheTeamRoute()
    {
        using var probe = new EnrollmentRouteProbe(server.Origin);
        Assert.Equal(EnrollmentControlPlane.Postgres, await probe.ResolveAsync(TeamCode, default));
        Assert.Equal(EnrollmentControlPlane.Legacy, await probe.ResolveAsync("13579", default));
    }

    [Fact]
    public async Task APendingSetupResumesAfterARestartIntoWorkingCredentials()
    {
        var directory = TestEnvironment.NewFolder();
        var syncPath = SyncPath();
        // Begin writes the journal, and a separate store instance reads it back below.
        new PendingTeamSetupStore(directory).Begin(server.Origin, "team-desk", TeamCode, syncPath);
        // A new process finds the journal and finishes it.
        DeviceCredentials? saved = null;
        using var protocol = new TeamEnrollmentProtocol(server.Origin);
        // saved holds the credentials through the getter and setter. AssertFreshLocalState checks
        // the sync path before the registration is sent with protocol.RegisterAsync.
        var credentials = await TeamSetupRecovery.ResumeAsync(new PendingTeamSetupStore(directory), server.Origin, () => saved, value => saved = value,
            path => TeamSetupRecovery.AssertFreshLocalState(directory, path), protocol.RegisterAsync, default);
        Assert.Equal(("postgres", "team-desk", syncPath), (credentials!.ControlPlane, credentials.DeviceName, credentials.SyncPath));
        // A completed setup removes its journal.
        Assert.False(PendingTeamSetupStore.Exists(directory));
        using var api = new PostgresAgentApi(credentials);
        // A successful heartbeat shows the resumed credentials work against the API.
        Assert.True((await api.HeartbeatAsync(default)).Ok);
    }

    [Fact]
    public async Task ARejectedCodeIsCorrectedForTheSameRequest()
    {
        var directory = TestEnvironment.NewFolder();
        var store = new PendingTeamSetupStore(directory);
        store.Begin(server.Origin, "team-typo", "999999", SyncPath());
        using var protocol = new TeamEnrollmentProtocol(server.Origin);
        DeviceCredentials? saved = null;
        // "999999" is refused, and the exception carries what CorrectRejectedCode needs to update
        // that request.
        var rejected = await Assert.ThrowsAsync<TeamSetupCodeRejectedException>(() => TeamSetupRecovery.ResumeAsync(store, server.Origin, () => saved,
            value => saved = value, _ => { }, protocol.RegisterAsync, default));
        var corrected = store.CorrectRejectedCode(rejected, TeamCode);
        Assert.Equal(TeamCode, corrected.Code);
        // The same stored request, now with the corrected code, resumes to credentials.
        Assert.NotNull(await TeamSetupRecovery.ResumeAsync(store, server.Origin, () => saved, value => saved = value, _ => { }, protocol.RegisterAsync, default));
    }

    [Fact]
    public void APendingRequestIsNotReplacedByAChangedOne()
    {
        var directory = TestEnvironment.NewFolder();
        var syncPath = SyncPath();
        var first = new PendingTeamSetupStore(directory).Begin(server.Origin, "team-first", TeamCode, syncPath);
        // Beginning the same request again returns the same RequestId, while a different device
        // name throws and leaves the pending one in place.
        Assert.Equal(first.RequestId, new PendingTeamSetupStore(directory).Begin(server.Origin, "team-first", TeamCode, syncPath).RequestId);
        Assert.Throws<InvalidOperationException>(() => new PendingTeamSetupStore(directory).Begin(server.Origin, "team-second", TeamCode, syncPath));
    }

    [Fact]
    public void TheFirstModeIsCloudOnlyWhenOffered()
    {
        // cloud_only wins when it is offered, sync is taken when it is the only mode, and null is
        // refused with InvalidDataException.
        Assert.Equal("cloud_only", InitialDriveModePolicy.SelectDefault(["sync", "cloud_only"]));
        Assert.Equal("sync", InitialDriveModePolicy.SelectDefault(["sync"]));
        Assert.Throws<InvalidDataException>(() => InitialDriveModePolicy.SelectDefault(null));
    }
}
