using DokanNet;
using DokanNet.Logging;
using DokanNetMirror;

namespace CylaVel;

/// <summary>
/// Drive J:. The mount goes through Dokan; opens pass the transition gate, so the drive is
/// taken down only while nothing is open or opening, and the free space it reports is the
/// quota of the last heartbeat.
/// </summary>
internal static class DriveMount
{
    private static readonly object Gate = new();
    private static readonly MountTransitionGate Transition = new();
    private static readonly CloudCapacity Capacity = new();
    private static Dokan? _dokan;
    private static DokanInstance? _instance;
    private static string? _mountedPath;

    // Off Windows the stand-in driver mounts no folder a browser can list, so the drive opens on
    // the folder it mirrors.
    public static string OpenPath { get { lock (Gate) return Environment.OSVersion.Platform == PlatformID.Win32NT ? AppConfig.CloudDriveRoot : _mountedPath ?? AppConfig.CloudDriveRoot; } }

    public static bool IsMounted { get { lock (Gate) return _instance is { IsDisposed: false } instance && instance.IsFileSystemRunning(); } }

    public static bool CanBeginTransition => Transition.CanFreeze;

    /// <summary>
    /// Freezes the mount: no new open starts until CancelTransition or the next mount.
    /// </summary>
    public static bool TryBeginTransition() => Transition.TryFreeze();

    public static void CancelTransition() => Transition.Resume();

    public static void UpdateQuota(long quotaBytes, long usedBytes)
    {
        if (quotaBytes > 0) Capacity.Update(quotaBytes, usedBytes);
    }

    /// <summary>
    /// Mounts mountPath as J: with the engine's hooks (a plain mirror without), or keeps the mount
    /// that is already there for the same folder.
    /// </summary>
    public static bool EnsureMounted(out string error, ILogger? logger, string mountPath, IMirrorHooks? hooks)
    {
        error = "";
        lock (Gate)
        {
            if (_instance is { IsDisposed: false } running && running.IsFileSystemRunning()
                && string.Equals(_mountedPath, mountPath, StringComparison.OrdinalIgnoreCase))
                return true;
            DisposeLocked();
            try
            {
                Directory.CreateDirectory(mountPath);
                var mirror = new Mirror(mountPath, hooks ?? PlainMirrorHooks.Instance, Transition,
                    () => Capacity.Ready ? Capacity.Read() : (AppConfig.DefaultQuotaBytes, AppConfig.DefaultQuotaBytes), AppConfig.BrandName);
                _dokan = new Dokan(logger ?? new NullLogger());
                _instance = new DokanInstanceBuilder(_dokan)
                    .ConfigureOptions(options =>
                    {
                        options.MountPoint = AppConfig.CloudDriveRoot;
                        options.Options = DokanOptions.FixedDrive | DokanOptions.MountManager | DokanOptions.CurrentSession;
                    })
                    .Build(mirror);
                _mountedPath = mountPath;
                // The transition that took the last mount down ends with the new one.
                Transition.Resume();
                return true;
            }
            catch (Exception exception) when (exception is DokanException or DllNotFoundException or EntryPointNotFoundException or IOException or UnauthorizedAccessException)
            {
                DisposeLocked();
                error = "เปิดไดรฟ์ " + AppConfig.CloudDriveName + " ไม่สำเร็จ: " + exception.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// The drive answers: the file system runs and (on Windows) its root can be listed.
    /// </summary>
    public static bool ProbeAccessible()
    {
        if (!IsMounted) return false;
        try { return Environment.OSVersion.Platform != PlatformID.Win32NT || Directory.Exists(OpenPath); }
        catch (IOException) { return false; }
    }

    public static void Dispose()
    {
        lock (Gate) DisposeLocked();
    }

    private static void DisposeLocked()
    {
        _instance?.Dispose();
        _instance = null;
        _dokan?.Dispose();
        _dokan = null;
        _mountedPath = null;
    }
}
