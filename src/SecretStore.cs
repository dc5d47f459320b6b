using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CylaVel;

/// <summary>
/// Per-user store under the local application data folder. The credentials carry the device
/// token, so they are encrypted for the current user; the sync state and the disconnected flag
/// hold nothing secret.
/// </summary>
static class SecretStore
{
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CylaVel.Credentials.v1");
    static readonly object Gate = new();

    public static string DirectoryPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CylaVel");

    static string CredentialsPath => Path.Combine(DirectoryPath, "credentials.dat");
    static string DisconnectedPath => Path.Combine(DirectoryPath, "disconnected");
    static string StatePath => Path.Combine(DirectoryPath, "sync-state.json");

    public static DeviceCredentials? LoadCredentials()
    {
        lock (Gate)
        {
            if (!File.Exists(CredentialsPath)) return null;
            byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(CredentialsPath), Entropy, DataProtectionScope.CurrentUser);
            try { return JsonSerializer.Deserialize<DeviceCredentials>(raw); }
            finally { CryptographicOperations.ZeroMemory(raw); }
        }
    }

    public static void SaveCredentials(DeviceCredentials credentials)
    {
        byte[] raw = JsonSerializer.SerializeToUtf8Bytes(credentials);
        try
        {
            var protected_ = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
            lock (Gate) WriteAtomic(CredentialsPath, protected_);
        }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    /// <summary>
    /// Saves the credentials a team setup produced. Credentials of another device already saved
    /// here are never overwritten.
    /// </summary>
    public static void SaveInitialCredentials(DeviceCredentials credentials)
    {
        lock (Gate)
        {
            if (LoadCredentials() is { } existing && existing.DeviceId != credentials.DeviceId)
                throw new InvalidOperationException("มีการเชื่อมต่อของเครื่องอื่นบันทึกไว้แล้ว ระบบจะไม่บันทึกทับ");
            SaveCredentials(credentials);
        }
    }

    /// <summary>
    /// The credentials a finished setup left behind, or null when setup has saved none.
    /// </summary>
    public static DeviceCredentials? ReadSetupCredentials() => LoadCredentials();

    public static void ClearCredentials()
    {
        lock (Gate)
        {
            File.Delete(CredentialsPath);
            File.Delete(DisconnectedPath);
        }
    }

    public static bool IsDisconnected() => File.Exists(DisconnectedPath);

    public static void SetDisconnected(bool disconnected)
    {
        lock (Gate)
        {
            if (disconnected) WriteAtomic(DisconnectedPath, []);
            else File.Delete(DisconnectedPath);
        }
    }

    public static SyncState LoadState()
    {
        lock (Gate)
        {
            if (!File.Exists(StatePath)) return new SyncState();
            var raw = File.ReadAllBytes(StatePath);
            using (var document = JsonDocument.Parse(raw))
                SyncStateStorage.RejectDuplicateProperties(document.RootElement);
            return JsonSerializer.Deserialize<SyncState>(raw) ?? new SyncState();
        }
    }

    public static void SaveState(SyncState state)
    {
        lock (Gate) WriteAtomic(StatePath, JsonSerializer.SerializeToUtf8Bytes(state));
    }

    /// <summary>
    /// Writes a temporary file, flushes it to disk and moves it over the target, so a crash leaves
    /// the old or the new content, never a partial file.
    /// </summary>
    internal static void WriteAtomic(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { stream.Write(content, 0, content.Length); stream.Flush(true); }
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
