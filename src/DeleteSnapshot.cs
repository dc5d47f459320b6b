/*
 * Reduces the file and directory entries under one root to a SHA-256 fingerprint, returned as 64
 * lowercase hex characters, so two listings can be compared by one string. FromManifest feeds a
 * manifest's files and directories into Compute, and IsValid checks only a fingerprint's shape.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CylaVel;

internal static class DeleteSnapshot
{
    public static string Compute(string root, IEnumerable<(string Path, long Revision, bool Directory)> entries)
    {
        var values = new List<string>();
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, revision, directory) in entries)
        {
            // Only the root itself or paths under it followed by a slash count, ignoring case, so
            // root "/docs" keeps "/Docs/a" but skips "/docsX".
            if (!string.Equals(path, root, StringComparison.OrdinalIgnoreCase) && !path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
                continue;
            // A negative revision or a repeated path (case-insensitive) rejects the whole set
            // rather than being skipped.
            if (revision < 0 || !paths.Add(path))
                throw new InvalidDataException("Invalid deletion snapshot entries");
            // Hex-encoding the path stops colons or newlines in names from imitating the
            // separators; file "a" at revision 3 becomes "F:61:3".
            values.Add((directory ? "D:" : "F:") + Convert.ToHexString(Encoding.UTF8.GetBytes(path)).ToLowerInvariant() + ":" + revision.ToString(CultureInfo.InvariantCulture));
        }
        // Ordinal sorting makes the hash independent of the order the entries arrived in.
        values.Sort(StringComparer.Ordinal);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', values)))).ToLowerInvariant();
    }

    public static string FromManifest(string root, ManifestResponse manifest)
        => Compute(root,
            manifest.Files.Select(file => (file.Path, file.Revision, false))
                .Concat(manifest.Directories.Select(directory => (directory.Path, directory.Revision, true))));

    public static bool IsValid(string value)
        => value.Length == 64 && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
