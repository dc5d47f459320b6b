using System.Security.Cryptography;
using System.Text.Json;

namespace CylaVel;

/// <summary>
/// Counts of one cleanup run; Retry asks for another run later, when some copies could not be
/// checked because they were in use.
/// </summary>
internal sealed record LegacyCleanupResult(int Deleted, int Retained, bool Retry);

/// <summary>
/// After a device moved from the two-way folder to the cloud-only drive, removes the folder's
/// old copies, but only those whose bytes the server holds exactly. Every removal is journaled
/// before the file is deleted, so an interrupted run finishes its bookkeeping on the next one;
/// anything that differs from the server, or is open, stays.
/// </summary>
internal sealed class LegacySyncCleanup(DeviceCredentials credentials, ApiClient api, Func<SyncState> loadState,
    Action<SyncState> saveState, string journalDirectory, bool dryRun)
{
    public async Task<LegacyCleanupResult> RunAsync(CancellationToken cancellationToken)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(credentials.SyncPath));
        Directory.CreateDirectory(journalDirectory);
        var journal = Path.Combine(journalDirectory, credentials.DeviceId + ".json");
        var state = loadState();
        // Removals journaled by an interrupted run are finished first.
        if (File.Exists(journal))
        {
            foreach (var path in JsonSerializer.Deserialize<string[]>(File.ReadAllBytes(journal)) ?? [])
                state.Files.Remove(path);
            saveState(state);
            File.Delete(journal);
        }
        if (state.Files.Count == 0) return new(0, 0, false);
        var manifest = await api.ManifestAsync(0, cancellationToken);
        var remote = manifest.Files.ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);
        var deleted = new List<string>();
        var retained = 0;
        var retry = false;
        foreach (var path in state.Files.Keys.ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var full = Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(full)) { deleted.Add(path); continue; }
            try
            {
                // FileShare.None proves no program holds the copy while it is checked.
                using (var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.None))
                    if (!remote.TryGetValue(path, out var file) || stream.Length != file.Size
                        || !Convert.ToHexString(SHA256.HashData(stream)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        retained++;
                        continue;
                    }
                if (dryRun) { deleted.Add(path); continue; }
                SecretStore.WriteAtomic(journal, JsonSerializer.SerializeToUtf8Bytes(deleted.Append(path).ToArray()));
                File.Delete(full);
                deleted.Add(path);
            }
            catch (IOException) { retained++; retry = true; }
            catch (UnauthorizedAccessException) { retained++; retry = true; }
        }
        if (!dryRun)
        {
            foreach (var path in deleted) state.Files.Remove(path);
            saveState(state);
            if (File.Exists(journal)) File.Delete(journal);
        }
        return new(deleted.Count, retained, retry);
    }
}
