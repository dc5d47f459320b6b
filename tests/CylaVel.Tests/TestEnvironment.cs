namespace CylaVel.Tests;

/// <summary>
/// Points the per-user folders (Mono reads XDG_DATA_HOME for local application data) at a
/// folder of the test run, before any store reads them.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "cylavel-tests-" + Guid.NewGuid().ToString("N"));

    static TestEnvironment()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("CYLAVEL_SYNC_POLL_SECONDS", "1");
        Environment.SetEnvironmentVariable("CYLAVEL_DRIVES", Path.Combine(Root, "drives"));
        Environment.SetEnvironmentVariable("JDRIVE_SOCKET", Path.Combine(Root, "jdrive.sock"));
        // Mono keeps HKEY_LOCAL_MACHINE under this folder instead of /etc/mono/registry.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "machine-registry"));
    }

    public static void Isolate() { }

    public static string NewFolder()
    {
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
