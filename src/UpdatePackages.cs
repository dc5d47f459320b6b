using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace CylaVel;

/// <summary>
/// Remembers which staged packages passed AutomaticUpdate.IsVerifiedPackageAsync, so that waits
/// for a safe point do not hash the same file again. A result is kept only while the file keeps
/// the length and write time it was verified with.
/// </summary>
internal sealed class VerifiedUpdatePackage : IDisposable
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (long Length, DateTime Written)> _verified = new(StringComparer.OrdinalIgnoreCase);

    public async Task<bool> VerifyAsync(string stagedPath, ClientUpdateCommand command, CancellationToken cancellationToken)
    {
        var key = Path.GetFullPath(stagedPath) + "\n" + command.CommandId + "\n" + command.Sha256.ToLowerInvariant() + "\n" + command.Size;
        var info = new FileInfo(stagedPath);
        lock (_gate)
        {
            if (info.Exists && _verified.TryGetValue(key, out var seen) && seen == (info.Length, info.LastWriteTimeUtc)) return true;
            _verified.Remove(key);
        }
        if (!await AutomaticUpdate.IsVerifiedPackageAsync(stagedPath, command, cancellationToken)) return false;
        info.Refresh();
        lock (_gate) _verified[key] = (info.Length, info.LastWriteTimeUtc);
        return true;
    }

    /// <summary>
    /// Forgets what was verified, so the next attempt verifies its package again.
    /// </summary>
    public void Dispose() { lock (_gate) _verified.Clear(); }
}

/// <summary>
/// Where updates are downloaded and staged, and how the staged program is started.
/// </summary>
internal sealed class UpdateExecutionScope(string directoryPath)
{
    public string DirectoryPath { get; } = directoryPath;

    /// <summary>
    /// The Updates folder of the installed program; the apply step runs only from there.
    /// </summary>
    public static UpdateExecutionScope Production() => new(Path.Combine(SecretStore.DirectoryPath, "Updates"));

    public void Launch(ProcessStartInfo start)
    {
        using var process = Process.Start(start) ?? throw new IOException("Unable to start the update package");
    }
}

/// <summary>
/// A PostgreSQL update download that survives restarts: the bytes already written are kept with a
/// journal naming the origin, device and command, and the next attempt asks only for the rest.
/// </summary>
internal sealed class OwnedUpdateDownload : IDisposable
{
    private sealed record Journal(string Origin, string DeviceId, string CommandId, string Sha256, long Size);
    private readonly string _directory, _partial;
    private readonly ClientUpdateCommand _command;
    private readonly FileStream _lock;

