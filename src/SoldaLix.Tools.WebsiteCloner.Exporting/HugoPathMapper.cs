/*
 * Maps mirror-relative paths to Hugo locations and normalizes URL-style asset prefixes. Paths are
 * first made portable, with forward slashes and no leading slash. ToContentPath then sanitizes
 * each segment and renames the last one to a Markdown file under content/. ToLocalPath and
 * GetPortableRelativePath convert between portable and platform paths.
 */
namespace SoldaLix.Tools.WebsiteCloner.Exporting;

public static class HugoPathMapper
{
    public static string ToContentPath(string mirrorRelativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mirrorRelativePath);

        var portablePath = NormalizePortablePath(mirrorRelativePath);
        var segments = portablePath
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(SanitizeSegment)
            .ToArray();

        // A path made only of slashes, such as "/", passes the whitespace check but leaves no
        // segments, so it maps to the root index.
        if (segments.Length == 0)
        {
            return "content/_index.md";
        }

        var fileName = Path.GetFileNameWithoutExtension(
            segments[^1]);

        // "docs/index.html" becomes "content/docs/_index.md" and "blog/post.html" becomes
        // "content/blog/post.md"; ".html" has an empty name, which SanitizeSegment turns into
        // "page.md".
        if (string.Equals(fileName, "index", StringComparison.OrdinalIgnoreCase))
        {
            segments[^1] = "_index.md";
        }
        else
        {
            segments[^1] = SanitizeSegment(fileName) + ".md";
        }

        return "content/" + string.Join(
            '/',
            segments);
    }

    public static string ToLocalPath(string portableRelativePath)
    {
        return NormalizePortablePath(portableRelativePath)
            .Replace('/', Path.DirectorySeparatorChar);
    }

    public static string GetPortableRelativePath(
        string rootPath,
        string filePath)
    {
        // A file outside the root yields a path with ".." segments.
        return NormalizePortablePath(
            Path.GetRelativePath(
                Path.GetFullPath(rootPath),
                Path.GetFullPath(filePath)));
    }

    public static string NormalizeAssetPrefix(string assetPrefix)
    {
        var normalized = string.IsNullOrWhiteSpace(assetPrefix)
            ? "/assets/"
            : assetPrefix.Trim();

        normalized = normalized.Replace('\\', '/');

        // "assets" and "\img" both gain leading and trailing slashes, giving "/assets/" and
        // "/img/".
        if (!normalized.StartsWith('/'))
        {
            normalized = "/" + normalized;
        }

        if (!normalized.EndsWith('/'))
        {
            normalized += "/";
        }

        return normalized;
    }

    private static string NormalizePortablePath(string path)
    {
        return path.Replace('\\', '/').TrimStart('/');
    }

    private static string SanitizeSegment(string segment)
    {
        // The invalid set depends on the platform, so the same segment can sanitize differently on
        // Windows and Linux.
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(segment
            .Select(character => invalid.Contains(character) ? '-' : character)
            .ToArray());

        return string.IsNullOrWhiteSpace(sanitized)
            ? "page"
            : sanitized;
    }
}
