using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CylaVel;

/// <summary>
/// The file-system identity of a cache entry: its kind and the volume and file id the system
/// gives it, which a rename keeps and a new file does not share.
/// </summary>
internal sealed record CacheEntryIdentity(bool Directory, ulong Volume, ulong FileId)
{
    /// <summary>
    /// Null when nothing exists at the path.
    /// </summary>
    public static CacheEntryIdentity? Read(string path)
    {
        var directory = System.IO.Directory.Exists(path);
        if (!directory && !File.Exists(path)) return null;
        var (volume, id, _) = NativeFileIdentity.Read(path, directory);
        return new(directory, volume, id);
    }
}

/// <summary>
/// Volume, file id and link count: GetFileInformationByHandle on Windows, stat elsewhere.
/// </summary>
internal static class NativeFileIdentity
{
    public static (ulong Volume, ulong FileId, uint Links) Read(string path, bool directory)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            // FILE_FLAG_BACKUP_SEMANTICS opens folders too; sharing everything leaves users alone.
            using var handle = CreateFileW(path, 0, 7, IntPtr.Zero, 3, directory ? 0x02000000u : 0u, IntPtr.Zero);
            if (handle.IsInvalid) throw new IOException("Cannot read file identity", Marshal.GetHRForLastWin32Error());
            return Read(handle);
        }
        var buffer = Stat(path);
        // Linux struct stat: st_dev and st_ino, 8 bytes each; then st_nlink as 8 bytes on x86_64, and
        // on Arm64 (the generic layout) as 4 bytes after the 4-byte st_mode.
        var links = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? BitConverter.ToUInt32(buffer, 20) : (uint)BitConverter.ToUInt64(buffer, 16);
        return (BitConverter.ToUInt64(buffer, 0), BitConverter.ToUInt64(buffer, 8), links);
    }

    public static (ulong Volume, ulong FileId, uint Links) Read(SafeFileHandle handle)
    {
        if (!GetFileInformationByHandle(handle, out var info)) throw new IOException("Cannot read file identity", Marshal.GetHRForLastWin32Error());
        return (info.VolumeSerialNumber, ((ulong)info.FileIndexHigh << 32) | info.FileIndexLow, info.NumberOfLinks);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes; public long CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out ByHandleFileInformation information);
    /// <summary>
    /// Where a symbolic link points, outside Windows; null when it is not a link.
    /// </summary>
    public static string? LinkTarget(string path)
    {
        var buffer = new byte[4096];
        var length = readlink(path, buffer, (IntPtr)buffer.Length).ToInt64();
        return length <= 0 ? null : System.Text.Encoding.UTF8.GetString(buffer, 0, (int)length);
    }

    /// <summary>
    /// The blocks a file holds on disk, outside Windows: st_blocks lies at byte 64 of struct stat
    /// on x86-64 and Arm64 Linux alike.
    /// </summary>
    public static long DataBlocks(string path) => BitConverter.ToInt64(Stat(path), 64);

    /// <summary>
    /// The struct stat of a path, outside Windows.
    /// </summary>
    private static byte[] Stat(string path)
    {
        var buffer = new byte[256];
        if (stat(path, buffer) != 0) throw new IOException("Cannot read file identity: " + path);
        return buffer;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int stat(string path, byte[] buffer);
    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);
}

/// <summary>
/// Crash checkpoint of a rename in the cloud-only cache, saved before the native move runs.
/// </summary>
internal sealed class CloudLocalMove
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string OldPath { get; set; } = "";
    public string Path { get; set; } = "";
    public bool Directory { get; set; }
    public bool Replace { get; set; }
    public bool ServerMove { get; set; }
    public CacheEntryIdentity? Source { get; set; }
    public CacheEntryIdentity? Destination { get; set; }
    public List<string>? AvailablePaths { get; set; }

    /// <summary>
    /// The move happened when the source's identity now stands at the destination and no longer
    /// at the source (for a change of letter case alone, the two names are the same entry).
    /// </summary>
    public bool WasMoved(string oldFullPath, string newFullPath)
    {
        var atDestination = CacheEntryIdentity.Read(newFullPath);
        if (Source is null || atDestination != Source) return false;
        return string.Equals(oldFullPath, newFullPath, StringComparison.OrdinalIgnoreCase)
            || CacheEntryIdentity.Read(oldFullPath) != Source;
    }
}

