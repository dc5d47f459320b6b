// Part of the server stand-in (see Program.cs): the S3-style object store, with its data on disk.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CylaVel.ServerStandIn;

/// <summary>
/// A capability the control plane hands out: one method on one object key, for a limited time.
/// </summary>
sealed record Ticket(string Method, string Key, long Expires, long Offset = 0, long Length = 0, int PartNumber = 0,
    string UploadId = "", long Size = 0, string Checksum = "");

sealed class UploadSession
{
    public required string Id, DevicePath, Sha256, Device;
    public required long Size, PreviousRevision;
    public required int[] PartSizes;
    public required string[] PartShas, Chunks;
    public readonly Dictionary<int, string> Parts = [];
    public string Status = "uploading";
    public string? SingleVersion;
    public JsonObject? Committed;
}

/// <summary>
/// Objects are stored by the SHA-256 of their content under the data folder, each with a version
/// id. Uploads and reads are allowed only through tickets that expire.
/// </summary>
sealed class ObjectStore
{
    public const int PartBytes = 16 * 1024 * 1024, BlockBytes = 256 * 1024;
    public readonly string Bucket = "cylavel-data";
    readonly string _objects, _parts;
    readonly Dictionary<string, Ticket> _tickets = new(StringComparer.Ordinal);
    public readonly Dictionary<string, UploadSession> Uploads = new(StringComparer.Ordinal);
    public readonly object Gate = new();

    public ObjectStore(string dataFolder)
    {
        _objects = Path.Combine(dataFolder, "objects");
        _parts = Path.Combine(dataFolder, "parts");
        Directory.CreateDirectory(_objects);
        Directory.CreateDirectory(_parts);
    }

    public string Key(string namespaceKey, string sha) => $"/{Bucket}/drives/{namespaceKey}/objects/{sha[..2]}/{sha}";
    public string ObjectFile(string sha) => Path.Combine(_objects, sha);
    public bool Has(string sha) => File.Exists(ObjectFile(sha)) && File.Exists(ObjectFile(sha) + ".version");
    public string Version(string sha) => File.ReadAllText(ObjectFile(sha) + ".version");
    public long Length(string sha) => new FileInfo(ObjectFile(sha)).Length;

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static string Random32() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public string Issue(Ticket ticket)
    {
        var id = Random32();
        lock (Gate) _tickets[id] = ticket;
        return id;
    }

    /// <summary>
    /// The ticket named in the query, if it exists, has not expired and is for this method and key.
    /// </summary>
    public Ticket? Redeem(HttpRequest request, string method)
    {
        lock (Gate)
            return request.Query["ticket"].ToString() is var id && _tickets.TryGetValue(id, out var ticket)
                && ticket.Expires >= Now && ticket.Method == method && ticket.Key == request.Path.Value
                ? ticket : null;
    }

    /// <summary>
    /// Stores content whose SHA-256 is already checked, under a fresh version id.
    /// </summary>
    public string Store(string sha, string temporary)
    {
        var target = ObjectFile(sha);
        if (Has(sha)) { File.Delete(temporary); return Version(sha); }
        File.Move(temporary, target, true);
        var version = Random32();
        File.WriteAllText(target + ".version", version);
        return version;
    }

    public string PartFile(string uploadId, int number) => Path.Combine(_parts, uploadId + "." + number);

    public static string Hex(byte[] value) => Convert.ToHexString(value).ToLowerInvariant();

    /// <summary>
    /// Joins the parts in order and checks the whole against the manifest: size, SHA-256, each
    /// part's hash and each 256 KiB chunk hash within its part.
    /// </summary>
    public string? Assemble(UploadSession session)
    {
        var temporary = Path.Combine(_parts, session.Id + ".assembled");
        using (var output = new FileStream(temporary, FileMode.Create))
        using (var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            var chunks = new List<string>();
            for (var n = 1; n <= session.PartSizes.Length; n++)
            {
                var bytes = File.ReadAllBytes(PartFile(session.Id, n));
                if (bytes.Length != session.PartSizes[n - 1] || Hex(SHA256.HashData(bytes)) != session.PartShas[n - 1]) return null;
                for (var at = 0; at < bytes.Length; at += BlockBytes)
                    chunks.Add(Hex(SHA256.HashData(bytes.AsSpan(at, Math.Min(BlockBytes, bytes.Length - at)))));
                whole.AppendData(bytes);
                output.Write(bytes);
            }
            if (output.Length != session.Size || Hex(whole.GetHashAndReset()) != session.Sha256 || !chunks.SequenceEqual(session.Chunks)) return null;
        }
        for (var n = 1; n <= session.PartSizes.Length; n++) File.Delete(PartFile(session.Id, n));
        return temporary;
    }
}
