/*
 * Decides whether a URL belongs to the crawl, by the start URL's site and a path prefix taken from
 * its folder. FromStartUrl computes the prefix once; ExpandToRoot later widens the scope to the
 * whole site for every following IsInScope call.
 */
namespace SoldaLix.Tools.WebsiteCloner.Crawling;

public sealed class CrawlPathScope
{
    private readonly Uri _startUrl;
    private readonly string _rootPathPrefix;
    private bool _forceRootScope;

    private CrawlPathScope(Uri startUrl, string rootPathPrefix)
    {
        _startUrl = startUrl;
        _rootPathPrefix = rootPathPrefix;
    }

    public static CrawlPathScope FromStartUrl(Uri startUrl)
    {
        ArgumentNullException.ThrowIfNull(startUrl);
        return new CrawlPathScope(startUrl, RootPathPrefix(startUrl));
    }

    public void ExpandToRoot()
    {
        _forceRootScope = true;
    }

    public bool IsInScope(Uri candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        if (!SpiderUri.SameSiteAcrossHttpSchemes(candidate, _startUrl))
        {
            return false;
        }

        if (_forceRootScope || _rootPathPrefix == "/")
        {
            return true;
        }

        var path = NormalizeAbsolutePath(candidate.AbsolutePath);
        // A candidate matches the prefix folder itself with or without a trailing slash, e.g.
        // prefix "/docs/" accepts "/docs", "/docs/" and "/docs/a", but not "/docsx".
        return string.Equals(path.TrimEnd('/'), _rootPathPrefix.TrimEnd('/'), StringComparison.Ordinal)
            || path.StartsWith(_rootPathPrefix, StringComparison.Ordinal);
    }

    private static string RootPathPrefix(Uri startUrl)
    {
        var path = NormalizeAbsolutePath(startUrl.AbsolutePath);
        if (path == "/")
        {
            return path;
        }

        // A dotted last segment not starting with a dot is treated as a file and dropped, so
        // "/docs/page.html" gives "/docs/" and "/index.html" gives "/"; "/docs" stays a folder.
        if (!path.EndsWith("/", StringComparison.Ordinal) && LooksLikeFilePath(path))
        {
            path = path[..path.LastIndexOf('/')];
            if (string.IsNullOrEmpty(path))
            {
                return "/";
            }
        }

        return path.TrimEnd('/') + "/";
    }

    private static string NormalizeAbsolutePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "/";
        }

        return path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path;
    }

    private static bool LooksLikeFilePath(string path)
    {
        var lastSegment = path[(path.LastIndexOf('/') + 1)..];
        return lastSegment.Contains(".", StringComparison.Ordinal) && !lastSegment.StartsWith(".", StringComparison.Ordinal);
    }
}
