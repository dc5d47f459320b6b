/*
 * Ties the sync folder to one device, drive, server and root path. It writes a random Id into a
 * marker file under ".veltemex-work" and keeps the same binding in the saved sync state. On later
 * runs the constructor checks the saved binding against the credentials and re-reads the marker.
 * On a first run it creates the folder only when state is empty, refuses a folder that already has
 * a marker, and writes the marker before saving state. Any mismatch or unreadable marker surfaces
 * as SyncRootUnavailableException.
 */
using System.Text.Json;

namespace CylaVel;

/// <summary>
/// Derives from IOException, so handlers for IOException also receive it.
/// </summary>
internal sealed class SyncRootUnavailableException : IOException
{
    public SyncRootUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>First-run guard against replaced/deleted roots and auth-scoped file identities.</summary>
internal sealed class SyncRootGuard
{
    private readonly SyncRootBinding _expected;
    private readonly string _work;
    private readonly string _marker;

    public SyncRootGuard(DeviceCredentials credentials, SyncState state, Action<SyncState> save)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(credentials.SyncPath));
        // The server is normalised to an absolute URI without a trailing slash before ServerOrigin
        // compares it.
        var server = new Uri(credentials.ServerBaseUrl, UriKind.Absolute).AbsoluteUri.TrimEnd('/');
        _work = Path.Combine(root, ".veltemex-work");
        _marker = Path.Combine(_work, "root-identity.json");
        if (state.RootBinding is { } saved)
        {
            _expected = saved;
            if (_expected.Id is null || _expected.Id.Length != 32 || _expected.Id.Any(c => !Uri.IsHexDigit(c)) ||
                _expected.DeviceId != credentials.DeviceId || _expected.DriveId != credentials.DriveId ||
                !ServerOrigin.AreEquivalent(_expected.Server, server) ||
                !string.Equals(_expected.Root, root, StringComparison.OrdinalIgnoreCase))
                throw new SyncRootUnavailableException("ข้อมูลพื้นที่ซิงก์ไม่ตรงกับการเชื่อมต่อนี้ เก็บข้อมูลเดิมไว้เพื่อตรวจสอบ");
            Verify();
            return;
        }

        // existing becomes true when the root or one of its ancestors is missing.
        bool existing = false;
        try { CheckDirectoryChain(root); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { existing = true; }
        if (existing)
        {
            // A missing root is recreated only when state records no revision, files or
            // directories; otherwise this throws.
            if (state.LastRevision != 0 || state.Files.Count != 0 || state.Directories.Count != 0)
                throw new SyncRootUnavailableException("ไม่พบพื้นที่ซิงก์เดิม หยุดทำงานเพื่อป้องกันการลบข้อมูลบนคลาวด์");
            // The parent chain is checked first so the root is not created beneath a link.
            CheckDirectoryChain(Path.GetDirectoryName(root)!);
            Directory.CreateDirectory(root);
        }
        CheckDirectoryChain(root);
        // A marker with no saved binding means the folder was bound before, so it is not
        // overwritten.
        if (File.Exists(_marker) || Directory.Exists(_marker))
            throw new SyncRootUnavailableException("พบพื้นที่ซิงก์เดิมแต่ข้อมูลจับคู่หาย กรุณาติดต่อผู้ดูแล โดยยังไม่ลบไฟล์ใด");
        Directory.CreateDirectory(_work);
        CheckDirectoryChain(_work);
        _expected = new SyncRootBinding(Guid.NewGuid().ToString("N"), credentials.DeviceId, server, root,
            credentials.DriveId);
        // CreateNew fails if a marker appeared meanwhile. The marker is flushed before state is
        // saved, so a saved binding always has a marker written first.
        using (var f = new FileStream(_marker, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
        {
            JsonSerializer.Serialize(f, _expected);
            f.Flush(true);
        }
        state.RootBinding = _expected;
        save(state);
        Verify();
    }

    public void Verify()
    {
        try
        {
            CheckDirectoryChain(_work);
            // The marker must be a plain file of at most 4096 bytes. A missing marker throws from
            // GetAttributes and is reported like any other mismatch.
            if ((File.GetAttributes(_marker) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("Invalid root marker type");
            using var f = new FileStream(_marker, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (f.Length > 4096) throw new IOException("Invalid root marker length");
            var marker = JsonSerializer.Deserialize<SyncRootBinding>(f);
            if (marker != _expected) throw new IOException("Root marker does not match saved identity");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new SyncRootUnavailableException("พื้นที่ซิงก์หายหรือข้อมูลจับคู่เปลี่ยน หยุดรับส่งชั่วคราวโดยไม่ลบข้อมูลบนคลาวด์", ex);
        }
    }

    private static void CheckDirectoryChain(string root)
    {
        // Checks the directory and every ancestor up to the volume root, each of which must be a
        // real directory and not a reparse point. A missing part throws FileNotFoundException or
        // DirectoryNotFoundException, which the constructor relies on.
        for (var info = new DirectoryInfo(root); info is not null; info = info.Parent)
        {
            var attrs = File.GetAttributes(info.FullName);
            if ((attrs & FileAttributes.Directory) == 0 || (attrs & FileAttributes.ReparsePoint) != 0)
                throw new SyncRootUnavailableException("พื้นที่ซิงก์ต้องเป็นโฟลเดอร์จริง ไม่ใช่ลิงก์หรือโฟลเดอร์ที่ถูกแทนที่");
        }
    }
}
