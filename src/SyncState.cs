using System.Text.Json;

namespace CylaVel;

/// <summary>
/// What the two-way sync engine last agreed with the server: the revision it reached, the
/// revision of each file and folder, and the identity of the sync root.
/// </summary>
sealed class SyncState
{
    public long LastRevision { get; set; }
    public Dictionary<string, SyncEntryState> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, SyncEntryState> Directories { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public SyncRootBinding? RootBinding { get; set; }
}

sealed class SyncEntryState
{
    public long Revision { get; set; }
    /// <summary>
    /// Length and write time of the local file when it was last in step with the server, so a
    /// later change is seen without reading the file; -1 when it is not known.
    /// </summary>
    public long Size { get; set; } = -1;
    public long WrittenUtcTicks { get; set; }
}

/// <summary>
/// Binds a sync root folder to one device, server and drive; the same record is written as the
/// folder's marker.
/// </summary>
sealed record SyncRootBinding(string Id, string DeviceId, string Server, string Root, string DriveId);

static class SyncStateStorage
{
    /// <summary>
    /// Refuses a document in which any object, at any depth, names one property twice, so that
    /// no reader can pick a different one of the two values.
    /// </summary>
    public static void RejectDuplicateProperties(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in element.EnumerateObject())
                {
                    if (!names.Add(property.Name))
                        throw new JsonException("Duplicate JSON property: " + property.Name);
                    RejectDuplicateProperties(property.Value);
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray()) RejectDuplicateProperties(item);
                break;
        }
    }
}

static class ServerOrigin
{
    /// <summary>
    /// Two server addresses are the same origin when their scheme, host and port agree; case and
    /// a trailing slash do not matter. A missing or unparsable address matches nothing.
    /// </summary>
    public static bool AreEquivalent(string? left, string? right)
    {
        if (!Uri.TryCreate(left, UriKind.Absolute, out var a) || !Uri.TryCreate(right, UriKind.Absolute, out var b))
            return false;
        return string.Equals(a.AbsoluteUri.TrimEnd('/'), b.AbsoluteUri.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Remembers the storage mode last confirmed for a device, so a restart keeps the drive in the
/// mode the user had.
/// </summary>
sealed class DriveModeState
{
    sealed class Record
    {
        public string DeviceId { get; set; } = "";
        public string Server { get; set; } = "";
        public string Root { get; set; } = "";
        public string Mode { get; set; } = "";
        public string ControlPlane { get; set; } = "";
    }

    public string FilePath { get; } = Path.Combine(SecretStore.DirectoryPath, "drive-mode.json");

    /// <summary>
    /// The remembered mode when it belongs to this device, server, root and control plane;
    /// otherwise the given mode, normalised.
    /// </summary>
    public string Resolve(DeviceCredentials credentials, string storageMode)
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var raw = File.ReadAllBytes(FilePath);
                using (var document = JsonDocument.Parse(raw))
                    SyncStateStorage.RejectDuplicateProperties(document.RootElement);
                var saved = JsonSerializer.Deserialize<Record>(raw);
                if (saved is not null && saved.DeviceId == credentials.DeviceId
                    && ServerOrigin.AreEquivalent(saved.Server, credentials.ServerBaseUrl)
                    && string.Equals(saved.Root, credentials.SyncPath, StringComparison.OrdinalIgnoreCase)
                    && saved.ControlPlane == credentials.ControlPlane
                    && saved.Mode is StorageModes.CloudOnly or StorageModes.Sync)
                    return saved.Mode;
            }
        }
        catch (JsonException) { }
        return StorageModes.Normalize(storageMode);
    }

    public void Save(DeviceCredentials credentials, string storageMode)
    {
        var record = new Record
        {
            DeviceId = credentials.DeviceId, Server = credentials.ServerBaseUrl, Root = credentials.SyncPath,
            Mode = StorageModes.Normalize(storageMode), ControlPlane = credentials.ControlPlane
        };
        SecretStore.WriteAtomic(FilePath, JsonSerializer.SerializeToUtf8Bytes(record));
    }
}
