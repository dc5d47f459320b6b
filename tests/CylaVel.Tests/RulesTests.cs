/*
 * Unit tests for small rule types. They cover which object-storage endpoints a direct upload may
 * target and how object paths are built, how change cursors order, and which names count as office
 * owner files. They also cover which drive holds the local sync folder, when a mount gate may
 * freeze, how capacity is clamped, and how an update apply releases its hold. Each test calls the
 * type directly with fixed inputs and checks the returned value or the exception type.
 */
using System.IO;
using Xunit;

namespace CylaVel.Tests;

public class DirectUploadTargetTests
{
    /// <summary>
    /// With the loopback origin a loopback object endpoint is allowed. With the remote origin it is
    /// not, as the port 9000 case against Remote shows.
    /// </summary>
    private static readonly Uri Loopback = new("http://127.0.0.1:5080/");
    private static readonly Uri Remote = new("https://drive-service.example/");

    [Fact]
    public void AcceptsOnlyStorageHostsOrLoopbackPairs()
    {
        // The known storage host with a bare root path is accepted even from a remote origin. The
        // endpoint comes back unchanged with its trailing slash.
        Assert.Equal("https://s3.us.idrivee2.com/", DirectUploadTarget.Parse("https://s3.us.idrivee2.com/", "drive-data", Remote).Endpoint.ToString());
        Assert.Equal("drive-data", DirectUploadTarget.Parse("http://127.0.0.1:9000/", "drive-data", Loopback).Bucket);
        // Refused cases, in order: a loopback endpoint paired with a remote origin, an unknown
        // host, the known host on a non-default port, the known host with a path prefix, and a
        // bucket name holding consecutive dots.
        Assert.Throws<IOException>(() => DirectUploadTarget.Parse("http://127.0.0.1:9000/", "drive-data", Remote));
        Assert.Throws<IOException>(() => DirectUploadTarget.Parse("https://evil.example/", "drive-data", Remote));
        Assert.Throws<IOException>(() => DirectUploadTarget.Parse("https://s3.us.idrivee2.com:8443/", "drive-data", Remote));
        Assert.Throws<IOException>(() => DirectUploadTarget.Parse("https://s3.us.idrivee2.com/prefix", "drive-data", Remote));
        Assert.Throws<IOException>(() => DirectUploadTarget.Parse("https://s3.us.idrivee2.com/", "a..b", Remote));
    }

    [Fact]
    public void NamespaceKeyIsEmptyOrThirtyTwoHexAndPrefixesObjectPath()
    {
        const string sha = "AB12CD";
        // Worked path: the hash "AB12CD" is lowercased and its first two characters form a fan-out
        // folder, giving "/bkt/objects/ab/ab12cd".
        Assert.Equal("/bkt/objects/ab/ab12cd", DirectUploadTarget.Parse("http://127.0.0.1:9000/", "bkt", Loopback).ObjectPath(sha));
        var key = new string('a', 32);
        // A 32-character lowercase hex key inserts "drives/<key>" ahead of the objects segment.
        // The same length in uppercase is refused, so case matters for the key.
        Assert.Equal("/bkt/drives/" + key + "/objects/ab/ab12cd", DirectUploadTarget.Parse("http://127.0.0.1:9000/", "bkt", Loopback, key).ObjectPath(sha));
        Assert.Throws<IOException>(() => DirectUploadTarget.Parse("http://127.0.0.1:9000/", "bkt", Loopback, new string('A', 32)));
    }
}

public class ChangeCursorTests
{
    [Fact]
    public void OrdersByRevisionThenEventId()
    {
        // Revision is compared first, so (5, 900) sorts before (6, 1) despite the larger event id.
        // The event id decides only when revisions are equal.
        Assert.True(new ChangeCursor(5, 900).CompareTo(new ChangeCursor(6, 1)) < 0);
        Assert.True(new ChangeCursor(6, 2).CompareTo(new ChangeCursor(6, 1)) > 0);
        Assert.Equal(0, new ChangeCursor(3, 3).CompareTo(new ChangeCursor(3, 3)));
        // Beginning sorts before (0, 1), so a reader starting fresh is behind even the lowest real
        // cursor.
        Assert.True(ChangeCursor.Beginning.CompareTo(new ChangeCursor(0, 1)) < 0);
    }
}

