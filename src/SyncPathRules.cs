/*
 * Recognises owner files beside open office documents: a "~$" prefix with at least one more
 * character, and an extension from a fixed case-insensitive list.
 */
namespace CylaVel;

internal static class SyncPathRules
{
    public static bool IsOfficeOwnerFile(string path)
    {
        var name = Path.GetFileName(path.Replace('/', Path.DirectorySeparatorChar));
        return name.StartsWith("~$", StringComparison.Ordinal) && name.Length > 2 &&
            OfficeOwnerExtensions.Contains(Path.GetExtension(name));
    }

    private static readonly HashSet<string> OfficeOwnerExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".docm", ".dot", ".dotx", ".dotm",
        ".xls", ".xlsx", ".xlsm", ".xlsb", ".xlt", ".xltx", ".xltm",
        ".ppt", ".pptx", ".pptm", ".pot", ".potx", ".potm"
    };
}
