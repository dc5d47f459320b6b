using System.Diagnostics;

namespace CylaVel;

/// <summary>
/// The running program's own executable: its version and its fingerprint. Under Mono the process
/// is mono itself, so the executable is found from this assembly, never from the process.
/// </summary>
internal sealed class RuntimeExecutableIdentity
{
    private static readonly Lazy<RuntimeExecutableIdentity> LazyCurrent = new(() => new RuntimeExecutableIdentity(ExecutablePath()));
    private readonly Task<RuntimeFingerprint> _fingerprint;

    private RuntimeExecutableIdentity(string path)
    {
        Path = path;
        _fingerprint = Task.Run(() =>
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            return new RuntimeFingerprint(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant(), stream.Length);
        });
    }

    public static RuntimeExecutableIdentity Current => LazyCurrent.Value;

    public string Path { get; }

    /// <summary>
    /// Completes once the fingerprint has been computed.
    /// </summary>
    public Task Completion => _fingerprint;

    public static string RunningVersion { get; } =
        FileVersionInfo.GetVersionInfo(ExecutablePath()).ProductVersion ?? "0.0.0.0";

    public RuntimeFingerprint Snapshot() => _fingerprint.GetAwaiter().GetResult();

    /// <summary>
    /// What every heartbeat reports about the program that sends it.
    /// </summary>
    public static object HeartbeatPayload()
    {
        var fingerprint = Current.Snapshot();
        return new { client_version = RunningVersion, executable_sha256 = fingerprint.Sha256, executable_size = fingerprint.Size };
    }

    /// <summary>
    /// The program a process runs: its main module on Windows; under Mono, where every program's
    /// main module is mono itself, the assembly named on its command line.
    /// </summary>
    internal static string? ExecutableOf(Process process)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) return process.MainModule?.FileName;
        string[] arguments;
        // A process that exits while it is read is gone, so it is none of the programs asked for.
        try { arguments = File.ReadAllText("/proc/" + process.Id + "/cmdline").Split('\0'); }
        catch (IOException) when (!Directory.Exists("/proc/" + process.Id)) { return null; }
        var program = System.IO.Path.GetFileName(arguments[0]).StartsWith("mono", StringComparison.Ordinal)
            ? arguments.Skip(1).FirstOrDefault(argument => argument.Length > 0 && !argument.StartsWith("-", StringComparison.Ordinal))
            : arguments[0];
        return program is null ? null
            : System.IO.Path.GetFullPath(System.IO.Path.Combine(NativeFileIdentity.LinkTarget("/proc/" + process.Id + "/cwd") ?? "/", program));
    }

    /// <summary>
    /// Waits for another process to exit. Mono's WaitForExit answers at once for a process that
    /// is not its own child, so there its /proc entry is watched instead.
    /// </summary>
    internal static bool WaitForExitOf(Process process, int milliseconds)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) return process.WaitForExit(milliseconds);
        for (var waited = 0; Directory.Exists("/proc/" + process.Id); waited += 100)
        {
            if (waited >= milliseconds) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    /// <summary>
    /// This class is compiled into CylaVel.exe, so its assembly's file is the executable.
    /// </summary>
    private static string ExecutablePath() => typeof(RuntimeExecutableIdentity).Assembly.Location;
}