public class SyncPathRulesTests
{
    [Fact]
    public void OfficeOwnerFilesNeedTildeDollarNameAndOfficeExtension()
    {
        // Extension case is ignored ("DOCX" matches), but a name must follow "~$" and the
        // extension must be an office one. A ".txt" file or a name without the prefix fails.
        Assert.True(SyncPathRules.IsOfficeOwnerFile("folder/~$report.DOCX"));
        Assert.False(SyncPathRules.IsOfficeOwnerFile("folder/~$"));
        Assert.False(SyncPathRules.IsOfficeOwnerFile("folder/~$notes.txt"));
        Assert.False(SyncPathRules.IsOfficeOwnerFile("folder/report.docx"));
    }
}

public class LocalSyncPathTests
{
    [Fact]
    public void PrefersDThenCAndThrowsWithoutEither()
    {
        TestEnvironment.Isolate();
        // Select gets a predicate that says whether a drive root exists. With everything present
        // it picks D:, with only the C: root present it picks C:, and with none it throws.
        // Expected values go through Drive the same way Select's result does.
        Assert.Equal(LocalSyncPath.Drive(@"D:\CylaVel"), LocalSyncPath.Select(_ => true));
        Assert.Equal(LocalSyncPath.Drive(@"C:\CylaVel"), LocalSyncPath.Select(root => root == LocalSyncPath.Drive(@"C:\")));
        Assert.Throws<DirectoryNotFoundException>(() => LocalSyncPath.Select(_ => false));
        // The C: folder written in upper case still counts as managed, while an E: folder does
        // not.
        Assert.True(LocalSyncPath.IsManagedRoot(LocalSyncPath.Drive(@"C:\CylaVel").ToUpperInvariant()));
        Assert.False(LocalSyncPath.IsManagedRoot(LocalSyncPath.Drive(@"E:\CylaVel")));
    }
}

public class MountTransitionGateTests
{
    [Fact]
    public void FreezesOnlyWhenIdleAndRefusesOpensUntilResumed()
    {
        var gate = new MountTransitionGate();
        var handle = new object();
        // While an open is in progress, a freeze fails. After EndOpen the handle is still live, so
        // CanFreeze stays false until Close. Once frozen, new opens are refused until Resume.
        Assert.True(gate.TryEnterOpen());
        Assert.False(gate.TryFreeze());
        gate.EndOpen(handle);
        Assert.False(gate.CanFreeze);
        gate.Close(handle);
        Assert.True(gate.TryFreeze());
        Assert.False(gate.TryEnterOpen());
        gate.Resume();
        Assert.True(gate.TryEnterOpen());
    }
}

public class CloudCapacityTests
{
    [Fact]
    public void ClampsFreeSpaceAndRefusesInvalidQuota()
    {
        var capacity = new CloudCapacity();
        // Read throws until the first Update. Worked case: with 100 and 130, free space would be
        // 100 - 130 = -30; it is clamped to 0, so Read returns (100, 0). Update(0, 0) is refused
        // as out of range.
        Assert.Throws<InvalidOperationException>(() => capacity.Read());
        Assert.True(capacity.Update(100, 130));
        Assert.Equal((100L, 0L), capacity.Read());
        Assert.Throws<ArgumentOutOfRangeException>(() => capacity.Update(0, 0));
    }
}

public class UpdateApplyCoordinatorTests
{
    [Fact]
    public async Task ReleasesOnceUnlessLaunchCompletes()
    {
        // released counts calls of the last delegate. The run whose second delegate returns false
        // releases once, and the run whose third delegate throws releases once more. The run that
        // completes does not release, so the total is 2.
        var released = 0;
        Assert.False(await UpdateApplyCoordinator.TryApplyAsync(_ => Task.CompletedTask, _ => Task.FromResult(false), () => { }, () => released++, default));
        await Assert.ThrowsAsync<IOException>(() => UpdateApplyCoordinator.TryApplyAsync(_ => Task.CompletedTask, _ => Task.FromResult(true), () => throw new IOException(), () => released++, default));
        Assert.True(await UpdateApplyCoordinator.TryApplyAsync(_ => Task.CompletedTask, _ => Task.FromResult(true), () => { }, () => released++, default));
        Assert.Equal(2, released);
    }
}
