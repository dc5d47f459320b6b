/*
 * Holds the client's fixed settings and runs its self-update. An update command is validated, and
 * its package is downloaded or reused from a cache. The package is checked by size and SHA-256,
 * staged as an executable, and then launched with arguments that describe the command.
 * AgentConnection.RequireUpdatePlane picks one of two transports for each command: a resumable
 * OwnedUpdateDownload through PostgresAgentApi, or a temporary file through ApiClient. Progress
 * goes to the server through the matching client. The caller supplies the cache, the preparation
 * and the ready checks, so the apply step runs only when readyForApply and UpdateApplyCoordinator
 * both allow it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CylaVel;

internal static class AppConfig
{
    public const string BrandName = "Veltemex Cloud2You";
    public const string ServerBaseUrl = "https://cloud-service.example";
    public const string CloudDriveName = "J:";
    public const string CloudDriveRoot = @"J:\";
    /// <summary>Target default allocation requested for each NAS account.</summary>
    public const long DefaultQuotaBytes = 214_748_364_800;
    public const int PollSeconds = 3;
    /// <summary>
    /// Read fresh on each access. IsNewer parses it with Version.TryParse, so an unparsable running
    /// version makes every command count as not newer.
    /// </summary>
    public static string Version => RuntimeExecutableIdentity.RunningVersion;
    /// <summary>
    /// Where new devices enrol; the EnrollmentOrigin setting of CylaVel.exe.config can name
    /// another server.
    /// </summary>
    public static string EnrollmentOrigin =>
        System.Configuration.ConfigurationManager.AppSettings["EnrollmentOrigin"] ?? "https://drive-service.example";
    /// <summary>
    /// Calls LocalSyncPath.Select(null) on every read; nothing is cached here.
    /// </summary>
    public static string SyncPath => LocalSyncPath.Select(null);
}

internal static class AutomaticUpdate
{
    /// <summary>
    /// Upper bound for a command's Size, which is 512 MiB; Validate rejects anything larger.
    /// </summary>
    private const long MaximumPackageBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Anchored with \A and \z so the whole id must be 16 to 64 hex characters, and a trailing
    /// newline fails. CommandId is later joined into file names, so this keeps path separators out
    /// of them.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SafeId =
        new(@"\A[a-f0-9]{16,64}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Exactly 64 hex characters, in either case, which is the length of a hex SHA-256 digest.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SafeHash =
        new(@"\A[a-f0-9]{64}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns false for a null command or when either version fails to parse. Version compares
    /// component by component, so a current version of 1.2.0 against a target of 1.10.0 returns
    /// true.
    /// </summary>
    public static bool IsNewer(ClientUpdateCommand? command)
    {
        if (command is null || !Version.TryParse(AppConfig.Version, out var current) || !Version.TryParse(command.TargetVersion, out var target))
        {
            return false;
        }

        return target > current;
    }

    /// <summary>
    /// Returns Launched only when the coordinator launched the staged package. It returns Deferred
    /// when the system is not ready or the coordinator declines, Cancelled only when the caller's
    /// token fired, and Failed for any other exception after a best-effort failure report. Passing
    /// packageCache keeps verification across calls; otherwise a local cache is created and
    /// disposed at the end.
    /// </summary>
    public static async Task<UpdateAttemptOutcome> DownloadAndLaunchAsync(
        DeviceCredentials credentials,
        ClientUpdateCommand command,
        Action<string>? statusChanged,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task<bool>>? prepareForApply,
        Func<bool> readyForApply,
        Action releasePreparation,
        Action? packageReady = null,
        VerifiedUpdatePackage? packageCache = null,
        UpdateExecutionScope? execution = null)
    {
        // Never retain the authenticated server authority beyond the
        // strict contract fields consumed by the update workflow.
        command = new() { CommandId = command.CommandId, TargetVersion = command.TargetVersion, Sha256 = command.Sha256, Size = command.Size, DownloadUrl = command.DownloadUrl };
        // Runs before the try, so an invalid command throws straight to the caller, with no
        // failure report and no releasePreparation. It also ensures the id and hash used in file
        // names below are plain hex.
        Validate(command);
        var postgres = AgentConnection.RequireUpdatePlane(credentials, command);
        execution ??= UpdateExecutionScope.Production();
        var updateDirectory = execution.DirectoryPath;
        LocalPreservationStore.CheckOwnedPath(updateDirectory);
        Directory.CreateDirectory(updateDirectory);
        using var directoryPin = LocalPreservationStore.PinOwnedParents(updateDirectory);
        // The temporary name depends only on the command id. The journal name adds the lowercase
        // hash, so the same id with a different hash gets a separate journal.
        var temporary = Path.Combine(updateDirectory, command.CommandId + ".download");
        var journal = Path.Combine(updateDirectory, command.CommandId + "-" + command.Sha256.ToLowerInvariant() + ".journal");
        // The legacy staged name carries the target version and hash; the other transport stages
        // under the journal path.
        var staged = postgres
            ? Path.Combine(journal, "package.staged.exe")
            : Path.Combine(updateDirectory, $"CylaVel-{command.TargetVersion}-{command.Sha256.ToLowerInvariant()}.staged.exe");
        var verified = false;
        // On the error paths below, the cache in use is disposed whether it was passed in or
        // created here.
        using var ownedCache = packageCache is null ? new VerifiedUpdatePackage() : null;
        var cache = packageCache ?? ownedCache!;
        // Only the legacy partial download is discarded; the journal is kept, and its committed
        // bytes set the first progress report.
        if (!postgres)
        {
            TryDelete(temporary);
        }
        try
        {
            using var api = postgres
                ? null
                : new ApiClient(credentials.ServerBaseUrl, credentials.Token);
            using var pg = postgres ? new PostgresAgentApi(credentials) : null;
            // If verified earlier, do not download again; this can span check-only, ready waits and repair.
            if (!await cache.VerifyAsync(staged, command, cancellationToken))
            {
                if (postgres)
                {
                    using var download = new OwnedUpdateDownload(journal, credentials.ServerBaseUrl, credentials.DeviceId, command);
                    // For example, 30 MB committed of a 120 MB package reports 25. Validate
                    // guarantees Size is above zero.
                    await ReportAsync("downloading", (int)(download.CommittedBytes * 100 / command.Size), cancellationToken);
                    // Starting at -1 means the first progress report is sent at 4% or above. After
                    // that, one goes out at each 5-point step, and always at 100.
                    var lastReported = -1;
                    var progressReports = new CoalescedUpdateProgress((percent, token) => ReportAsync("downloading", percent, token), cancellationToken);
                    try
                    {
                        // Runs the callback synchronously and hands percentages to progressReports
                        // rather than awaiting the server there. CompleteAsync is awaited before
                        // "verifying", and DisposeAsync runs in the finally either way.
                        await pg!.DownloadClientUpdateAsync(download, (done, total) =>
                        {
                            var percentage = (int)Math.Clamp(done * 100 / total, 0, 100);
                            statusChanged?.Invoke($"กำลังอัปเดตเป็นรุ่น {command.TargetVersion} · ดาวน์โหลด {percentage}%");
                            if (percentage >= lastReported + 5 || percentage == 100)
                            {
                                lastReported = percentage;
                                progressReports.Report(percentage);
                            }
                        }, cancellationToken);
                        await progressReports.CompleteAsync();
                        await ReportAsync("verifying", 100, cancellationToken);
                        // The path returned by StageAsync replaces the computed staged path and is
                        // the file that is launched.
                        staged = await download.StageAsync(cache, cancellationToken);
                    }
                    finally { await progressReports.DisposeAsync(); }
                }
                else
                {
                // Removes any earlier staged copy before a fresh legacy download.
                TryDelete(staged);
            await ReportAsync("downloading", 0, cancellationToken);
            // With lastReported at 0 and a last report at 20, callbacks at 22 and 24 are skipped
            // and 25 is reported.
            var lastReported = 0;
            var progressReports = new CoalescedUpdateProgress((percent, token) => ReportAsync("downloading", percent, token), cancellationToken);
            try
                {
                statusChanged?.Invoke("กำลังอัปเดตเป็นรุ่น " + command.TargetVersion + " · ดาวน์โหลด 0%");
            await api!.DownloadClientUpdateAsync(command, temporary, (done, total) =>
                {
                    // A zero or unknown total shows 0% instead of dividing by zero.
                    var percentage = total > 0 ? (int)Math.Clamp(done * 100 / total, 0, 100) : 0;
                    statusChanged?.Invoke($"กำลังอัปเดตเป็นรุ่น {command.TargetVersion} · ดาวน์โหลด {percentage}%");
                    if (percentage >= lastReported + 5 || percentage == 100)
                    {
                        lastReported = percentage;
                        progressReports.Report(percentage);
                    }
                }, cancellationToken);
            await progressReports.CompleteAsync();
            statusChanged?.Invoke("กำลังตรวจสอบความถูกต้องของไฟล์อัปเดต…");
            await ReportAsync("verifying", 100, cancellationToken);
            var info = new FileInfo(temporary);
            // The length check comes first, so a truncated or oversized file is rejected without
            // hashing.
            if (!info.Exists || info.Length != command.Size)
            {
                throw new InvalidDataException("Update package size mismatch");
            }
            using (var stream = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                // Convert.ToHexString yields uppercase, so the comparison ignores case because
                // SafeHash accepts either.
                var digest = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken));
                if (!digest.Equals(command.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Update package checksum mismatch");
                }
            }
                // Overwrites any existing staged file. The VerifyAsync call after it re-checks the
                // moved copy through the cache, so later calls skip the download.
                File.Move(temporary, staged, true);
                if (!await cache.VerifyAsync(staged, command, cancellationToken))
                {
                    throw new InvalidDataException("Prepared update verification failed");
                }
                }
                finally { await progressReports.DisposeAsync(); }
            }
            }
            // Set once the package is staged, so the general failure handler keeps the staged file
            // when a later step fails.
            verified = true;
            packageReady?.Invoke();

            // When not ready, the staged package and cache are left in place, waiting_idle is
            // reported best effort, and the caller gets Deferred.
            if (!readyForApply())
            {
                statusChanged?.Invoke("อัปเดตพร้อมแล้ว · ระบบจะติดตั้งอัตโนมัติเมื่อไฟล์และงานรับส่งพร้อม");
                await ReportProgressBestEffortAsync(credentials, command.CommandId, "waiting_idle", 100, postgres);
                return UpdateAttemptOutcome.Deferred;
            }
            // The staged executable itself is started, with the update directory as its working
            // directory.
            var start = new ProcessStartInfo
            {
                FileName = staged,
                UseShellExecute = false,
                WorkingDirectory = updateDirectory
            };
            start.ArgumentList.Add("--auto-update-apply");
            start.ArgumentList.Add("--parent-process-id");
            start.ArgumentList.Add(Environment.ProcessId.ToString());
            start.ArgumentList.Add("--update-command-id");
            start.ArgumentList.Add(command.CommandId);
            start.ArgumentList.Add("--target-version");
            start.ArgumentList.Add(command.TargetVersion);
            start.ArgumentList.Add("--expected-sha256");
            start.ArgumentList.Add(command.Sha256);
            start.ArgumentList.Add("--expected-size");
            // Invariant culture keeps the byte count free of culture-specific digit grouping.
            start.ArgumentList.Add(command.Size.ToString(System.Globalization.CultureInfo.InvariantCulture));
            start.ArgumentList.Add("--update-control-plane");
            start.ArgumentList.Add(postgres ? "postgres" : "legacy");
            // The coordinator receives the "applying" reporter, the preparation step, the launch
            // action and the release action. A false result leads to the waiting_idle report and
            // Deferred.
            var launched = await UpdateApplyCoordinator.TryApplyAsync(
                ReportApplyingAsync,
                prepareForApply,
                () => {
                    statusChanged?.Invoke("กำลังติดตั้งรุ่น " + command.TargetVersion + " และเปิดโปรแกรมใหม่…");
                    execution.Launch(start);
                },
                releasePreparation,
                cancellationToken);
            if (!launched)
            {
                statusChanged?.Invoke("อัปเดตพร้อมแล้ว · ระบบรอจังหวะปลอดภัยและจะดำเนินการเอง");
                await ReportProgressBestEffortAsync(credentials, command.CommandId, "waiting_idle", 100, postgres);
            }
            return launched ? UpdateAttemptOutcome.Launched : UpdateAttemptOutcome.Deferred;
            // Chooses the client by transport; api and pg are each non-null only on their own
            // transport.
            Task ReportAsync(string state, int progress, CancellationToken token = default)
            {
                if (!postgres) { return api!.ReportClientUpdateAsync(command.CommandId, state, progress, cancellationToken: token); }
                return pg!.ReportClientUpdateAsync(command.CommandId, state, progress, cancellationToken: token);
            }
            Task ReportApplyingAsync(CancellationToken token) => ReportAsync("applying", 100, token);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            cache.Dispose();
            releasePreparation();
            if (!postgres) { TryDelete(temporary); }
            return UpdateAttemptOutcome.Cancelled;
        }
        catch (Exception exception)
        {
            cache.Dispose();
            releasePreparation();
            // The reporting error is swallowed, so the legacy cleanup and status message still run
            // after it.
            await ReportFailureBestEffortAsync(credentials, command.CommandId, exception.Message, postgres);
            if (!postgres)
            {
                TryDelete(temporary);
                // The staged file is deleted only if verification never succeeded, so a verified
                // package survives for a retry.
                if (!verified) { TryDelete(staged); }
            }
            statusChanged?.Invoke("เลื่อนการอัปเดตและจะลองใหม่อัตโนมัติ · โปรแกรมเดิมยังทำงานตามปกติ");
            return UpdateAttemptOutcome.Failed;
        }
    }

    internal static async Task<bool> IsVerifiedPackageAsync(string path, ClientUpdateCommand command, CancellationToken token)
    {
        // Returns false for a missing file or a wrong length without reading its contents.
        if (!File.Exists(path) || new FileInfo(path).Length != command.Size) { return false; }
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var digest = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream, token));
        return digest.Equals(command.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    internal static void Validate(ClientUpdateCommand command)
    {
        // DownloadUrl must exactly equal one of two relative forms that end with this command's
        // id. Size must be from 1 byte up to MaximumPackageBytes.
        if (!SafeId.IsMatch(command.CommandId) || !SafeHash.IsMatch(command.Sha256) || !Version.TryParse(command.TargetVersion, out _) || (command.DownloadUrl != "/api/agent/client_update.php?command_id=" + command.CommandId && command.DownloadUrl != "/api/v2/client_update.php?command_id=" + command.CommandId) || command.Size <= 0 || command.Size > MaximumPackageBytes)
        {
            throw new InvalidDataException("Invalid client update command");
        }
    }

    /// <summary>
    /// Creates a fresh client for each report, passes no cancellation token and swallows every
    /// exception, so the caller's result never depends on the report.
    /// </summary>
    private static async Task ReportProgressBestEffortAsync(
        DeviceCredentials credentials,
        string id,
        string status,
        int progress,
        bool postgres = false)
    {
        try
        {
            if (postgres) { using var api = new PostgresAgentApi(credentials); await api.ReportClientUpdateAsync(id, status, progress); return; }
            using var legacy = new ApiClient(credentials.ServerBaseUrl, credentials.Token);
            await legacy.ReportClientUpdateAsync(id, status, progress);
        }
        catch { /* normal auto-update polling must be able to retry */ }
    }

    /// <summary>
    /// Sends state "failed" with progress 0 and the exception message, using the same fresh-client
    /// and swallow-all approach as the progress report.
    /// </summary>
    private static async Task ReportFailureBestEffortAsync(
        DeviceCredentials credentials,
        string id,
        string error,
        bool postgres = false)
    {
        try
        {
            if (postgres) { using var api = new PostgresAgentApi(credentials); await api.ReportClientUpdateAsync(id, "failed", 0, error); return; }
            using var legacy = new ApiClient(credentials.ServerBaseUrl, credentials.Token);
            await legacy.ReportClientUpdateAsync(id, "failed", 0, error);
        }
        catch { /* preserve the original installed client */ }
    }

    /// <summary>
    /// A missing file is skipped, and any delete error is ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) { File.Delete(path); } }
        catch { /* a later staged-file cleanup can try again */ }
    }
}
