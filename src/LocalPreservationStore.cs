using System.Text.Json;

namespace CylaVel;

/// <summary>
/// Keeps the local content of a cloud path before cloud data replaces it: the content moves into
/// the store with a record of its path, revision and reason, and stays there for the user.
/// </summary>
internal sealed class LocalPreservationStore : IDisposable
{
    internal sealed record PreservedCopy(string RelativePath, long Revision, string Reason, DateTime PreservedAtUtc, string Path, string Device, string Server);

    private readonly string _cacheRoot, _directory, _device, _server;
    private readonly FileStream _lock;
    private readonly object _gate = new();

    public LocalPreservationStore(string cacheRoot, string directory, string deviceId, string server)
    {
        _cacheRoot = Path.GetFullPath(cacheRoot);
        _directory = Path.GetFullPath(directory);
        _device = deviceId;
        _server = server;
        using (PinOwnedParents(Path.GetDirectoryName(_directory)!))
        {
            CheckOwnedPath(_directory);
            Directory.CreateDirectory(_directory);
            // The store has one owner; the lock file is held without sharing until Dispose.
            _lock = new FileStream(Path.Combine(_directory, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
    }

    /// <summary>
    /// The folder the user is shown, once it holds a copy.
    /// </summary>
    public string? RecoveryPath => Copies().Any() ? _directory : null;

    /// <summary>
    /// Newest first.
    /// </summary>
    public IEnumerable<PreservedCopy> Copies()
    {
        var copies = new List<PreservedCopy>();
        lock (_gate)
            foreach (var record in Directory.EnumerateFiles(_directory, "*.json"))
            {
                try
                {
                    var raw = File.ReadAllBytes(record);
                    using (var document = JsonDocument.Parse(raw)) SyncStateStorage.RejectDuplicateProperties(document.RootElement);
                    var copy = JsonSerializer.Deserialize<PreservedCopy>(raw);
                    if (copy is not null && copy.Device == _device && ServerOrigin.AreEquivalent(copy.Server, _server)
                        && (File.Exists(copy.Path) || Directory.Exists(copy.Path)))
                        copies.Add(copy);
                }
                catch (Exception exception) when (exception is IOException or JsonException) { }
            }
        return copies.OrderByDescending(copy => copy.PreservedAtUtc);
    }

    /// <summary>
    /// The newest preserved copy of exactly this path, or null.
    /// </summary>
    public string? CachePath(string relativePath) =>
        Copies().FirstOrDefault(copy => string.Equals(copy.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase))?.Path;

    /// <summary>
    /// Moves the cached file or folder into the store. A missing path has nothing to keep; a link
    /// or a path outside the cache is refused.
    /// </summary>
    public void Preserve(string relativePath, long revision, string reason)
    {
        var source = Path.GetFullPath(Path.Combine(_cacheRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!source.StartsWith(_cacheRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Preserved path is outside the cache");
        lock (_gate)
        {
            using var pin = PinOwnedParents(Path.GetDirectoryName(source)!);
            CheckOwnedPath(source);
            var isDirectory = Directory.Exists(source);
            if (!isDirectory && !File.Exists(source)) return;
            var now = DateTime.UtcNow;
            var id = now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8];
            var target = Path.Combine(_directory, id, relativePath.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (isDirectory) Directory.Move(source, target); else File.Move(source, target);
            var copy = new PreservedCopy(relativePath, revision, reason, now, target, _device, _server);
            SecretStore.WriteAtomic(Path.Combine(_directory, id + ".json"), JsonSerializer.SerializeToUtf8Bytes(copy));
        }
    }

    /// <summary>
    /// Refuses a path that exists as a link or reparse point, so an owned file name cannot be
    /// redirected elsewhere. A missing path passes.
    /// </summary>
    public static void CheckOwnedPath(string path)
    {
        var full = Path.GetFullPath(path);
        if ((File.Exists(full) || Directory.Exists(full)) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Owned path is a link or reparse point: " + full);
    }

    /// <summary>
    /// Checks that the directory and every existing ancestor is a real folder, not a link. Managed
    /// code holds no directory handles, so the pin is this check made when it is taken and again
    /// when it is released.
    /// </summary>
    public static IDisposable PinOwnedParents(string directory)
    {
        var full = Path.GetFullPath(directory);
        CheckChain(full);
        return new Pin(full);
    }

    private static void CheckChain(string directory)
    {
        for (var info = new DirectoryInfo(directory); info is not null; info = info.Parent)
            if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Owned folder is a link or reparse point: " + info.FullName);
    }

    private sealed class Pin(string directory) : IDisposable
    {
        public void Dispose() => CheckChain(directory);
    }

    public void Dispose() => _lock.Dispose();
}
