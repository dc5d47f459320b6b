/*
 * Validates a direct storage endpoint, a bucket name and an optional namespace key, then builds
 * content-addressed object paths under that bucket.
 */
using System.IO;
using System.Text.RegularExpressions;
namespace CylaVel;
internal sealed record DirectUploadTarget(Uri Endpoint, string Bucket, string NamespaceKey = "")
{
    public static DirectUploadTarget Parse(string endpoint, string bucket, Uri controlOrigin, string namespaceKey = "")
    {
        // The endpoint must be an absolute origin with path "/" and no user info, query or
        // fragment. It is then accepted only as default-port https under ".idrivee2.com", or as
        // plain http when both it and the control origin are loopback. Bucket names must be 3 to
        // 63 lowercase characters and contain no "..".
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var origin) || origin.UserInfo.Length > 0 || origin.Query.Length > 0 || origin.Fragment.Length > 0 || origin.AbsolutePath != "/" || ((origin.Scheme != "https" || !origin.IsDefaultPort || !origin.Host.EndsWith(".idrivee2.com", StringComparison.OrdinalIgnoreCase)) && (!controlOrigin.IsLoopback || !origin.IsLoopback || origin.Scheme != "http")) || !Regex.IsMatch(bucket, "^[a-z0-9][a-z0-9.-]{1,61}[a-z0-9]$") || bucket.Contains("..")) throw new IOException("Invalid direct storage destination");
        // A null key is rejected, an empty key means no namespace, and any other key must be
        // exactly 32 lowercase hex characters.
        if (namespaceKey is null || namespaceKey.Length != 0 && !Regex.IsMatch(namespaceKey, @"\A[a-f0-9]{32}\z")) throw new IOException("Invalid direct storage namespace");
        return new(origin, bucket, namespaceKey);
    }
    /// <summary>
    /// For example, a hash of "ABcd…" with bucket "b" and no key gives "/b/objects/ab/abcd…".
    /// </summary>
    internal string ObjectPath(string sha) => "/" + Bucket + "/" + (NamespaceKey.Length == 0 ? "" : "drives/" + NamespaceKey + "/") + "objects/" + sha[..2].ToLowerInvariant() + "/" + sha.ToLowerInvariant();
}