/// <summary>
/// Placeholders of cloud files in the cache: the remote size and time with no local bytes. On NTFS
/// they are sparse files; elsewhere a file set to its length holds no data blocks either.
/// </summary>
internal static class SparsePlaceholder
{
    /// <summary>
    /// Built beside the transfer state and moved over the cache path in one step.
    /// </summary>
    public static void Create(string path, long size, DateTime? modifiedUtc, string transferDirectory)
    {
        Directory.CreateDirectory(transferDirectory);
        var temporary = Path.Combine(transferDirectory, ".veltemex-placeholder-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                CacheSparseWriter.MarkSparse(stream);
                stream.SetLength(size);
                stream.Flush(true);
            }
            if (modifiedUtc is { } time) File.SetLastWriteTimeUtc(temporary, time);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Drops the data of a cache file whose bytes were verified against the server copy; length
    /// and time stay, so the drive shows the same file.
    /// </summary>
    public static void ReleaseVerifiedContent(FileStream openStream)
    {
        var written = File.GetLastWriteTimeUtc(openStream.Name);
        CacheSparseWriter.Reclaim(openStream);
        File.SetLastWriteTimeUtc(openStream.Name, written);
    }
}

internal static class CacheSparseWriter
{
    /// <summary>
    /// Frees the data blocks of a cache file after its content reached the server.
    /// </summary>
    public static void ReclaimBlocksImmediately(string path)
    {
        var written = File.GetLastWriteTimeUtc(path);
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Reclaim(stream);
        File.SetLastWriteTimeUtc(path, written);
    }

    internal static void Reclaim(FileStream stream)
    {
        var length = stream.Length;
        MarkSparse(stream);
        stream.SetLength(0);
        stream.SetLength(length);
        stream.Flush(true);
    }

    /// <summary>
    /// FSCTL_SET_SPARSE on Windows; other file systems keep unwritten ranges without data anyway.
    /// </summary>
    internal static void MarkSparse(FileStream stream)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        if (!DeviceIoControl(stream.SafeFileHandle, 0x000900C4, IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero))
            throw new IOException("Cannot mark the cache file sparse", Marshal.GetHRForLastWin32Error());
    }

    /// <summary>
    /// A cache file's attributes with SparseFile where it is a placeholder: NTFS sets the
    /// attribute itself; elsewhere a placeholder is a file that holds no data blocks.
    /// </summary>
    internal static FileAttributes Attributes(string path)
    {
        var attributes = File.GetAttributes(path);
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) return attributes;
        return NativeFileIdentity.DataBlocks(path) == 0 ? attributes | FileAttributes.SparseFile : attributes;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle handle, uint code, IntPtr input, int inputSize, IntPtr output, int outputSize, out int returned, IntPtr overlapped);
}

/// <summary>
/// Local disk kept free for the cache: a download is admitted only while the reserved bytes of
/// all materialisations in flight still leave a margin on the disk.
/// </summary>
internal static class TransferStorageBudget
{
    private const long Margin = 1024L * 1024 * 1024;
    private static readonly object Gate = new();
    private static long _reserved;

    public static Task<IDisposable> AcquireMaterializationAsync(long bytes, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var root = Path.GetPathRoot(SecretStore.DirectoryPath);
        lock (Gate)
        {
            var free = string.IsNullOrEmpty(root) ? long.MaxValue : new DriveInfo(root).AvailableFreeSpace;
            if (free - _reserved - bytes < Margin) throw new IOException("พื้นที่ในเครื่องไม่พอสำหรับเปิดไฟล์จากคลาวด์");
            _reserved += bytes;
        }
        return Task.FromResult<IDisposable>(new Release(() => { lock (Gate) _reserved -= bytes; }));
    }

    internal sealed class Release(Action release) : IDisposable
    {
        private int _done;
        public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) release(); }
    }
}

/// <summary>
/// Bounds the bytes being verified at once; one transfer larger than the bound still runs alone.
/// </summary>
internal static class TransferBytePressure
{
    private const long Limit = 512L * 1024 * 1024;
    private static readonly object Gate = new();
    private static long _inUse;

    public static IDisposable Acquire(long bytes, CancellationToken cancellationToken)
    {
        lock (Gate)
        {
            while (_inUse > 0 && _inUse + bytes > Limit)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Monitor.Wait(Gate, 100);
            }
            _inUse += bytes;
        }
        return new TransferStorageBudget.Release(() => { lock (Gate) { _inUse -= bytes; Monitor.PulseAll(Gate); } });
    }
}

internal static class RuntimeState
{
    /// <summary>
    /// CYLAVEL_SYNC_POLL_SECONDS overrides the engines' poll interval.
    /// </summary>
    public static TimeSpan? SyncPollSeconds { get; } =
        int.TryParse(Environment.GetEnvironmentVariable("CYLAVEL_SYNC_POLL_SECONDS"), out var seconds) && seconds > 0
            ? TimeSpan.FromSeconds(seconds) : null;

    /// <summary>
    /// True when both files exist with the same length and the same bytes.
    /// </summary>
    public static bool HoldsSameContent(string path, string otherPath)
    {
        try
        {
            using var first = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var second = new FileStream(otherPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (first.Length != second.Length) return false;
            var a = new byte[81920];
            var b = new byte[81920];
            int read;
            while ((read = first.Read(a, 0, a.Length)) > 0)
            {
                second.ReadExactly(b, 0, read);
                if (!a.AsSpan(0, read).SequenceEqual(b.AsSpan(0, read))) return false;
            }
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }
}
