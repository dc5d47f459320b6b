using System.Diagnostics;

namespace CylaVel.Tests;

/// <summary>
/// Points the per-user folders (Mono reads XDG_DATA_HOME for local application data) at a
/// folder of the test run, before any store reads them.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "cylavel-tests-" + Guid.NewGuid().ToString("N"));
    private static readonly Process? Display;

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
        // Windows Forms controls need a display: where none is set, an Xvfb server of the run's
        // own, stopped when the run ends and its side of the shell's input closes.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            Display = Process.Start(new ProcessStartInfo("sh", "-c \"Xvfb -displayfd 1 -nolisten tcp -screen 0 1280x800x24 & cat; kill $!\"")
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
            Display.ErrorDataReceived += (_, _) => { };
            Display.BeginErrorReadLine();
            Environment.SetEnvironmentVariable("DISPLAY", ":" + Display.StandardOutput.ReadLine());
        }
    }

    public static void Isolate() { }

    public static string NewFolder()
    {
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
