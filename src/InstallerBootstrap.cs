/*
 * Decides at startup whether this process runs the application or acts as an installer, updater or
 * recovery helper, and keeps one managed executable under the per-user local app data folder.
 * EnsureInstalled routes on the command-line arguments, and returns true only when the caller
 * should go on to run the application in this process. The update path works in order: it
 * validates a copy that is running from the Updates workspace against the version, size and
 * SHA-256 passed to it, and stages that copy beside the installation. It then waits for the parent
 * process, refuses to continue if an installed copy is running, and hands off to
 * UpdatePackageReplacement. Failures are reported to one of two control planes. Startup cleanup
 * removes legacy staged files and prunes old backups.
 */
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Security.Cryptography;
namespace CylaVel;

// The launched setup executable is disposable. Install or update the managed
// executable under LocalAppData, then every invocation uses the installed copy.
internal static class InstallerBootstrap
{
    /// <summary>
    /// Number of backups without a receipt that cleanup keeps, applied through Skip: with five such
    /// candidates, the three oldest are deleted.
    /// </summary>
    private const int RetainedUpdateBackups = 2;

    /// <summary>
    /// Matches leftover staged files in the install root: the product prefix, a dash, a version of
    /// two to four numeric parts, then ".staged" with an optional ".exe", compared
    /// case-insensitively.
    /// </summary>
    private static readonly Regex LegacyStagedName =
        new(@"^CylaVel-[0-9]+(?:\.[0-9]+){1,3}\.staged(?:\.exe)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches backup entries: an 8-digit and 6-digit timestamp, a version of two to four numeric
    /// parts, an optional 32-hex-digit GUID and optional ".exe", or a "reinstall-" name followed by
    /// a timestamp.
    /// </summary>
    private static readonly Regex ManagedBackupName = new(
        @"^(?:[0-9]{8}-[0-9]{6}-[0-9]+(?:\.[0-9]+){1,3}(?:-[a-f0-9]{32})?(?:\.exe)?|reinstall-[0-9]{8}-[0-9]{6})$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Recomputed on every access from the current user's local application data folder.
    /// </summary>
    public static string InstallDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CylaVel");
    public static string InstalledExecutable => Path.Combine(InstallDirectory, "CylaVel.exe");

    /// <summary>
    /// A false result means this process has done (or failed) its installer, updater or helper work
    /// and should exit. Helper mode and update-apply mode are checked before --portable and before
    /// the installed-path comparison, so those flags win over both.
    /// </summary>
    public static bool EnsureInstalled(string[] args)
    {
        // Both paths go through GetFullPath so the case-insensitive comparison below compares
        // normalized forms.
        var current = Path.GetFullPath(Application.ExecutablePath);
        var installed = Path.GetFullPath(InstalledExecutable);

        if (RecoveryBootstrap.IsHelper(args))
        {
            try
            {
                var started = RecoveryBootstrap.RunHelper(RecoveryBootstrapScope.Production(), current, args);
                // Only the two listed helper outcomes give exit code 0; any other result, or an
                // exception, gives 1.
                Environment.ExitCode = started == "restored_previous_image" || started == "previous_image_present"
                    ? 0
                    : 1;
            }
            catch
            {
                Environment.ExitCode = 1;
            }
            return false;
        }

        // Update mode returns false whether the apply succeeds or fails; the restarted installed
        // copy is the one that keeps running.
        if (args.Contains("--auto-update-apply", StringComparer.OrdinalIgnoreCase))
        {
            ApplyAutomaticUpdate(current, installed, args);
            return false;
        }

        // Portable runs skip installation entirely and run from wherever they were launched.
        if (args.Contains("--portable", StringComparer.OrdinalIgnoreCase)) return true;
        if (string.Equals(current, installed, StringComparison.OrdinalIgnoreCase))
        {
            // Running as the installed copy: the recovery controller can veto startup, and cleanup
            // is skipped when the process was launched with a startup pipe during an update
            // handshake.
            if (!RecoveryStartupController.ShouldContinue(args)) return false;
            if (ShouldCleanupOnStartup(args)) CleanupObsoleteUpdateArtifacts(InstallDirectory);
            return true;
        }

        // Install from a launched copy: driver, directory, shell files, a notice shown before the
        // elevation prompt, elevated shell registration, copy, shortcut, then launch with
        // --installed. StopInstalledInstance throws if an installed copy is running, so the copy
        // step runs only when none was found.
        try
        {
            DriverRuntime.EnsureInstalled();
            Directory.CreateDirectory(InstallDirectory);
            var shell = ShellIntegration.PrepareFiles();
            MessageBox.Show(
                "ขั้นตอนถัดไป Windows จะแสดงหน้าต่างขอสิทธิ์ติดตั้งไอคอนสถานะซิงก์\r\n\r\nกรุณากด Yes เพื่อให้เครื่องหมายกำลังซิงก์และเครื่องหมายถูกแสดงใน File Explorer",
                "Veltemex Cloud2You", MessageBoxButtons.OK, MessageBoxIcon.Information);
            ShellIntegration.RegisterWithElevation(shell);
            StopInstalledInstance(installed);
            CopyWithRetry(current, installed);
            DesktopShortcut.Create();
            Process.Start(new ProcessStartInfo(installed)
            {
                Arguments = "--installed",
                UseShellExecute = true,
                WorkingDirectory = InstallDirectory
            });
        }
        catch (Exception ex)
        {
            // Any failure in the sequence stops it where it is and shows the exception message;
            // the method still returns false.
            MessageBox.Show("อัปเดต Veltemex Cloud2You ไม่สำเร็จ\r\n\r\n" + ex.Message +
                "\r\n\r\nกรุณาปิดโปรแกรมแล้วเปิดตัวติดตั้งอีกครั้ง", "Veltemex Cloud2You",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        return false;
    }

    /// <summary>
    /// Reads its arguments by name. Absent values become empty strings and fail the validation
    /// below, except the control plane, which defaults, and the parent id.
    /// </summary>
    private static void ApplyAutomaticUpdate(string current, string installed, string[] args)
    {
        var commandId = ArgumentValue(args, "--update-command-id");
        var targetVersion = ArgumentValue(args, "--target-version");
        var expectedHash = ArgumentValue(args, "--expected-sha256");
        var expectedSize = ArgumentValue(args, "--expected-size");
        // Missing control-plane metadata defaults to the legacy control plane.
        var controlPlane = ArgumentValue(args, "--update-control-plane");
        if (controlPlane == "") controlPlane = "legacy";
        // A missing or unparsable parent id leaves 0, which WaitForParentExit treats as nothing to
        // wait for.
        int.TryParse(ArgumentValue(args, "--parent-process-id"), out var parentProcessId);
        string? temporary = null;
        UpdateApplyJournal? applyJournal = null;
        var currentLength = 0L;
        // The trailing separator keeps a sibling directory such as "Updates2" from passing the
        // prefix check.
        var updatesPrefix = Path.GetFullPath(Path.Combine(InstallDirectory, "Updates")) +
            Path.DirectorySeparatorChar;
        // Validation requires all of these: a path under Updates; a control plane of legacy or
        // postgres; a size from 1 byte to 512 MiB that matches the expected size (mandatory for
        // postgres); a command id of 16 to 64 hex digits; a 64-hex hash; equal parsed target and
        // file product versions; and a matching file SHA-256. Any failure goes to the catch and is
        // reported.
        try
        {
            // Only the self-copy from the managed Updates workspace may patch
            // the installation, and only when its version and checksum match.
            if (!Path.GetFullPath(current).StartsWith(updatesPrefix, StringComparison.OrdinalIgnoreCase) ||
                (controlPlane != "legacy" && controlPlane != "postgres") ||
                !ValidExpectedSize(expectedSize, new FileInfo(current).Length, controlPlane == "postgres") ||
                !Regex.IsMatch(commandId, "^[a-f0-9]{16,64}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
                !Regex.IsMatch(expectedHash, "^[a-f0-9]{64}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
                !Version.TryParse(targetVersion, out var expectedVersion) ||
                !Version.TryParse(FileVersionInfo.GetVersionInfo(current).ProductVersion, out var actualVersion) ||
                actualVersion != expectedVersion ||
                !FileHash(current).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("ERROR_INVALID_STAGED_SIGNATURE");
            // Capture before replacing the image. Restart and reporting must
            // match this exact pending command, not a later update command.
            currentLength = new FileInfo(current).Length;
            // The staging name includes the command id. The copy is rehashed so that the bytes
            // handed to replacement are the bytes actually validated.
            temporary = Path.Combine(InstallDirectory, ".client-update-" + commandId + ".new");
            Directory.CreateDirectory(InstallDirectory);
            File.Copy(current, temporary, true);
            if (!FileHash(temporary).Equals(expectedHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Prepared update checksum mismatch");
            // If the parent is still alive after 30 seconds, an IOException aborts the apply
            // before anything is stopped or replaced.
            WaitForParentExit(parentProcessId);
            StopInstalledInstance(installed);
            var backups = Path.Combine(InstallDirectory, "UpdateBackups");
            Directory.CreateDirectory(backups);
            // The version label for the backup name: the old product version, "unknown" if it has
            // none, or "missing" when no installed executable exists.
            var previousVersion = File.Exists(installed)
                ? FileVersionInfo.GetVersionInfo(installed).ProductVersion ?? "unknown"
                : "missing";
            // The name is local time, then the sanitized version, then a dashless GUID and ".exe";
            // the GUID keeps two backups made in the same second distinct.
            var backup = Path.Combine(backups,
                DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + SafeName(previousVersion) + "-" +
                Guid.NewGuid().ToString("N") + ".exe");
            // The journal callback stores the journal in applyJournal, so both the commit-intent
            // action and the rollback report in the catch can read it.
            UpdatePackageReplacement.ReplaceAndStart(
                temporary,
                installed,
                backup,
                expectedHash,
                () =>
                {
                    // The restarted client receives the pipe name. VerifyAndCommitAsync gets the
                    // process, command, version, hash, installed size, 40-second and 10-second
                    // timeouts, and the commit-intent action, which throws if no journal was
                    // delivered. Blocking on GetResult keeps the apply synchronous, so failures
                    // surface through ReplaceAndStart into the catch below.
                    using var startupPipe = new UpdateStartupHandshake();
                    var started = Process.Start(new ProcessStartInfo(installed)
                    {
                        ArgumentList = { "--installed", "--update-startup-pipe", startupPipe.PipeName },
                        UseShellExecute = false,
                        WorkingDirectory = InstallDirectory
                    }) ?? throw new IOException("Unable to restart updated client");
                    using var process = started;
                    startupPipe.VerifyAndCommitAsync(
                        process,
                        commandId,
                        targetVersion,
                        expectedHash,
                        new FileInfo(installed).Length,
                        TimeSpan.FromSeconds(40),
                        TimeSpan.FromSeconds(10),
                        () => (applyJournal ?? throw new IOException("Missing apply journal"))
                            .RecordCommitIntent()).GetAwaiter().GetResult();
                },
                journal => applyJournal = journal,
                commandId,
                targetVersion,
                controlPlane);
        }
        catch (Exception ex)
        {
            // The staged file is removed on every failure.
            if (temporary != null) TryDelete(temporary);
            // An uncertain startup outcome returns without a report or a restart.
            if (ex is UpdateStartupUncertainException) return;
            // Uses the length captured before replacement; this length is still 0 if validation
            // failed first.
            var rollback = UpdateRollbackReport.TryCreate(
                installed,
                applyJournal,
                commandId,
                targetVersion,
                expectedHash,
                currentLength);
            ReportUpdateFailure(commandId, ex.Message, controlPlane, rollback);
            try
            {
                // Restarts the installed client only when the file exists and no process is
                // running from it. Each enumerated Process is disposed, either by the using or in
                // the catch. Errors in this fallback are swallowed because the failure has already
                // been reported.
                if (File.Exists(installed) && !Process.GetProcesses().Any(process =>
                {
                    try
                    {
                        using (process)
                            return string.Equals(RuntimeExecutableIdentity.ExecutableOf(process), installed,
                                StringComparison.OrdinalIgnoreCase);
                    }
                    catch
                    {
                        process.Dispose();
                        return false;
                    }
                }))
                    Process.Start(new ProcessStartInfo(installed)
                    {
                        Arguments = "--installed",
                        UseShellExecute = true,
                        WorkingDirectory = InstallDirectory
                    });
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns the value after the first case-insensitive match of name, or "" when the flag is
    /// absent or last: for example, ["--target-version","1.2"] gives "1.2", while
    /// ["--target-version"] gives "".
    /// </summary>
    private static string ArgumentValue(string[] args, string name)
    {
        var index = Array.FindIndex(args, value => value.Equals(name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : "";
    }

    /// <summary>
    /// Reads sequentially with a 1 MiB buffer. ToHexString returns uppercase, so callers compare
    /// case-insensitively.
    /// </summary>
    private static string FileHash(string path)
    {
        using var input = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            1024 * 1024,
            FileOptions.SequentialScan);
        return Convert.ToHexString(SHA256.HashData(input));
    }

    private static void WaitForParentExit(int processId)
    {
        // Zero, negative ids and this process's own id are skipped, so the method never waits on
        // itself.
        if (processId <= 0 || processId == Environment.ProcessId) return;
        // GetProcessById throws ArgumentException for a process that is gone. An unverifiable
        // identity is also treated as nothing to wait for.
        try
        {
            using var parent = Process.GetProcessById(processId);
            if (!RuntimeExecutableIdentity.WaitForExitOf(parent, 30_000))
                throw new IOException("โปรแกรมเดิมยังปิดไม่เสร็จ เลื่อนการอัปเดตเพื่อรักษางานที่เปิดอยู่");
        }
        catch (ArgumentException)
        {
            // The owner already exited.
        }
        catch (InvalidOperationException)
        {
            // The process identity cannot be verified.
        }
    }

    /// <summary>
    /// Keeps letters, digits, '-', '.' and '_': "1.2.3+abc" becomes "1.2.3abc".
    /// </summary>
    private static string SafeName(string value) => new string(value.Where(character =>
        char.IsLetterOrDigit(character) || character is '-' or '.' or '_').ToArray());

    /// <summary>
    /// Cleanup runs on every start except one launched with --update-startup-pipe.
    /// </summary>
    internal static bool ShouldCleanupOnStartup(string[] args) =>
        !args.Contains("--update-startup-pipe", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Size must be 1 byte to 512 MiB. An empty expected value passes only when not required;
    /// otherwise it must be plain digits (NumberStyles.None rejects signs, spaces and separators)
    /// equal to actual. "1048576" with actual 1048576 passes; "+1048576" fails.
    /// </summary>
    internal static bool ValidExpectedSize(string expected, long actual, bool required = false) =>
        actual > 0 && actual <= 512L * 1024 * 1024 &&
        (expected == "" && !required || long.TryParse(expected,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var size) &&
            size == actual);

    /// <summary>
    /// Best-effort reporting: it returns silently for an unknown control plane, an invalid command
    /// id or missing credentials, and swallows API errors. It sends status "failed" with 0, the
    /// error and any rollback.
    /// </summary>
    internal static void ReportUpdateFailure(
        string commandId,
        string error,
        string controlPlane = "legacy",
        UpdateRollbackReport? rollback = null)
    {
        if (controlPlane != "legacy" && controlPlane != "postgres")
            return;
        if (!Regex.IsMatch(commandId, "^[a-f0-9]{16,64}$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            return;
        try
        {
            var credentials = SecretStore.LoadCredentials();
            if (credentials == null) return;
            if (controlPlane == "postgres")
            {
                using var api = new PostgresAgentApi(credentials);
                api.ReportClientUpdateAsync(commandId, "failed", 0, error,
                    CancellationToken.None, rollback).GetAwaiter().GetResult();
            }
            else
            {
                using var api = new ApiClient(credentials.ServerBaseUrl, credentials.Token);
                api.ReportClientUpdateAsync(commandId, "failed", 0, error,
                    CancellationToken.None, rollback).GetAwaiter().GetResult();
            }
        }
        catch
        {
        }
    }

    // Keep the two newest update backups. Backups that still have an apply
    // receipt are never deleted by startup cleanup.
    internal static void CleanupObsoleteUpdateArtifacts(string installDirectory)
    {
        // The directory is checked and pinned before enumeration. Legacy staged files in the root
        // go first, then backups are pruned.
        try
        {
            var directory = Path.GetFullPath(installDirectory);
            LocalPreservationStore.CheckOwnedPath(directory);
            using var pinned = LocalPreservationStore.PinOwnedParents(directory);
            foreach (var file in Directory.EnumerateFiles(directory))
                if (LegacyStagedName.IsMatch(Path.GetFileName(file))) TryDelete(file);
            var backups = Path.Combine(directory, "UpdateBackups");
            if (!Directory.Exists(backups)) return;
            LocalPreservationStore.CheckOwnedPath(backups);
            using var pinnedLane = LocalPreservationStore.PinOwnedParents(backups);
            // Candidates are matching .exe files and matching directories that are not reparse
            // points. Receipted items are excluded before sorting, so they never use a retained
            // slot. The rest are ordered newest write first, with ties broken by name descending.
            var candidates = new List<FileSystemInfo>();
            candidates.AddRange(new DirectoryInfo(backups).EnumerateFiles("*.exe", SearchOption.TopDirectoryOnly)
                .Where(file => ManagedBackupName.IsMatch(file.Name)));
            candidates.AddRange(new DirectoryInfo(backups).EnumerateDirectories()
                .Where(item => ManagedBackupName.IsMatch(item.Name) && !item.Attributes.HasFlag(FileAttributes.ReparsePoint)));
            foreach (var stale in candidates
                .Where(item => !HasApplyReceipt(item.FullName))
                .OrderByDescending(item => item.LastWriteTimeUtc)
                .ThenByDescending(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .Skip(RetainedUpdateBackups))
            {
                // A failed delete of one entry does not stop the others.
                try
                {
                    if (stale is DirectoryInfo staleDirectory) staleDirectory.Delete(true);
                    else stale.Delete();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch
        {
            // Cleanup may retry later. Missing or permission-denied artifacts
            // never affect the already running application.
        }
    }

    /// <summary>
    /// Deletion errors are swallowed; a missing file is a no-op.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// The receipt is a sibling "&lt;backup&gt;.apply.json"; GetAttributes succeeding means it
    /// exists. Only not-found errors return false.
    /// </summary>
    internal static bool HasApplyReceipt(string backup)
    {
        try
        {
            File.GetAttributes(backup + ".apply.json");
            return true;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
        catch
        {
            // An unexpected receipt status error must fail closed and keep state.
            return true;
        }
    }

    /// <summary>
    /// Does not terminate anything. It throws IOException at the first other process whose
    /// executable path equals the installed path, case-insensitively, and skips processes whose
    /// path cannot be read.
    /// </summary>
    private static void StopInstalledInstance(string installedExecutable)
    {
        var currentId = Environment.ProcessId;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (process.Id == currentId) continue;
                try
                {
                    if (!string.Equals(RuntimeExecutableIdentity.ExecutableOf(process), installedExecutable,
                        StringComparison.OrdinalIgnoreCase))
                        continue;
                    throw new IOException("Veltemex รุ่นเดิมยังทำงานอยู่ กรุณาบันทึกงานและปิดโปรแกรมก่อนติดตั้งอีกครั้ง");
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Makes up to 8 attempts with 250 ms after each failure, about 2 seconds in total. Only
    /// IOException and UnauthorizedAccessException are retried; after the last attempt, the last
    /// error is wrapped in an IOException.
    /// </summary>
    private static void CopyWithRetry(string source, string destination)
    {
        Exception? last = null;
        for (var attempt = 0; attempt < 8; attempt++)
        {
            try
            {
                File.Copy(source, destination, true);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                last = ex;
                Thread.Sleep(250);
            }
        }
        throw new IOException("ไม่สามารถแทนที่ไฟล์โปรแกรมรุ่นเดิมได้", last);
    }
}
