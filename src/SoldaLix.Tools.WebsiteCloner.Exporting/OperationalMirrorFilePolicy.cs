/*
 * Recognizes the mirror's own project file and SQLite state files, including their -shm and -wal
 * companions, by path relative to the mirror root. The match is exact, so a file with one of these
 * names inside a subfolder is not treated as operational.
 */
namespace SoldaLix.Tools.WebsiteCloner.Exporting;

/// <summary>
/// Identifies mirror project and state files that must not be treated as cached web assets.
/// </summary>
public static class OperationalMirrorFilePolicy
{
    private static readonly HashSet<string> OperationalRelativePaths = new(StringComparer.OrdinalIgnoreCase)
    {
        "mirror.v2.json",
        ".mirror-state.sqlite",
        ".mirror-state.sqlite-shm",
        ".mirror-state.sqlite-wal",
        "mirror-fetch-state.sqlite",
        "mirror-fetch-state.sqlite-shm",
        "mirror-fetch-state.sqlite-wal"
    };

    public static bool IsOperationalMirrorFile(string mirrorRoot, string filePath)
    {
        return IsOperationalMirrorRelativePath(HugoPathMapper.GetPortableRelativePath(mirrorRoot, filePath));
    }

    public static bool IsOperationalMirrorRelativePath(string relativePath)
    {
        // Separators are normalized and leading slashes dropped, so "\mirror.v2.json" matches but
        // "sub/mirror.v2.json" does not.
        return OperationalRelativePaths.Contains(relativePath.Replace('\\', '/').TrimStart('/'));
    }
}
