/*
 * Puts a desktop shortcut on the desktop that starts the installed executable with --open-drive
 * and shows an icon copied out of embedded resources. Create calls EnsureIcon first, so the icon
 * file exists before the shortcut refers to it. It then drives the shell's shortcut object through
 * late binding and releases the COM objects in a finally block. Afterwards an older .url shortcut
 * is deleted, but only if its text points at J:.
 */
namespace CylaVel;

internal static class DesktopShortcut
{
    public static string EnsureIcon()
    {
        var root = Path.Combine(InstallerBootstrap.InstallDirectory, "Branding");
        Directory.CreateDirectory(root);
        // Each notice resource is optional: a missing one is skipped, and File.Create overwrites
        // an earlier copy.
        foreach (var name in new[] { "LICENSE.txt", "NOTICE.txt" })
        {
            using var source = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("CylaVel.CloudFileSystem." + name);
            if (source is null) continue;
            using var target = File.Create(Path.Combine(root, "Dokan-" + name));
            source.CopyTo(target);
        }
        // The version in the file name gives each release its own icon path.
        var destination = Path.Combine(root, "veltemex-drive-" + AppConfig.Version + ".ico");
        // Unlike the notices, a missing icon resource stops the whole operation.
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("CylaVel.veltemex-cloud2you-drive.ico")
            ?? throw new InvalidOperationException("ไม่พบโลโก้ไดรฟ์");
        using var file = File.Create(destination);
        stream.CopyTo(file);
        return destination;
    }

    public static void Create()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        Directory.CreateDirectory(desktop);
        var icon = EnsureIcon();
        // On Windows the shell object comes from its COM ProgID, and elsewhere from a type looked
        // up by name. If either lookup returns null, the code throws.
        var shellType = (Environment.OSVersion.Platform == PlatformID.Win32NT ? Type.GetTypeFromProgID("WScript.Shell") : Type.GetType("CylaVel.Stubs.WScriptShell"))
            ?? throw new InvalidOperationException("Windows ไม่สามารถสร้างชอร์ตคัตได้");
        var shell = Activator.CreateInstance(shellType)!;
        object? link = null;
        try
        {
            link = ((dynamic)shell).CreateShortcut(Path.Combine(desktop, "Veltemex Cloud2You.lnk"));
            dynamic dynamicLink = link!;
            dynamicLink.TargetPath = InstallerBootstrap.InstalledExecutable;
            dynamicLink.Arguments = "--open-drive";
            dynamicLink.WorkingDirectory = InstallerBootstrap.InstallDirectory;
            // The ",0" suffix selects the first icon inside the file.
            dynamicLink.IconLocation = icon + ",0";
            dynamicLink.Description = "เปิดไดรฟ์กลาง Veltemex Cloud2You (J:)";
            dynamicLink.Save();
        }
        finally
        {
            // link stays null if CreateShortcut threw, and only real COM wrappers are released.
            if (link != null && System.Runtime.InteropServices.Marshal.IsComObject(link)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
            if (System.Runtime.InteropServices.Marshal.IsComObject(shell)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }

        var legacy = Path.Combine(desktop, "Veltemex Cloud2You.url");
        // Only a .url file that targets J: is removed, so an unrelated file with the same name
        // survives.
        if (File.Exists(legacy) && File.ReadAllText(legacy).Contains("URL=file:///J:/", StringComparison.OrdinalIgnoreCase))
            File.Delete(legacy);
    }
}
