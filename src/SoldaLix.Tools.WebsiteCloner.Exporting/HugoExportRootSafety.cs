/*
 * Checks that a mirror root and a Hugo export destination are separate directory trees, rejecting
 * any layout where one contains the other. ValidateDistinctRoots normalizes both paths through
 * NormalizeRoot. It then rejects equal paths, and nesting in either direction by calling
 * IsSubdirectoryOf twice with the arguments swapped.
 */
namespace SoldaLix.Tools.WebsiteCloner.Exporting;

public static class HugoExportRootSafety
{
    public static void ValidateDistinctRoots(
        string mirrorRoot,
        string destinationRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mirrorRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationRoot);

        // Normalizing first makes "out\" and "out", or relative and absolute spellings of one
        // folder, compare equal; every comparison here ignores case.
        var normalizedMirror = NormalizeRoot(mirrorRoot);
        var normalizedDestination = NormalizeRoot(destinationRoot);

        if (string.Equals(
            normalizedMirror,
            normalizedDestination,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Hugo export destination cannot be the mirror root.");
        }

        if (IsSubdirectoryOf(normalizedDestination, normalizedMirror))
        {
            throw new InvalidOperationException(
                "Hugo export destination cannot be inside the mirror root.");
        }

        if (IsSubdirectoryOf(normalizedMirror, normalizedDestination))
        {
            throw new InvalidOperationException(
                "Mirror root cannot be inside the Hugo export destination.");
        }
    }

    public static bool IsSubdirectoryOf(string candidate, string root)
    {
        var normalizedCandidate = NormalizeRoot(candidate);
        var normalizedRoot = NormalizeRoot(root);

        // The added separator stops "C:\site2" from counting as inside "C:\site"; a root such as
        // "C:\" that NormalizeRoot trimmed to "C:" gets its separator back here.
        var rootWithSeparator = normalizedRoot.EndsWith(
            Path.DirectorySeparatorChar)
            ? normalizedRoot
            : normalizedRoot + Path.DirectorySeparatorChar;

        return normalizedCandidate.StartsWith(
            rootWithSeparator,
            StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeRoot(string path)
    {
        // Resolves the path against the current directory and strips trailing separators of both
        // kinds.
        return Path.GetFullPath(path).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
    }
}
