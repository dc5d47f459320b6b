namespace CylaVel;

internal static class LocalSyncPath
{
    public const string PreferredDriveRoot = @"D:\";
    public const string FallbackDriveRoot = @"C:\";
    public const string FolderName = "CylaVel";

    public static bool IsManagedRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Trimming the trailing separator lets "D:\CylaVel\" match the same as "D:\CylaVel".
        // Other spellings, such as a relative path, are not normalised and never match.
        var root = Path.TrimEndingDirectorySeparator(path);
        return new[] { @"D:\CylaVel", @"C:\CylaVel", @"D:\Veltemex", @"C:\Veltemex" }
            .Any(candidate => string.Equals(root, Drive(candidate), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The directoryExists parameter lets callers replace the disk check. D: wins whenever it
    /// exists, and C: is used only without it. With neither present, this throws.
    /// </summary>
    public static string Select(Func<string, bool>? directoryExists = null)
    {
        directoryExists ??= Directory.Exists;
        if (directoryExists(Drive(PreferredDriveRoot))) return Drive(PreferredDriveRoot + FolderName);
        if (directoryExists(Drive(FallbackDriveRoot))) return Drive(FallbackDriveRoot + FolderName);
        throw new DirectoryNotFoundException("ไม่พบไดรฟ์ D: หรือ C: สำหรับสร้างพื้นที่ทำงาน Veltemex");
    }

    public static string RootOf(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new DirectoryNotFoundException("ไม่ได้กำหนดพื้นที่ทำงาน Veltemex");
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        if (string.IsNullOrWhiteSpace(root))
            throw new DirectoryNotFoundException("ไม่พบไดรฟ์ของพื้นที่ทำงาน Veltemex");
        // The returned root always ends in a separator, so "D:" becomes "D:\".
        return Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// A Windows drive path as this system names it: unchanged on Windows; elsewhere the drive
    /// letter is a folder under CYLAVEL_DRIVES (default /mnt), so D:\CylaVel is /mnt/d/CylaVel.
    /// </summary>
    internal static string Drive(string windowsPath)
    {
        if (Path.DirectorySeparatorChar == '\\' || windowsPath.Length < 3 || windowsPath[1] != ':') return windowsPath;
        var drives = Environment.GetEnvironmentVariable("CYLAVEL_DRIVES") is { Length: > 0 } folder ? folder : "/mnt";
        return Path.Combine(drives, char.ToLowerInvariant(windowsPath[0]).ToString(), windowsPath[3..].Replace('\\', '/').TrimStart('/'));
    }
}