    public OwnedUpdateDownload(string journalDirectory, string origin, string deviceId, ClientUpdateCommand command)
    {
        _directory = Path.GetFullPath(journalDirectory);
        _command = command;
        Origin = PostgresChangeTransport.ValidateOrigin(origin).AbsoluteUri.TrimEnd('/');
        LocalPreservationStore.CheckOwnedPath(_directory);
        Directory.CreateDirectory(_directory);
        // One owner at a time: the lock file stays open without sharing until Dispose.
        _lock = new FileStream(Path.Combine(_directory, "download.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        _partial = Path.Combine(_directory, "package.download");
        var journalPath = Path.Combine(_directory, "journal.json");
        var expected = new Journal(Origin, deviceId, command.CommandId, command.Sha256.ToLowerInvariant(), command.Size);
        Journal? saved = null;
        try
        {
            if (File.Exists(journalPath))
            {
                var raw = File.ReadAllBytes(journalPath);
                using (var document = JsonDocument.Parse(raw)) SyncStateStorage.RejectDuplicateProperties(document.RootElement);
                saved = JsonSerializer.Deserialize<Journal>(raw);
            }
        }
        catch (JsonException) { saved = null; }
        // Bytes written for another origin, device or command are never resumed.
        if (saved != expected)
        {
            if (File.Exists(_partial)) File.Delete(_partial);
            SecretStore.WriteAtomic(journalPath, JsonSerializer.SerializeToUtf8Bytes(expected));
        }
        var committed = File.Exists(_partial) ? new FileInfo(_partial).Length : 0;
        if (committed > command.Size) { File.Delete(_partial); committed = 0; }
        CommittedBytes = committed;
    }

    public string Origin { get; }
    public long CommittedBytes { get; private set; }

    public async Task DownloadAsync(HttpClient control, Action<long, long> progress, CancellationToken cancellationToken)
    {
        if (CommittedBytes < _command.Size)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Origin + _command.DownloadUrl);
            if (CommittedBytes > 0) request.Headers.Range = new(CommittedBytes, null);
            using var response = await control.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException("Update package unavailable", null).WithStatus(response.StatusCode);
            // A server that ignores the range sends the whole package again, which restarts the file.
            var resumed = CommittedBytes > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent
                && response.Content.Headers.ContentRange?.From == CommittedBytes;
            if (!resumed) CommittedBytes = 0;
            using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var output = new FileStream(_partial, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 262144, FileOptions.Asynchronous);
            var buffer = new byte[262144];
            int count;
            progress(CommittedBytes, _command.Size);
            while ((count = await input.ReadAsync(buffer, cancellationToken)) != 0)
            {
                if (CommittedBytes + count > _command.Size) throw new InvalidDataException("Update package size mismatch");
                await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                await output.FlushAsync(cancellationToken);
                CommittedBytes += count;
                progress(CommittedBytes, _command.Size);
            }
            output.Flush(true);
        }
        if (CommittedBytes != _command.Size) throw new IOException("Update package download ended early");
    }

    /// <summary>
    /// Moves the finished download to its staged name once its size and SHA-256 match the
    /// command; a mismatch discards it so the next attempt starts from zero.
    /// </summary>
    public async Task<string> StageAsync(VerifiedUpdatePackage cache, CancellationToken cancellationToken)
    {
        var staged = Path.Combine(_directory, "package.staged.exe");
        if (!await AutomaticUpdate.IsVerifiedPackageAsync(_partial, _command, cancellationToken))
        {
            File.Delete(_partial);
            CommittedBytes = 0;
            throw new InvalidDataException("Update package checksum mismatch");
        }
        File.Move(_partial, staged, true);
        if (!await cache.VerifyAsync(staged, _command, cancellationToken))
            throw new InvalidDataException("Prepared update verification failed");
        return staged;
    }

    public void Dispose() => _lock.Dispose();
}

/// <summary>
/// What is installed after a failed update, sent with the failure report so the server knows
/// which program the device runs now.
/// </summary>
internal sealed class UpdateRollbackReport
{
    public string CommandId { get; set; } = "";
    public string TargetVersion { get; set; } = "";
    public string ExpectedSha256 { get; set; } = "";
    public string InstalledSha256 { get; set; } = "";
    public long InstalledSize { get; set; }
    public string InstalledVersion { get; set; } = "";
    public bool Restored { get; set; }

    /// <summary>
    /// Null when the installed program cannot be read; the report is then sent without it.
    /// </summary>
    public static UpdateRollbackReport? TryCreate(string installed, UpdateApplyJournal? journal, string commandId, string targetVersion,
        string expectedHash, long previousLength)
    {
        try
        {
            using var lease = new UpdateFileLease(installed);
            var hash = lease.Hash();
            return new UpdateRollbackReport
            {
                CommandId = commandId, TargetVersion = targetVersion, ExpectedSha256 = expectedHash.ToLowerInvariant(),
                InstalledSha256 = hash, InstalledSize = lease.Length,
                InstalledVersion = FileVersionInfo.GetVersionInfo(installed).ProductVersion ?? "",
                Restored = journal?.Phase == "rolled_back" || !hash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase) && lease.Length == previousLength
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException) { return null; }
    }
}
